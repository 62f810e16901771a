using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.Host;

namespace SOLNOTEC.SDK
{
    /// <summary>
    /// what a device or UI part uses of the extension that owns it
    /// </summary>
    public interface ICPLLCOwner
    {
        CPLLCSDKDeviceSettings Settings { get; }
        CPLLCSDKExtension Base { get; }
        BaseDriverEntity Entity { get; }
        Dictionary<string, object> Properties { get; }
        Dictionary<string, Action<string>> Actions { get; }
        Dictionary<string, string> Events { get; }
        CPLLCSDKNativeData nd { get; }
        DataDrivenConfigurationController ConfigurationController { get; }
        bool isTesting { get; }
        bool isEnabled { get; set; }
        bool initializing { get; }
        bool isLicensed { get; }
        bool isInitialized { get; set; }
        void beginExtension(bool step, bool main);
        void endExtension(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func);
    }

    /// <summary>
    /// a device registered with the extension: told when configuration is applied and initialisation ends
    /// </summary>
    public interface ICPLLCDevice
    {
        void RetrieveAttributes();
        void handleInitialization();
    }

    /// <summary>
    /// a device that adds its configuration, properties, actions and events to the extension
    /// </summary>
    public interface ICPLLCDeviceExtension : ICPLLCDevice
    {
        void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func);
        void establishProperties();
        void establishActions();
        void establishEvents();
    }

    public class CPLLCSDKDeviceSettings
    {
        public bool isExtension;
        public bool isDevice;
        public bool isTesting;
        public bool hasActions;
        public bool hasEvents;
        public bool hasEnableDisable;
        public bool useSaveState;
        public bool promptPolling;
        public bool hasPin;
        public bool hasHome;
        public bool hasRoom;
        public bool hasTileOnly;
        public string licenseKey;
        public string licenseBundle;
        public string ui;
        public string uiTitle;
        public string iconOpen;
        public string coverType;
    }
}
