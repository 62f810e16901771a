/*
 * Builds a numbered button list on the owner's UI from a device's button labels. The constructor
 * creates the list through the overridable newList, copies in all of the device's labels, and then
 * has the list add its properties and actions to the owner. Subclasses reach the owner, the device
 * and the owner's settings through the protected getters.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// a list of buttons labelled from the device, on the owner's UI
    /// </summary>
    public class CPLLCSDKDeviceButtonList
    {
        public Action<string> onConsole;

        protected readonly CPLLCSDKExtensionUIButtonList _list;
        private readonly ICPLLCOwner owner;
        private readonly SOLNOTECListButtonsDevice device;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10)
        {
            this.owner = owner;
            this.device = device;
            // owner and device are set before this call, so an override of newList can use the
            // getters, but it runs before any constructor body of a derived class.
            _list = newList(item, number);
            _list.labels.AddRange(device.buttons);
            // Labels are added before the properties and actions are established, so those steps
            // see the full label list.
            _list.establishProperties();
            _list.establishActions();
        }

        protected ICPLLCOwner getDevice()
        {
            return owner;
        }

        protected SOLNOTECListButtonsDevice getInfo()
        {
            return device;
        }

        protected CPLLCSDKDeviceSettings getParams()
        {
            return owner.Settings;
        }

        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            return new CPLLCSDKExtensionUIButtonList(getDevice(), getParams().coverType, 100, item, number);
        }
    }
}
