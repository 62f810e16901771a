/*
 * Drives a pool controller entity's settings screen: it turns each settable pool-part value into a
 * switch, drop-down or slider control, refreshes those controls from the device, and writes user
 * changes back to the matching part value. The host's lifecycle calls (establishAttributes,
 * RetrieveAttributes, establishProperties, establishActions, establishEvents, Link,
 * updateUIInitialize) each set a flag under controlsLock. addControl replays whichever of those
 * phases have already run onto controls found later, so a late control ends up in the same state
 * as the early ones. The control list is saved as a layout string and restored once in
 * RetrieveAttributes, before any discovery. update() is the refresh path: it finds new controls,
 * saves and republishes the layout when it grows, then pushes values, status lines, subtitle and
 * events in batched property updates.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System;
using System.Text;
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.SDK.EntityModel;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.Support;
using Crestron.DeviceDrivers.EntityModel.Data;
using DriverEntity = Crestron.DeviceDrivers.SDK.EntityModel.BaseDriverEntity;

namespace SOLNOTEC.SDK.EntityModel
{
    public partial class CPLLCSDKDevicePool : ICPLLCDevice, ICPLLCDeviceExtension, IDisposable
    {
        /// <summary>
        /// Name of the saved attribute that holds the control layout, one
        /// "kind|deviceId|valueKey|title" line per control.
        /// </summary>
        public const string csLayout = "poolLayout";
        /// <summary>
        /// Event names for the controller going offline and online; establishEvents removes and
        /// re-creates them on every call.
        /// </summary>
        public const string ceOffline = "ceOffline";
        public const string ceOnline = "ceOnline";
        public const string ceSwitch = "cePool";

        /// <summary>
        /// Raw console sink; the sub-UIs and change events receive this field directly, without the
        /// testing filter that the onConsole getter applies.
        /// </summary>
        private Action<string> consoleHandler;

        /// <summary>
        /// Console output is passed on only while the owner reports isTesting, or while no owner is
        /// set yet; otherwise the getter returns null and every onConsole?.Invoke call is skipped.
        /// </summary>
        public Action<string> onConsole
        {
            get { return getOwner()?.isTesting ?? true ? consoleHandler : null; }
            set { consoleHandler = value; }
        }

        /// <summary>
        /// Error sink for every caught exception, taking a context message and the exception; it is
        /// also attached to each sub-UI in Link and linkControl.
        /// </summary>
        public Action<string, Exception> onException;
        /// <summary>
        /// Optional hook run inside establishAttributes, after the built-in attributes and before
        /// endExtension, so extra attributes join the same extension block.
        /// </summary>
        public Action addAttributes;

        private SOLNOTECPoolControllerDevice device;

        internal SOLNOTECPoolControllerDevice getDevice()
        {
            return device;
        }

        internal void setDevice(SOLNOTECPoolControllerDevice value)
        {
            device = value;
        }

        private ICPLLCOwner owner;

        internal ICPLLCOwner getOwner()
        {
            return owner;
        }

        internal void setOwner(ICPLLCOwner value)
        {
            owner = value;
        }

        private CPLLCSDKDeviceSettings settings;

        internal CPLLCSDKDeviceSettings getSettings()
        {
            return settings;
        }

        internal void setSettings(CPLLCSDKDeviceSettings value)
        {
            settings = value;
        }

        /// <summary>
        /// Fixed sub-UIs created in the constructor; runStateUI stays null unless the settings ask
        /// for enable/disable, so every use of it is null-conditional.
        /// </summary>
        private CPLLCSDKExtensionUIScreen screenUI;
        private CPLLCSDKExtensionUIEnableDisable runStateUI;
        private CPLLCSDKExtensionUIPinCode pinCodeUI;
        private CPLLCSDKExtensionUITextList messagesUI;
        /// <summary>
        /// Online/offline change event, present only when settings.hasEvents; establishEvents
        /// rebuilds it.
        /// </summary>
        private SOLNOTECChangeEvent onlineEvent;
        /// <summary>
        /// Lifecycle flags read by addControl to bring late controls up to date. isLinked,
        /// propertiesEstablished, actionsEstablished, eventsEstablished and uiInitialized are only
        /// written inside controlsLock.
        /// </summary>
        private bool isLinked;
        private bool propertiesEstablished;
        private bool actionsEstablished;
        private bool eventsEstablished;
        /// <summary>
        /// Set on the first RetrieveAttributes; update and addControls refuse to discover controls
        /// until it is true, so the saved layout is restored before any new controls are added.
        /// </summary>
        private bool layoutRetrieved;
        private bool uiInitialized;

        /// <summary>
        /// Discovered controls in the order they were added; that order decides each control's
        /// per-kind index and therefore its numbering and event names.
        /// </summary>
        private readonly List<PoolControl> controls = new List<PoolControl>();

        /// <summary>
        /// Guards controls together with the lifecycle flags, so a control is either handled by a
        /// phase's loop or sees the flag in addControl.
        /// </summary>
        private readonly object controlsLock = new object();

        /// <summary>
        /// Creates the fixed sub-UIs with the numbers 0, 10, 20 and 30. Controls created later use
        /// 200–229 for switches, 300–319 for drop-downs and 400–419 for sliders. Any failure is
        /// caught and passed to onException.
        /// </summary>
        public CPLLCSDKDevicePool(ICPLLCOwner owner, SOLNOTECPoolControllerDevice device)
        {
            try
            {
                setDevice(device);
                setOwner(owner);
                setSettings(owner.Settings);

                // The run-state toggle exists only when settings.hasEnableDisable; without it,
                // Link marks the owner enabled instead.
                if (getSettings().hasEnableDisable)
                    runStateUI = new CPLLCSDKExtensionUIEnableDisable(getOwner(), "Run State", 0);

                screenUI = new CPLLCSDKExtensionUIScreen(getOwner(), getDevice(), getSettings(), 10);
                pinCodeUI = new CPLLCSDKExtensionUIPinCode(getOwner(), getDevice(), getSettings(), 20);
                // The message list that update fills with statusLines(), keyed by "ceError".
                messagesUI = new CPLLCSDKExtensionUITextList(getOwner(), "ceError", 100, 30, false, false);
            }
            catch (Exception e)
            {
                // The device name is read null-conditionally, because this catch also handles a
                // failure that happens before the device is stored.
                onException?.Invoke("Error constructing " + getDevice()?.Name + " Entity: ", e);
            }
        }

        /// <summary>
        /// Releases the fixed sub-UIs, any pending republish timer, and the single UI object held
        /// by each discovered control.
        /// </summary>
        public void Dispose()
        {
            runStateUI?.Dispose();
            screenUI?.Dispose();
            pinCodeUI?.Dispose();
            messagesUI?.Dispose();
            republishTimer?.Dispose();
            lock (controlsLock)
                foreach (var control in controls)
                    control.getUI()?.Dispose();
        }

        /// <summary>
        /// Wires console, exception and value-change handlers into the sub-UIs and every control
        /// found so far. It then sets the title, initializes all UIs, and runs a full updateUI.
        /// </summary>
        public void Link()
        {
            try
            {
                onConsole?.Invoke(string.Format("CS+ {0} {1} Link handler (Testing {2})", "SOLNOTEC.SDK",
                    getDevice().Name, getSettings().isTesting));
                // With a run-state toggle, enablement follows its value changes. Without one, the
                // entity is forced enabled and the enabled markup is built right away.
                if (runStateUI != null)
                {
                    runStateUI.onConsole = consoleHandler;
                    runStateUI.onException += onException;
                    runStateUI.onValueChanged += onRunStateChanged;
                }
                else
                {
                    getOwner().isEnabled = true;
                    enableDisableUI(true);
                }

                screenUI.onConsole = consoleHandler;
                screenUI.onException += onException;
                messagesUI.onConsole = consoleHandler;
                messagesUI.onException = onException;
                messagesUI.Link(getSettings().isTesting);
                pinCodeUI.onConsole = consoleHandler;
                pinCodeUI.onException += onException;
                pinCodeUI.Link(getSettings().isTesting);
                pinCodeUI.onPinLocked += pinLocked;
                pinCodeUI.onPinUnLocked += pinUnLocked;

                // isLinked is set inside the same lock as the loop, so a control added
                // concurrently is linked exactly once, either here or in addControl.
                lock (controlsLock)
                {
                    isLinked = true;
                    foreach (var control in controls)
                        linkControl(control);
                }

                // Initializes the UIs before updateUI, so the isInitialized check in updateUI
                // finds them ready and does not repeat this work.
                updateUIInitialize();
                updateUI();
            }
            catch (Exception e)
            {
                onException?.Invoke("Error linking " + getDevice().Name + " Entity: ", e);
            }
        }

        /// <summary>
        /// Forwards each control's value changes to setPartValue with a setter that matches the
        /// control kind. Switch values go to onSetOn, drop-down text to onSetText, and slider
        /// numbers to onSetNumber.
        /// </summary>
        private void linkControl(PoolControl control)
        {
            var uiBase = control.getUI();
            uiBase.onConsole = consoleHandler;
            uiBase.onException += onException;
            if (control.toggleSwitch != null)
                control.toggleSwitch.onValueChanged += value => setPartValue(control, part => part.onSetOn(value), value.ToString());
            if (control.dropDown != null)
                control.dropDown.onValueChanged = value => setPartValue(control, part => part.onSetText(value), value);
            // Slider numbers are logged with the invariant culture, so 7.5 prints as "7.5"
            // whatever the system locale.
            if (control.slider != null)
                control.slider.onValueChanged += value => setPartValue(control, part => part.onSetNumber(value), value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Applies a user change to the device. It logs the change, extends the pin timer, and
        /// then, only when settings.isDevice is true, looks the part value up again and applies the
        /// setter. Otherwise the change is only logged.
        /// </summary>
        private void setPartValue(PoolControl control, Action<SOLNOTECPoolPartValue> apply, string text)
        {
            onConsole?.Invoke(
                string.Format("CS+ {0} {1}.{2} = {3} (Device {4})", "SOLNOTEC.SDK",
                    getDevice().Name, control.title, text, getSettings().isDevice));
            // Called before the isDevice check, so every user change calls timerExtend on the pin
            // UI, even one that is not sent to the device.
            pinCodeUI?.timerExtend();
            if (!getSettings().isDevice)
                return;
            // Looked up by deviceId and valueKey at call time rather than cached, so a part that
            // has vanished or become read-only is skipped rather than written.
            var value = findPartValue(control);
            if (value == null || !value.canSet)
                return;
            try
            {
                apply(value);
            }
            catch (Exception ex)
            {
                onException?.Invoke("Error in " + getDevice().Name + " Entity, while Setting Pool " + control.title,
                    ex);
            }
        }

        /// <summary>
        /// Mirrors the license state into the ceLicensed property; this cast expects
        /// establishProperties to have created that property already.
        /// </summary>
        public void licenseStateChanged(bool state)
        {
            onConsole?.Invoke(string.Format("{0} {1} licenseStateChanged(state: {2}", "SOLNOTEC.SDK", getDevice().Name, state));
            ((SOLNOTECProperty<bool>)getOwner().Properties["ceLicensed"]).Value = state;
        }

        /// <summary>
        /// Declares the configuration attributes between beginExtension and endExtension(func): the
        /// screen, pin and run-state attributes, an empty saved layout, the native pool attributes,
        /// and then anything added through the addAttributes hook.
        /// </summary>
        public void establishAttributes(
            Crestron.DeviceDrivers.SDK.EntityModel.DelegateDataDrivenConfigurationController.
                ApplyConfigurationItemValuesFunc func)
        {
            try
            {
                onConsole?.Invoke(string.Format("{0} {1} establishAttributes(Testing: {2})", "SOLNOTEC.SDK",
                    getDevice().Name, getOwner().isTesting));
                getOwner().beginExtension(true, false);
                screenUI.establishAttributes();
                pinCodeUI.establishAttributes();
                runStateUI?.establishAttributes();
                // Registers the layout attribute with an empty default, so RetrieveAttributes can
                // always read it back.
                getOwner().nd.addSaved(csLayout, string.Empty);
                getOwner().nd.addNativePools();
                addAttributes?.Invoke();
                getOwner().endExtension(func);
            }
            catch (Exception e)
            {
                onException?.Invoke("Error establishing " + getDevice().Name + " Entity attributes: ", e);
            }
        }

        /// <summary>
        /// Reloads the sub-UI attributes and, on the first call only, rebuilds controls from the
        /// saved layout. It then refreshes enablement, resets every change event, and runs update.
        /// </summary>
        public void RetrieveAttributes()
        {
            onConsole?.Invoke("CS+ " + getDevice().Name + " Retrieving Attributes");
            pinCodeUI?.retrieveAttributes();
            // hasPin follows whether the pin UI now holds a code, and is false when there is no
            // pin UI; uiEnabled passes it to the page header.
            getSettings().hasPin = pinCodeUI?.hasPinCode ?? false;
            screenUI?.retrieveAttributes();
            runStateUI?.retrieveAttributes();

            if (!layoutRetrieved)
            {
                // Set before parsing, so update may discover new controls right after this block.
                // The restored controls come first in the list and keep their earlier indices.
                layoutRetrieved = true;
                var layout = (getOwner().nd.getSaved(csLayout, string.Empty) ?? string.Empty);
                var changed = false;
                // Blank lines are dropped, and lines that parseControl rejects arrive as null,
                // which addControl ignores. Example: "S|p1|value|Pump" restores switch "Pump" with
                // index 0 and number 200.
                foreach (var t in layout.Split(new[] {'\n'}, StringSplitOptions.RemoveEmptyEntries))
                    changed |= addControl(parseControl(t));
                if (changed)
                    onConsole?.Invoke(string.Format("CS+ {0} {1} RetrieveAttributes layout updated, {2} parts",
                        "SOLNOTEC.SDK", getDevice().Name, controls.Count));
            }

            enableDisableUI(runStateUI?.State ?? true);
            // Reset so the next update reports the current online and per-switch states afresh.
            onlineEvent?.Reset();
            lock (controlsLock)
                foreach (var control in controls)
                    if (control.changeEvent != null)
                        control.changeEvent.Reset();
            update();
        }

        /// <summary>
        /// Parses one layout line. It needs at least four '|' fields and a first field that is
        /// exactly one of D, N or S; otherwise it returns null. Example: "D|h1|mode|Heater Mode"
        /// gives kind 'D', deviceId "h1", valueKey "mode" and title "Heater Mode". Any fields after
        /// the fourth are ignored.
        /// </summary>
        private static PoolControl parseControl(string line)
        {
            var fields = line.Split(new[] {'|'});
            return fields.Length < 4 || fields[0].Length != 1 || "DNS".IndexOf(fields[0][0]) < 0
                ? null
                : new PoolControl
                {
                    kind = fields[0][0],
                    deviceId = fields[1],
                    valueKey = fields[2],
                    title = fields[3]
                };
        }

        /// <summary>
        /// Writes the current control list back to the csLayout attribute in the format
        /// parseControl reads, one line per control, in list order.
        /// </summary>
        private void storeLayout()
        {
            string layout;
            lock (controlsLock)
                layout = string.Join("\n",
                    controls.Select(control => control.kind + "|" + control.deviceId + "|" + control.valueKey + "|" + control.title).ToArray());
            onConsole?.Invoke(string.Format("CS+ {0} {1} storeLayout {2} parts", "SOLNOTEC.SDK", getDevice().Name,
                controls.Count));
            getOwner().nd.storeSaved(csLayout, layout, getOwner().ConfigurationController);
        }

        /// <summary>
        /// Creates the base and main properties, ceLicensed (initially true) and the sub-UI
        /// properties, then the properties of every control found so far, setting
        /// propertiesEstablished so later controls create theirs in addControl.
        /// </summary>
        public void establishProperties()
        {
            try
            {
                onConsole?.Invoke("CS+ " + getDevice().Name + " establishProperties");
                getOwner().Base.establishPropertiesUI();
                getOwner().Base.establishPropertiesMain();
                getOwner().Properties["ceLicensed"] = new SOLNOTECProperty<bool>(getOwner(), "ceLicensed") {Value = true};
                runStateUI?.establishProperties();
                pinCodeUI?.establishProperties();
                messagesUI.establishProperties();
                lock (controlsLock)
                {
                    propertiesEstablished = true;
                    foreach (var control in controls)
                        control.getUI().establishProperties();
                }
            }
            catch (Exception e)
            {
                onException?.Invoke("Error constructing " + getDevice().Name + " Entity properties: ", e);
            }
        }

        /// <summary>
        /// Creates the actions of the run-state and pin UIs and of every current control, setting
        /// actionsEstablished for controls added later.
        /// </summary>
        public void establishActions()
        {
            onConsole?.Invoke("CS+ " + getDevice().Name + " establishActions");
            runStateUI?.establishActions();
            pinCodeUI?.establishActions();
            lock (controlsLock)
            {
                actionsEstablished = true;
                foreach (var control in controls)
                    control.getUI().establishActions();
            }
        }

        /// <summary>
        /// Rebuilds the event set. The online/offline events and each switch's on/off events are
        /// removed first, so repeated calls do not duplicate them, and are re-created only when
        /// settings.hasEvents.
        /// </summary>
        public void establishEvents()
        {
            try
            {
                onConsole?.Invoke("CS+ " + getDevice().Name + " establishEvents");

                runStateUI?.establishEvents();
                pinCodeUI?.establishEvents();

                SOLNOTECEvent.Remove(getOwner(), ceOnline);
                SOLNOTECEvent.Remove(getOwner(), ceOffline);
                onlineEvent = null;

                lock (controlsLock)
                {
                    eventsEstablished = true;
                    foreach (var control in controls)
                        establishControlEvents(control);
                }

                // Switch events have already been handled above, and establishControlEvents checks
                // hasEvents itself; only the online event is left to gate here.
                if (!getSettings().hasEvents)
                    return;
                // An empty settings.ui falls back to "Controller", giving texts such as
                // "Controller is now Online".
                var ui = string.IsNullOrEmpty(getSettings().ui) ? "Controller" : getSettings().ui;
                onlineEvent = createChangeEvent(ceOnline, ui + " is now Online", ceOffline,
                    ui + " is now Offline");
            }
            catch (Exception e)
            {
                onException?.Invoke("Error constructing " + getDevice().Name + " Entity events: ", e);
            }
        }

        /// <summary>
        /// Switches get an on/off change event named from their per-kind index. Drop-downs register
        /// their own events, and only when hasEvents is true. Sliders get no events.
        /// </summary>
        private void establishControlEvents(PoolControl control)
        {
            if (control.toggleSwitch != null)
            {
                SOLNOTECEvent.Remove(getOwner(), eventName(control, "Became On"));
                SOLNOTECEvent.Remove(getOwner(), eventName(control, "Turned Off"));
                control.changeEvent = null;
                if (getSettings().hasEvents)
                    control.changeEvent = createChangeEvent(eventName(control, "Became On"), control.title + " is now On",
                        eventName(control, "Turned Off"), control.title + " is now Off");
            }

            if (control.dropDown != null && getSettings().hasEvents)
                control.dropDown.establishEvents();
        }

        /// <summary>
        /// Change events share this entity's owner and receive the raw console handler and the
        /// exception sink.
        /// </summary>
        private SOLNOTECChangeEvent createChangeEvent(string onName, string onText, string offName, string offText)
        {
            return new SOLNOTECChangeEvent(getOwner(), onName, onText, offName, offText)
                {onConsole = consoleHandler, onException = onException};
        }

        /// <summary>
        /// Event names are 1-based per-kind indices, e.g. the first switch yields "SOLNOTEC.SDK 1:
        /// Became On". Keeping controls in a stable order therefore keeps the event names stable.
        /// </summary>
        private static string eventName(PoolControl control, string suffix)
        {
            return string.Format("{0} {1}: {2}", "SOLNOTEC.SDK", control.index + 1, suffix);
        }

        /// <summary>
        /// Lists every controllable value as a (part device, value) pair. It walks the parts of
        /// each pool and then the controller-level parts, keeps parts with a poolPart capability,
        /// and keeps values that have a range or a non-empty list of choices.
        /// </summary>
        private IEnumerable<KeyValuePair<SOLNOTECBaseDevice, SOLNOTECPoolPartValue>> getPartValues()
        {
            var pools = getDevice().Capabilities.poolController;
            return from device in pools.pools.SelectMany(x => x.parts).Concat(pools.parts)
                where device.Capabilities.poolPart != null
                from value in device.Capabilities.poolPart.values
                where value.hasRange || value.available.Count > 0
                select new KeyValuePair<SOLNOTECBaseDevice, SOLNOTECPoolPartValue>(device, value);
        }

        /// <summary>
        /// Same device walk as getPartValues but without filtering values; used for lookups, status
        /// text and status lines.
        /// </summary>
        private List<SOLNOTECBaseDevice> getPartDevices()
        {
            var pools = getDevice().Capabilities.poolController;
            return pools.pools.SelectMany(x => x.parts).Concat(pools.parts).Where(y => y.Capabilities.poolPart != null)
                .ToList();
        }

        /// <summary>
        /// Resolves a control to its live value through the first part whose ID matches, then the
        /// value under valueKey. The result is null when either is missing.
        /// </summary>
        private SOLNOTECPoolPartValue findPartValue(PoolControl control)
        {
            return getPartDevices().FirstOrDefault(x => x.ID == control.deviceId)?.Capabilities.poolPart?.value(control.valueKey);
        }

        /// <summary>
        /// Maps a value kind to a layout kind: on/off becomes switch 'S', text becomes drop-down
        /// 'D', and every other kind becomes numeric slider 'N'.
        /// </summary>
        private static char kindOf(SOLNOTECPoolPartValue value)
        {
            switch (value.Kind)
            {
                case SOLNOTECPoolValueKind.OnOff:
                    return 'S';
                case SOLNOTECPoolValueKind.Text:
                    return 'D';
                default:
                    return 'N';
            }
        }

        /// <summary>
        /// Builds a display title, which is also the duplicate key in addControl. The name is the
        /// device name, or the ID when the name is empty. Key "value" gives just the name. Example:
        /// device "Heater", key "setTemp", Number in "°F" gives "Heater Set Temp °F".
        /// </summary>
        private static string controlTitle(SOLNOTECBaseDevice device, SOLNOTECPoolPartValue partValue)
        {
            var name = string.IsNullOrEmpty(device.Name) ? device.ID : device.Name;
            if (partValue.Key == "value")
                return name;
            var title = name + " " + splitWords(partValue.Key);
            var units = unitsText(partValue.units);
            // Units are appended only to Number values. The Trim removes the leading space that
            // unitsText adds to unlisted units.
            return partValue.Kind == SOLNOTECPoolValueKind.Number && units.Length > 0 ? title + " " + units.Trim() : title;
        }

        /// <summary>
        /// Capitalizes the first character and puts a space before each later uppercase letter,
        /// e.g. "setTemp" becomes "Set Temp" and "pH" becomes "P H". Null becomes an empty string.
        /// </summary>
        private static string splitWords(string text)
        {
            var words = new StringBuilder();
            var source = text ?? string.Empty;
            for (var index = 0; index < source.Length; ++index)
            {
                var ch = source[index];
                if (words.Length == 0)
                    words.Append(char.ToUpperInvariant(ch));
                else if (char.IsUpper(ch))
                    words.Append(' ').Append(ch);
                else
                    words.Append(ch);
            }

            return words.ToString();
        }

        /// <summary>
        /// Returns the unit suffix written right after a number: "°C", "°F" and "%" unchanged,
        /// "hrs" as "h", nothing for null or empty, and any other unit with a leading space, e.g.
        /// "gpm" as " gpm".
        /// </summary>
        private static string unitsText(string units)
        {
            switch (units ?? string.Empty)
            {
                case "°C":
                    return "°C";
                case "°F":
                    return "°F";
                case "%":
                    return "%";
                case "hrs":
                    return "h";
                case "":
                    return string.Empty;
                default:
                    return " " + units;
            }
        }

        /// <summary>
        /// Adds a control unless it is null, duplicates an existing title, or its kind has run out
        /// of slots. It creates the kind's UI, seeds choices or range from the live value, and
        /// replays every lifecycle phase already passed. It returns true only when the control was
        /// added.
        /// </summary>
        private bool addControl(PoolControl control)
        {
            if (control == null)
                return false;
            lock (controlsLock)
            {
                // Duplicate check compares the new title with the valueName of whichever UI each
                // existing control holds, so two values that produce the same title yield only one
                // control.
                if (controls.Any(x => x.toggleSwitch != null && x.toggleSwitch.valueName == control.title || x.dropDown != null && x.dropDown.valueName == control.title || x.slider != null && x.slider.valueName == control.title))
                    return false;
                // Per-kind index equals the number of controls of that kind already present; the
                // first slider gets 0 and number 400, the second 1 and number 401.
                control.index = controls.Count(y => y.kind == control.kind);
                switch (control.kind)
                {
                    case 'D':
                        // Caps are 20 drop-downs, 30 switches and 20 sliders; a control past its
                        // cap is rejected before any UI object is created.
                        if (control.index >= 20)
                            return false;
                        control.dropDown = new CPLLCSDKExtensionUIDropDown(getOwner(), control.title, 300 + control.index, getSettings())
                            {SequenceName = "eqt" + control.title, hasChoiceEvents = true, hasSave = false};
                        break;

                    case 'S':
                        if (control.index >= 30)
                            return false;
                        control.toggleSwitch = new CPLLCSDKExtensionUIToggleSwitch(getOwner(), control.title, 200 + control.index, "On", "Off")
                            {hasSequence = true, hasSave = false};
                        break;

                    default:
                        if (control.index >= 20)
                            return false;
                        control.slider = new CPLLCSDKExtensionUISlider<double>(getOwner(), control.title, 400 + control.index, string.Empty)
                            {SequenceName = "eqt" + control.title, hasSave = false, useGroup = false};
                        break;
                }

                var value = findPartValue(control);
                if (control.dropDown != null)
                {
                    // A drop-down with no known choices gets a single empty choice, so it always
                    // has something to show. lastChoices records the seeded list, so
                    // updateControls replaces it once real choices arrive.
                    var available = value == null || value.available.Count <= 0
                        ? new List<string> {string.Empty}
                        : value.available;
                    control.dropDown.setAvailable(available);
                    control.lastChoices = string.Join("\n", available.ToArray());
                }

                // A missing range defaults to 0–100 in steps of 1. lastChoices keeps
                // "min,max,step" (empty when there is no range) for change detection.
                if (control.slider != null)
                {
                    var range = value?.range;
                    control.slider.setRange(range?.min ?? 0d, range?.max ?? 100d, stepOf(range));
                    control.lastChoices = rangeText(range);
                }

                // Added before the replay below, and all of it under controlsLock, so no phase
                // loop can run between the add and the catch-up.
                controls.Add(control);
                if (isLinked)
                    linkControl(control);
                if (propertiesEstablished)
                    control.getUI().establishProperties();
                if (actionsEstablished)
                    control.getUI().establishActions();
                if (eventsEstablished)
                    establishControlEvents(control);
                if (uiInitialized)
                    initializeControlUI(control);
                return true;
            }
        }

        /// <summary>
        /// A missing or non-positive step becomes 1, so both the slider and rangeText always get a
        /// usable step.
        /// </summary>
        private static double stepOf(SOLNOTECRange range)
        {
            return range != null && range.step > 0.0 ? range.step : 1.0;
        }

        /// <summary>
        /// Formats a range as "min,max,step", e.g. 40, 104 and step 0 give "40,104,1"; null gives
        /// an empty string. It is used only to compare against lastChoices.
        /// </summary>
        private static string rangeText(SOLNOTECRange range)
        {
            return range == null ? string.Empty : string.Format("{0},{1},{2}", range.min, range.max, stepOf(range));
        }

        /// <summary>
        /// Runs initializeUI with the title on whichever UI the control holds.
        /// </summary>
        private void initializeControlUI(PoolControl control)
        {
            if (control.toggleSwitch != null)
                control.toggleSwitch.initializeUI(control.title);
            if (control.dropDown != null)
                control.dropDown.initializeUI(control.title);
            if (control.slider != null)
                control.slider.initializeUI(control.title);
        }

        /// <summary>
        /// Offers every controllable value to addControl and reports whether any control was new.
        /// Values that already have a control fail the title check, so repeated calls add only new
        /// ones.
        /// </summary>
        private bool discoverControls()
        {
            var changed = false;
            foreach (var pair in getPartValues())
                changed |= addControl(new PoolControl
                {
                    kind = kindOf(pair.Value),
                    deviceId = pair.Key.ID,
                    valueKey = pair.Value.Key,
                    title = controlTitle(pair.Key, pair.Value)
                });
            return changed;
        }

        /// <summary>
        /// Pushes live values into each control. hasValue (device available, value found and
        /// settable) is passed as the second updateUI flag. Choices or range are resent only when
        /// their text differs from lastChoices.
        /// </summary>
        private void updateControls()
        {
            var available = getDevice().isAvailable;
            lock (controlsLock)
                foreach (var control in controls)
                {
                    var value = findPartValue(control);
                    // A part value that is missing or read-only, or a controller that is offline,
                    // makes hasValue false. The UI keeps its last value in that case, because
                    // setValue is skipped when the value is null.
                    var hasValue = available && value != null && value.canSet;
                    if (control.toggleSwitch != null)
                    {
                        if (value != null)
                            control.toggleSwitch.setValue(value.isOn);
                        control.toggleSwitch.updateUI(true, hasValue);
                    }

                    if (control.dropDown != null)
                    {
                        var choices = value != null ? string.Join("\n", value.available.ToArray()) : string.Empty;
                        // New choices are applied only when non-empty and different, so an empty
                        // report does not wipe the list of a drop-down.
                        if (value != null && value.available.Count > 0 && choices != control.lastChoices)
                        {
                            control.lastChoices = choices;
                            control.dropDown.updateAvailable(value.available);
                        }

                        if (value != null)
                            control.dropDown.setValue(value.text ?? string.Empty);
                        control.dropDown.updateUI(true, hasValue);
                    }

                    if (control.slider == null)
                        continue;
                    var range = value?.range;
                    if (range != null && rangeText(range) != control.lastChoices)
                    {
                        control.lastChoices = rangeText(range);
                        control.slider.updateRange(range.min, range.max, stepOf(range));
                    }

                    if (value != null)
                        control.slider.setValue(value.number);
                    control.slider.updateUI(true, hasValue);
                }
        }

        public void handleInitialization()
        {
            onConsole?.Invoke("CS+ " + getDevice().Name + " handleInitialization");
            update();
        }

        /// <summary>
        /// Rebuilds the screen markup and error text for the enabled or disabled state in one
        /// batched property update, then refreshes the tile subtitle.
        /// </summary>
        public void enableDisableUI(bool state)
        {
            onConsole?.Invoke(string.Format("{0} {1} enableDisableUI(state: {2})", "SOLNOTEC.SDK", getDevice().Name,
                state));
            var uiCrosspoint = state ? uiEnabled() : uiDisabled();
            var errorMessage = state ? string.Empty : "Device Is Disabled";
            using (((DriverEntity)getOwner().Base).PropertyChangeTracker.StartBatchedUpdate(false))
            {
                ((SOLNOTECProperty<string>)getOwner().Properties["ceUICrosspoint"]).Value = uiCrosspoint;
                ((SOLNOTECProperty<string>)getOwner().Properties["ceErrorMsg"]).Value = errorMessage;
            }

            updateElementUI(state);
        }

        /// <summary>
        /// Builds the enabled screen: header, then a "Controller" page holding the pin UI, a
        /// "Controls" group and the message list.
        /// </summary>
        private string uiEnabled()
        {
            onConsole?.Invoke(string.Format("{0} {1} UIEnabled(hasHome {2}, hasRoom {3}, hasTileOnly {4}, hasPin {5})",
                "SOLNOTEC.SDK", getDevice().Name, getSettings().hasHome, getSettings().hasRoom, getSettings().hasTileOnly, getSettings().hasPin));
            var uiCrosspoint = string.Empty;
            lock (controlsLock)
            {
                var dropDowns = (from control in controls
                    where control.dropDown != null
                    select control.dropDown).ToList();
                // Drop-downs go two per button group, e.g. five drop-downs give groups of 2, 2 and
                // 1. Switches and then sliders follow, each on its own.
                for (var index = 0; index < dropDowns.Count; index += 2)
                    uiCrosspoint += CPLLCSDKUIX.uiButtonGroupBegin(15) +
                                    string.Concat(dropDowns.Skip(index).Take(2).Select(x => x.createUI(12))
                                        .ToArray()) + CPLLCSDKUIX.uiButtonGroupEnd(15);
                foreach (var control in controls.Where(control => control.toggleSwitch != null))
                    uiCrosspoint += control.toggleSwitch.createUI(12);
                foreach (var control in controls.Where(control => control.slider != null))
                    uiCrosspoint += control.slider.createUI(12);
            }

            // The "Controls" wrapper is added only when at least one control produced markup.
            if (uiCrosspoint.Length > 0)
                uiCrosspoint = CPLLCSDKUIX.uiControlGroupBegin("Controls", 12) + uiCrosspoint +
                               CPLLCSDKUIX.uiControlGroupEnd(12);
            // A null pin UI yields a null string here, and concatenation treats it as empty.
            return CPLLCSDKUIX.uiHeader(getSettings().hasHome, getSettings().hasRoom, false, getSettings().hasTileOnly, getSettings().hasPin) +
                   CPLLCSDKUIX.uiPageBegin("Controller", true) + pinCodeUI?.createUI(15) + uiCrosspoint + messagesUI.createUI(12) +
                   CPLLCSDKUIX.uiPageEnd() + CPLLCSDKUIX.uiFooter(string.Empty);
        }

        /// <summary>
        /// Disabled screen: the same header and an empty "Controller" page, with no controls or
        /// messages.
        /// </summary>
        private string uiDisabled()
        {
            onConsole?.Invoke("CS+ " + getDevice().Name + " UIDisabled");
            return CPLLCSDKUIX.uiHeader(getSettings().hasHome, getSettings().hasRoom) + CPLLCSDKUIX.uiPageBegin("Controller", true) +
                   CPLLCSDKUIX.uiPageEnd() + CPLLCSDKUIX.uiFooter(string.Empty);
        }

        /// <summary>
        /// Sets the icon, title and subtitle; the same subtitle is also written to ceUIButtonMsg01.
        /// A disabled run state shows "[?]" instead of the status text.
        /// </summary>
        private void updateElementUI(bool state)
        {
            var subtitle = state ? statusText() : "[?]";
            onConsole?.Invoke("CS+ " + getDevice().Name + " updateElementUI forced: " + subtitle);
            using (((DriverEntity)getOwner().Base).PropertyChangeTracker.StartBatchedUpdate(false))
            {
                ((SOLNOTECProperty<string>)getOwner().Properties["snmpIcon"]).Value = getSettings().iconOpen;
                ((SOLNOTECProperty<string>)getOwner().Properties["ceUITitle"]).Value = getSettings().uiTitle;
                ((SOLNOTECProperty<string>)getOwner().Properties["ceUISubtitle"]).Value = subtitle;
                ((SOLNOTECProperty<string>)getOwner().Properties["ceUIButtonMsg01"]).Value = subtitle;
            }
        }

        /// <summary>
        /// Returns "Offline" when the device is unavailable, "No Pool Part" when no part has a
        /// "temp" value, and otherwise text such as "82°F of 84°F in Spa" built from temp, setTemp
        /// and a pool value of "Spa".
        /// </summary>
        private string statusText()
        {
            if (!getDevice().isAvailable)
                return "Offline";
            // Uses the first part device, in getPartDevices order, that reports a temp value.
            var part = getPartDevices().Select(x => x.Capabilities.poolPart).FirstOrDefault(x => x.value("temp") != null);
            if (part == null)
                return "No Pool Part";
            var temp = part.value("temp");
            var setTemp = part.value("setTemp");
            var pool = part.value("pool");
            var text = formatNumber(temp.number) + unitsText(temp.units);
            if (setTemp != null)
                text = text + " of " + formatNumber(setTemp.number) + unitsText(setTemp.units);
            if (pool != null && pool.text == "Spa")
                text += " in Spa";
            return text;
        }

        private static string shortKey(string key)
        {
            return key == "id" ? "I" : key.ToUpperInvariant();
        }

        /// <summary>
        /// Whole numbers lose their decimals and others keep one, rounded: 82.0 gives "82" and 7.46
        /// gives "7.5", always with a '.' separator.
        /// </summary>
        private static string formatNumber(double value)
        {
            return value.ToString(value % 1.0 == 0.0 ? "0" : "0.0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Main refresh, skipped while the base has an error, the owner is initializing or it is
        /// unlicensed. New controls trigger a layout save, a rebuilt screen and a republish before
        /// values are pushed.
        /// </summary>
        public void update()
        {
            onConsole?.Invoke("CS+ " + getDevice().Name + " update");
            if (getOwner().Base._hasError || getOwner().initializing || !getOwner().isLicensed)
                return;
            try
            {
                // Discovery waits for layoutRetrieved, so saved controls are restored first and
                // keep their indices.
                if (layoutRetrieved && discoverControls())
                {
                    storeLayout();
                    enableDisableUI(runStateUI?.State ?? true);
                    republish();
                }

                using (((DriverEntity)getOwner().Base).PropertyChangeTracker.StartBatchedUpdate(false))
                {
                    ((SOLNOTECProperty<bool>)getOwner().Properties["ceLicensed"]).Value = getDevice().isAvailable;
                    messagesUI.setLines(statusLines());
                    updateControls();
                }

                updateElementUI(runStateUI?.State ?? true);
                updateEvents();
            }
            catch (Exception e)
            {
                onException?.Invoke("Error in " + getDevice().Name + " Entity update: ", e);
            }
        }

        /// <summary>
        /// Public variant of the discovery step: saves the layout and rebuilds the screen when new
        /// controls were found, but does not republish. Returns false before the layout is loaded,
        /// when nothing is new, or on error.
        /// </summary>
        public bool addControls()
        {
            onConsole?.Invoke(string.Format("{0} {1} addControls(layoutRetrieved {2})", "SOLNOTEC.SDK", getDevice().Name,
                layoutRetrieved));
            if (!layoutRetrieved)
                return false;
            try
            {
                if (!discoverControls())
                    return false;
                storeLayout();
                enableDisableUI(runStateUI?.State ?? true);
                return true;
            }
            catch (Exception ex)
            {
                onException?.Invoke(
                    "Error in " + getDevice().Name + " Entity addControls while band extending device controls: ", ex);
                return false;
            }
        }

        /// <summary>
        /// Raises a definition change now and schedules onRepublish with republishSeconds. Any
        /// pending timer is disposed first, so only the newest one stays live.
        /// </summary>
        private void republish()
        {
            onConsole?.Invoke("CS+ " + getDevice().Name + " republish");
            getOwner().Entity.RaiseDefinitionChangedEvent();
            republishTimer?.Dispose();
            republishTimer = new SOLNOTECTimer(onRepublish, republishSeconds, false, false);
        }

        /// <summary>
        /// Builds the message lines: "Offline" when unavailable, then one line per part listing its
        /// values' texts separated by two spaces, then manufacturer, model and firmware when any
        /// are set.
        /// </summary>
        private List<string> statusLines()
        {
            var list = new List<string>();
            if (!getDevice().isAvailable)
                list.Add("Offline");
            foreach (var partDevice in getPartDevices())
            {
                var poolPart = partDevice.Capabilities.poolPart;
                if (poolPart == null)
                    continue;
                var texts = poolPart.values.Where(y => y.hasRange || y.available.Count > 0).Select(valueText)
                    .Where(z => !string.IsNullOrEmpty(z)).ToArray();
                if (texts.Length != 0)
                    list.Add(partDevice.Name + ": " + string.Join("  ", texts));
            }

            var product = (getDevice().Manufacturer + " " + getDevice().Model).Trim();
            if (!string.IsNullOrEmpty(getDevice().FirmwareVersion))
                product = (product + " " + getDevice().FirmwareVersion).Trim();
            if (product.Length > 0)
                list.Add(product);
            return list;
        }

        /// <summary>
        /// Short text for one value: "On"/"Off", the text, or a number. A number with units or a
        /// key longer than three characters shows as number plus units, e.g. "82°F". Otherwise the
        /// key comes first, e.g. key "ph" at 7.2 gives "PH 7.2" and key "id" gives "I 7.2".
        /// </summary>
        private static string valueText(SOLNOTECPoolPartValue value)
        {
            switch (value.Kind)
            {
                case SOLNOTECPoolValueKind.OnOff:
                    return value.isOn ? "On" : "Off";
                case SOLNOTECPoolValueKind.Text:
                    return value.text ?? string.Empty;
                default:
                    return !string.IsNullOrEmpty(value.units) || (value.Key ?? string.Empty).Length > 3
                        ? formatNumber(value.number) + unitsText(value.units)
                        : shortKey(value.Key) + " " + formatNumber(value.number);
            }
        }

        /// <summary>
        /// Feeds the change events with current states; events are raised only while the run state
        /// is enabled, or when no run-state toggle exists.
        /// </summary>
        private void updateEvents()
        {
            if (!(runStateUI?.State ?? true))
                return;
            onlineEvent?.Update(getDevice().isAvailable);
            // Switch events are not fed while the controller is offline, so their last state stays
            // unchanged until it returns.
            if (!getDevice().isAvailable)
                return;
            lock (controlsLock)
                foreach (var control in controls.Where(x => x.changeEvent != null))
                {
                    var value = findPartValue(control);
                    if (value != null)
                        control.changeEvent.Update(value.isOn);
                }
        }

        /// <summary>
        /// First-time UI setup: sets the title, initializes every sub-UI and control, pushes
        /// current values, then marks the owner initialized so updateUI does not repeat it.
        /// </summary>
        public void updateUIInitialize()
        {
            onConsole?.Invoke("CS+ " + getDevice().Name + " updateUIInitialize(uiTitle " + getSettings().uiTitle);
            using (((DriverEntity)getOwner().Base).PropertyChangeTracker.StartBatchedUpdate(false))
            {
                ((SOLNOTECProperty<string>)getOwner().Properties["ceUITitle"]).Value = getSettings().uiTitle;
                runStateUI?.initializeUI();
                pinCodeUI?.initializeUI();
                messagesUI.initializeUI();
                // uiInitialized is set after the loop but in the same lock, so controls added
                // afterwards are initialized by addControl instead.
                lock (controlsLock)
                {
                    foreach (var control in controls)
                        initializeControlUI(control);
                    uiInitialized = true;
                }

                updateControls();
            }

            updateElementUI(runStateUI?.State ?? true);
            getOwner().isInitialized = true;
        }

        /// <summary>
        /// Syncs ceLicensed to licensed-and-available when that property exists, then, if allowed,
        /// runs initialization once, refreshes the pin UI and calls update.
        /// </summary>
        public void updateUI()
        {
            var state = getOwner().isLicensed && getDevice().isAvailable;
            if (getOwner().Properties.ContainsKey("ceLicensed") &&
                ((SOLNOTECProperty<bool>)getOwner().Properties["ceLicensed"]).Value != state)
                ((SOLNOTECProperty<bool>)getOwner().Properties["ceLicensed"]).Value = state;
            try
            {
                onConsole?.Invoke(string.Format("CS+ {0} {1} updateUI(Error {2}, Init {3}, Lic {4}, Enable {5})",
                    "SOLNOTEC.SDK", getDevice().Name, getOwner().Base._hasError, getOwner().initializing, getOwner().isLicensed,
                    getOwner().isEnabled));
                if (getOwner().Base._hasError || getOwner().initializing || !getOwner().isLicensed)
                    return;
                if (!getOwner().isInitialized)
                    updateUIInitialize();
                using (((DriverEntity)getOwner().Base).PropertyChangeTracker.StartBatchedUpdate(false))
                    pinCodeUI?.updateUI(true, true);
                update();
            }
            catch (Exception e)
            {
                onException?.Invoke("Error in " + getDevice().Name + " Entity updateUI: ", e);
            }
        }

        /// <summary>
        /// Run-state toggle handler: the new state rebuilds the screen as enabled or disabled.
        /// </summary>
        private void onRunStateChanged(bool state)
        {
            onConsole?.Invoke(string.Format("CS+ {0} {1} enableDisableUI(state: {2})", "SOLNOTEC.SDK", getDevice().Name, state));
            enableDisableUI(state);
        }

        /// <summary>
        /// Pin lock and unlock both refresh settings.hasPin from the pin UI, which the header reads
        /// the next time the screen is built.
        /// </summary>
        private void pinLocked()
        {
            onConsole?.Invoke("CS+ " + getDevice().Name + " pinLocked");
            getSettings().hasPin = pinCodeUI.hasPinCode;
        }

        private void pinUnLocked()
        {
            onConsole?.Invoke("CS+ " + getDevice().Name + " pinUnLocked");
            getSettings().hasPin = pinCodeUI.hasPinCode;
        }

        /// <summary>
        /// Delay, in seconds, given to the timer for the second definition-change event after a
        /// layout change.
        /// </summary>
        public const int republishSeconds = 5;
        private SOLNOTECTimer republishTimer;

        /// <summary>
        /// Timer callback that raises the definition change a second time; errors are reported
        /// rather than thrown.
        /// </summary>
        private void onRepublish()
        {
            try
            {
                onConsole?.Invoke("CS+ " + getDevice().Name + " onRepublish");
                getOwner().Entity.RaiseDefinitionChangedEvent();
            }
            catch (Exception e)
            {
                onException?.Invoke("Error in " + getDevice().Name + "Entity Update: ", e);
            }
        }

        /// <summary>
        /// One discovered control. kind is 'S', 'D' or 'N', and addControl creates exactly one of
        /// toggleSwitch, dropDown or slider to match; deviceId and valueKey locate its live value.
        /// </summary>
        private sealed class PoolControl
        {
            public char kind;
            public string deviceId;
            public string valueKey;
            public string title;
            public int index;

            public CPLLCSDKExtensionUIToggleSwitch toggleSwitch;

            public CPLLCSDKExtensionUIDropDown dropDown;

            public CPLLCSDKExtensionUISlider<double> slider;
            /// <summary>
            /// Last choices sent to the UI: joined drop-down choices, or a slider's "min,max,step".
            /// </summary>
            public string lastChoices = string.Empty;

            public SOLNOTECChangeEvent changeEvent;

            public string describe()
            {
                return string.Format("{0}: {1} {2}", kind, deviceId, valueKey);
            }

            /// <summary>
            /// Returns whichever UI is set, checking the switch, then the drop-down, then the
            /// slider; it is null only for a control that addControl never finished.
            /// </summary>
            public CPLLCSDKExtensionUIBase getUI()
            {
                return (CPLLCSDKExtensionUIBase) toggleSwitch ?? (CPLLCSDKExtensionUIBase) dropDown ?? slider;
            }
        }
    }
}
