/*
 * PIN lock for the extension's controls. retrieveAttributes reads the saved PIN and locks the
 * controls when a PIN is set. The PIN action unlocks on an exact match and starts a timer that
 * relocks after lockSeconds, and timerExtend restarts that timer while the controls are unlocked.
 * Every lock change updates the key property, the Locked/Unlocked change event when events are on,
 * and the onPinLocked or onPinUnLocked handlers.
 */
using System;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.SDK.Host;
using SOLNOTEC.Support;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// locks the controls behind the PIN set in the configuration: the right PIN unlocks them
    /// until lockSeconds pass without a press
    /// </summary>
    public class CPLLCSDKExtensionUIPinCode : CPLLCSDKExtensionUIBase
    {
        public const string pinItem = "pinCode";

        public event Action onPinLocked;
        public event Action onPinUnLocked;
        public double lockSeconds = 300;

        private string pin = string.Empty;
        private bool locked;
        private SOLNOTECTimer lockTimer;
        private SOLNOTECChangeEvent lockEvent;

        public CPLLCSDKExtensionUIPinCode(ICPLLCOwner owner, SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, int number)
            : base(owner, device.Name + " PIN", number)
        {
        }

        public bool hasPinCode => pin.Length > 0;

        public void establishAttributes()
        {
            // The validator returns null to accept a value and the error text to reject it: 1234
            // passes, while 12a4 gets "Digits only".
            owner.nd.addItem(pinItem, "PIN Code", "pin", string.Empty, value => value.All(char.IsDigit) ? null : "Digits only");
        }

        public void retrieveAttributes()
        {
            pin = owner.nd.getSaved(pinItem, string.Empty);
            // With no PIN saved this unlocks the controls, and neither enter nor timerExtend can
            // start a relock without a PIN.
            setLocked(hasPinCode);
        }

        public override void establishProperties()
        {
            base.establishProperties();
            addProperty(key, locked);
        }

        public override void establishActions()
        {
            addAction(key, enter);
        }

        public void establishEvents()
        {
            lockEvent = changeEvent("Locked", "Unlocked");
        }

        public void initializeUI()
        {
            setProperty(key, locked);
        }

        public string createUI(int indent)
        {
            return hasPinCode ? CPLLCSDKUIX.uiElement(indent, "PinCode", label, key) : string.Empty;
        }

        /// <summary>
        /// a press while unlocked pushes the relock back
        /// </summary>
        public void timerExtend()
        {
            // Does nothing while locked or without a PIN, so presses can't start a relock timer in
            // those states.
            if (locked || !hasPinCode)
                return;
            lockTimer?.Dispose();
            lockTimer = new SOLNOTECTimer(() => setLocked(true), lockSeconds, false);
        }

        private void enter(string code)
        {
            if (!hasPinCode || code != pin)
            {
                onConsole?.Invoke(name + ": wrong PIN");
                return;
            }

            setLocked(false);
            timerExtend();
        }

        private void setLocked(bool state)
        {
            locked = state;
            // Every lock change cancels the pending relock; after an unlock, the timer runs again
            // only because enter calls timerExtend.
            lockTimer?.Dispose();
            lockTimer = null;
            setProperty(key, state);
            lockEvent?.Update(state);
            (state ? onPinLocked : onPinUnLocked)?.Invoke();
        }

        public override void Dispose()
        {
            lockTimer?.Dispose();
            base.Dispose();
        }
    }
}
