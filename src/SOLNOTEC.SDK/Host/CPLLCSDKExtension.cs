/*
 * Holds a driver entity's configuration definition and the devices registered with it.
 * beginExtension opens the steps, the nd items fill them, and endExtension hands them with an
 * apply function to a DelegateDataDrivenConfigurationController. ApplyConfigurationItems runs each
 * incoming value through nd.apply and gathers the failures in eDict. onEnd then closes
 * initialisation, checks the licence and has each device retrieve its attributes and finish
 * initialising.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.SDK.Licensing;

namespace SOLNOTEC.SDK.Host
{
    /// <summary>
    /// the Crestron Home extension entity: configuration, properties, actions, events and licence
    /// of the devices registered with it
    /// </summary>
    public abstract class CPLLCSDKExtension : BaseDriverEntity, ICPLLCOwner
    {
        /// <summary>
        /// Id of the flag item that turns on console output along with Settings.isTesting;
        /// standardPromptsExtension adds it and isTesting reads it.
        /// </summary>
        public const string testing = "testing";

        /// <summary>
        /// Kept in the order addDevice received them; endExtension and onEnd walk them in that
        /// order.
        /// </summary>
        private readonly List<ICPLLCDeviceExtension> devices = new List<ICPLLCDeviceExtension>();
        /// <summary>
        /// Set by beginExtension with main and cleared by endExtension, so only the end of a main
        /// definition reaches the devices.
        /// </summary>
        private bool mainDefinition;
        /// <summary>
        /// Reused across calls: ApplyConfigurationItems clears it first, and
        /// handleApplyConfigurationItemsReturn returns a new ConfigurationItemErrors built from it
        /// rather than eDict itself.
        /// </summary>
        protected readonly ConfigurationItemErrors eDict = new ConfigurationItemErrors();
        /// <summary>
        /// True when the last ApplyConfigurationItems left at least one error.
        /// </summary>
        public bool _hasError;

        protected CPLLCSDKExtension(DriverControllerCreationArgs args, DriverImplementationResources resources,
            SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, string name)
        {
            Device = device;
            Settings = settings;
            Name = name;
        }

        public string Name { get; }
        public SOLNOTECBaseDevice Device { get; }
        public CPLLCSDKDeviceSettings Settings { get; }
        public CPLLCSDKExtension Base => this;
        public BaseDriverEntity Entity => this;
        public Dictionary<string, object> Properties { get; } = new Dictionary<string, object>();
        public Dictionary<string, Action<string>> Actions { get; } = new Dictionary<string, Action<string>>();
        public Dictionary<string, string> Events { get; } = new Dictionary<string, string>();
        public CPLLCSDKNativeData nd { get; } = new CPLLCSDKNativeData();
        public DataDrivenConfigurationController ConfigurationController { get; private set; }
        /// <summary>
        /// Before the testing item exists, getFlag returns false, so only the settings decide.
        /// </summary>
        public bool isTesting => Settings.isTesting || nd.getFlag(testing);
        public bool isEnabled { get; set; }
        /// <summary>
        /// Starts true and only onEnd sets it false.
        /// </summary>
        public bool initializing { get; private set; } = true;
        public bool isLicensed { get; private set; }
        public bool isInitialized { get; set; }
        /// <summary>
        /// A writer only while testing and null otherwise, so onConsole?.Invoke(text) prints
        /// nothing outside testing.
        /// </summary>
        public Action<string> onConsole => isTesting ? toConsole : (Action<string>)null;

        public void toConsole(string text)
        {
            Console.WriteLine(text);
        }

        public void onException(string text, Exception e)
        {
            // Text and exception are joined with no separator, so text should end with its own
            // space or colon.
            Console.Error.WriteLine(text + e);
        }

        /// <summary>
        /// The device sets up properties, actions and events at once, in that order; attributes
        /// come at the end of the main definition, stored values at onEnd.
        /// </summary>
        protected void addDevice(ICPLLCDeviceExtension device)
        {
            devices.Add(device);
            device.establishProperties();
            device.establishActions();
            device.establishEvents();
        }

        public void establishPropertiesUI()
        {
            // Each name gets a string property bound to this entity; calling again replaces the
            // entries under the same keys.
            foreach (string name in new[] { "ceUICrosspoint", "ceUITitle", "ceUISubtitle", "ceUIButtonMsg01", "snmpIcon" })
                Properties[name] = new SOLNOTECProperty<string>(this, name);
        }

        public void establishPropertiesMain()
        {
            Properties["ceErrorMsg"] = new SOLNOTECProperty<string>(this, "ceErrorMsg");
        }

        #region configuration

        /// <summary>
        /// starts a configuration definition: step opens a new step for the items that follow;
        /// main is the extension's own definition, whose end asks each device for its attributes
        /// </summary>
        public void beginExtension(bool step, bool main)
        {
            if (main)
            {
                // A main definition starts over, dropping every earlier step, including those from
                // standardPromptsExtension.
                nd.steps.Clear();
                mainDefinition = true;
            }

            if (step)
                nd.steps.Add(new ConfigurationStep { Id = (nd.steps.Count + 1).ToString(), Title = main ? Name : Device.Name });
        }

        public void standardPromptsExtension()
        {
            // addItem writes into the last step, so beginExtension with step must have run first;
            // the item gets the flag check.
            nd.addItem(testing, "Testing", CPLLCSDKNativeData.flag, bool.FalseString);
            // Its id comes from aa, not the step counter; it holds an info item showing the
            // device's manufacturer, model and ID.
            nd.steps.Add(new ConfigurationStep
            {
                Id = aa.ii(97730917),
                Title = Name,
                Items = { new ConfigurationItem { Id = "about", Label = Device.Manufacturer + " " + Device.Model, Type = "info", Value = Device.ID } }
            });
        }

        public void endExtension(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            // Ending a non-main definition builds the controller without asking the devices.
            if (mainDefinition)
            {
                mainDefinition = false;
                foreach (ICPLLCDeviceExtension device in devices)
                    device.establishAttributes(func);
            }

            // Rebuilt from the whole step list each time, so it covers every step added since the
            // last main begin.
            ConfigurationController = new DelegateDataDrivenConfigurationController(nd.steps, func);
        }

        /// <summary>
        /// stores each good value; each wrong one becomes an entry of eDict
        /// </summary>
        protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action,
            string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            eDict.Clear();
            foreach (KeyValuePair<string, DriverEntityValue?> pair in values)
            {
                // A null value is applied as an empty string. Example: testing = "yes" fails
                // checkFlag, so eDict["testing"] = "True or False" and the item keeps its old
                // value.
                string error = nd.apply(pair.Key, pair.Value?.ToString() ?? string.Empty);
                if (error != null)
                    eDict[pair.Key] = error;
            }

            _hasError = eDict.Count > 0;
            return handleApplyConfigurationItemsReturn();
        }

        public ConfigurationItemErrors handleApplyConfigurationItemsReturn()
        {
            // Null means no errors.
            return eDict.Count == 0 ? null : new ConfigurationItemErrors(eDict);
        }

        /// <summary>
        /// configuration is complete: initialisation ends, the licence is checked and the devices take the new attributes
        /// </summary>
        public void onEnd()
        {
            // Cleared before the licence check, so licenseStateChanged already sees initialisation
            // ended.
            initializing = false;
            isLicensed = CPLLCSDKLicenseServer.Validate(Settings.licenseKey, Settings.licenseBundle);
            licenseStateChanged(isLicensed);
            foreach (ICPLLCDeviceExtension device in devices)
            {
                // Each device first retrieves its attributes, then initialises, before the next
                // device starts.
                device.RetrieveAttributes();
                device.handleInitialization();
            }
        }

        #endregion

        /// <summary>
        /// Called from every onEnd with the check's result, whether or not the state changed.
        /// </summary>
        public abstract void licenseStateChanged(bool state);

        /// <summary>
        /// the host asks for fresh state
        /// </summary>
        public abstract void onUpdate();
    }

    /// <summary>
    /// the configuration steps and items of the extension and the values stored for them
    /// </summary>
    public class CPLLCSDKNativeData
    {
        /// <summary>
        /// Type name of a boolean item; addItem gives such items checkFlag unless another check is
        /// passed.
        /// </summary>
        public const string flag = "bool";
        public const string nativePools = "nativePools";

        /// <summary>
        /// Internal so the extension can open steps and build its controller from them; addItem
        /// always appends to the last.
        /// </summary>
        internal readonly List<ConfigurationStep> steps = new List<ConfigurationStep>();
        /// <summary>
        /// Keyed by id across all steps; a repeated id replaces the lookup entry while the earlier
        /// item stays in its step.
        /// </summary>
        private readonly Dictionary<string, ConfigurationItem> items = new Dictionary<string, ConfigurationItem>();
        /// <summary>
        /// A null check accepts any value.
        /// </summary>
        private readonly Dictionary<string, Func<string, string>> checks = new Dictionary<string, Func<string, string>>();

        /// <summary>
        /// adds an item to the current step; check returns the error of a wrong value, or null
        /// </summary>
        public void addItem(string id, string label, string type, string value, Func<string, string> check = null)
        {
            ConfigurationItem item = new ConfigurationItem { Id = id, Label = label, Type = type, Value = value };
            // Throws when no step exists yet.
            steps[steps.Count - 1].Items.Add(item);
            items[id] = item;
            checks[id] = check ?? (type == flag ? checkFlag : null);
        }

        public void addSaved(string name, string value)
        {
            // Uses the name as label and the type "saved", with no check.
            addItem(name, name, "saved", value);
        }

        public void addNativePools()
        {
            addItem(nativePools, "Show Pools as Native Devices", flag, bool.FalseString);
        }

        public string getSaved(string name, string value)
        {
            // Returns the given fallback when no item has that id.
            return items.TryGetValue(name, out ConfigurationItem item) ? item.Value : value;
        }

        public bool getFlag(string name)
        {
            // False for a missing item, unparsable text or "False"; bool.TryParse ignores case, so
            // "true" also counts.
            return bool.TryParse(getSaved(name, null), out bool result) && result;
        }

        /// <summary>
        /// stores a value and hands it to the host to keep
        /// </summary>
        public void storeSaved(string name, string value, DataDrivenConfigurationController controller)
        {
            if (items.TryGetValue(name, out ConfigurationItem item))
                item.Value = value;
            // Goes into SavedValues even when no item has that name.
            controller.SavedValues[name] = value;
        }

        internal string apply(string id, string value)
        {
            if (!items.TryGetValue(id, out ConfigurationItem item))
                return "Unknown item";
            // With no check any value is taken; otherwise the value is stored only when the check
            // returns null.
            string error = checks[id]?.Invoke(value);
            if (error == null)
                item.Value = value;
            return error;
        }

        public static string checkRequired(string value)
        {
            // Whitespace-only values count as missing.
            return string.IsNullOrWhiteSpace(value) ? "A value is required" : null;
        }

        private static string checkFlag(string value)
        {
            // Accepts only text bool.TryParse reads, such as "True" or "false".
            return bool.TryParse(value, out _) ? null : "True or False";
        }
    }
}
