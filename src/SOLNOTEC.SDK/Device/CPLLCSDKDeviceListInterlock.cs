/*
 * Makes the button-list device build an interlock list, and exposes that list's current value and
 * mode switching.
 */
namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTEC.BaseClass.SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number)
        {
        }

        protected override SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke(string.Format("[sdk.device.{0}.add list: item={1} number={2}", getInfo().Name, item, number));
            // Creates the list from this device and its cover type, passing the item and number
            // through.
            return new SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIListInterlock(getDevice(), getParams().coverType, 100, item, number);
        }

        public string Current
        {
            // Yields an empty string when _list is null or not an interlock list, so callers never
            // get null.
            get { return (_list as SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty; }
        }

        public void setMode(string mode)
        {
            // The mode is logged even when _list is not an interlock list and the call does
            // nothing.
            onConsole?.Invoke("[sdk.device." + getInfo().Name + "] set mode " + mode);
            (_list as SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
