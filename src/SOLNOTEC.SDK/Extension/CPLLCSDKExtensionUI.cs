/*
 * Building blocks of the extension's UI. Each control registers its properties and actions in the
 * owner's shared Properties and Actions dictionaries under ids built from "ce" and its number,
 * remembers the ids it added, and removes only those on Dispose. establishProperties must run
 * before any setProperty or initializeUI, because setProperty casts an entry that must already
 * exist. establishActions wires the host's press through change, which parses, optionally saves,
 * updates the property and calls onValueChanged. Some controls also add configuration items, read
 * their saved values back and raise on/off events.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.SDK.Host;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// a part of the extension's UI: the properties and actions it registers on the owner are named after key ("ce" + number)
    /// </summary>
    public abstract class CPLLCSDKExtensionUIBase : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public bool useGroup;

        protected readonly ICPLLCOwner owner;
        protected readonly string name;
        protected readonly string key;
        protected string label;
        private readonly List<string> properties = new List<string>();
        private readonly List<string> actions = new List<string>();

        protected CPLLCSDKExtensionUIBase(ICPLLCOwner owner, string name, int number)
        {
            this.owner = owner;
            this.name = name;
            label = name;
            key = "ce" + number;
        }

        /// <summary>
        /// keeps the console only while testing
        /// </summary>
        public void Link(bool testing)
        {
            // Clearing the console here silences later actions, because the action wrapper reads
            // onConsole at each call; a SOLNOTECChangeEvent created by changeEvent before this
            // call keeps its own copy of the console.
            if (!testing)
                onConsole = null;
        }

        public virtual void establishProperties()
        {
            addProperty(key + "Visible", true);
            addProperty(key + "Enabled", true);
        }

        // a part without actions, such as a text list, registers none
        public virtual void establishActions()
        {
        }

        public void updateUI(bool visible, bool enabled)
        {
            setProperty(key + "Visible", visible);
            setProperty(key + "Enabled", enabled);
        }

        protected void addProperty<T>(string id, T value)
        {
            // Setting Value reports the initial value to the host straight away; an existing entry
            // with the same id is replaced.
            owner.Properties[id] = new SOLNOTECProperty<T>(owner, id) { Value = value };
            properties.Add(id);
        }

        /// <summary>
        /// Casts the stored entry to exactly SOLNOTECProperty&lt;T&gt;, so the id must already have
        /// been added with the same T: setting a bool property with a string throws
        /// InvalidCastException, and an id that was never added throws KeyNotFoundException.
        /// </summary>
        protected void setProperty<T>(string id, T value)
        {
            ((SOLNOTECProperty<T>)owner.Properties[id]).Value = value;
        }

        protected void addAction(string id, Action<string> action)
        {
            // Wraps the action so that an exception goes to onException instead of reaching the
            // host; onConsole and onException are read at each call, so later changes to them take
            // effect.
            owner.Actions[id] = value =>
            {
                try
                {
                    onConsole?.Invoke("action " + id + " (" + name + ") " + value);
                    action(value);
                }
                catch (Exception e)
                {
                    onException?.Invoke("Error in " + name + " action " + id + ": ", e);
                }
            };
            actions.Add(id);
        }

        protected SOLNOTECChangeEvent changeEvent(string onName, string offName)
        {
            // Returns null when the settings have no events, so callers must use ?. on the result;
            // for a control named Pump, the texts read "Pump is now Locked" and "Pump is now
            // Unlocked".
            return owner.Settings.hasEvents
                ? new SOLNOTECChangeEvent(owner, onName, name + " is now " + onName, offName, name + " is now " + offName)
                    { onConsole = onConsole, onException = onException }
                : null;
        }

        protected string group(int indent, string markup)
        {
            // With useGroup set, the markup is wrapped in a ControlGroup at the same indent,
            // titled with the current label.
            return useGroup ? CPLLCSDKUIX.uiControlGroupBegin(label, indent) + markup + CPLLCSDKUIX.uiControlGroupEnd(indent) : markup;
        }

        public virtual void Dispose()
        {
            // Removes the ids this control recorded, whatever entry now sits under each id.
            foreach (string id in properties)
                owner.Properties.Remove(id);
            foreach (string id in actions)
                owner.Actions.Remove(id);
            properties.Clear();
            actions.Clear();
        }
    }

    /// <summary>
    /// a control holding one value: its property, and the action the host invokes to change it
    /// </summary>
    public abstract class CPLLCSDKExtensionUIValue<T> : CPLLCSDKExtensionUIBase
    {
        public Action<T> onValueChanged;
        public bool hasSave;
        public bool hasSequence;
        public string SequenceName;

        protected T value;
        private readonly string element;

        protected CPLLCSDKExtensionUIValue(ICPLLCOwner owner, string name, int number, string element) : base(owner, name, number)
        {
            this.element = element;
        }

        public string valueName => name;

        public override void establishProperties()
        {
            base.establishProperties();
            // Registers the value under the bare key, beside the Visible and Enabled entries, e.g.
            // ce20, ce20Visible and ce20Enabled.
            addProperty(key, value);
        }

        /// <summary>
        /// the host's action, and with actions on a sequence action by name
        /// </summary>
        public override void establishActions()
        {
            addAction(key, change);
            // The named action reuses the same change handler; it is registered under SequenceName
            // or, when that is null, under the control's name.
            if (owner.Settings.hasActions && (hasSequence || !string.IsNullOrEmpty(SequenceName)))
                addAction(SequenceName ?? name, change);
        }

        public void setValue(T newValue)
        {
            value = newValue;
            setProperty(key, newValue);
        }

        public void initializeUI(string title)
        {
            // Only the label and the reported value change; markup already built by createUI keeps
            // the old label.
            label = title;
            setProperty(key, value);
        }

        public string createUI(int indent)
        {
            return group(indent, CPLLCSDKUIX.uiElement(indent, element, label, key, attributes()));
        }

        protected virtual string attributes()
        {
            return string.Empty;
        }

        protected virtual T parse(string text)
        {
            // Converts with the invariant culture, so decimals use a dot: "21.5" becomes 21.5 for
            // a double. For bool, True or False is accepted in any case. Text that does not
            // convert throws, and addAction's wrapper reports it to onException.
            return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }

        protected virtual void change(string text)
        {
            // Parses, sets, saves when hasSave is set, then notifies; the saved text is the input
            // as received, not the parsed or clamped value.
            setValue(parse(text));
            if (hasSave)
                owner.nd.storeSaved(key, text, owner.ConfigurationController);
            onValueChanged?.Invoke(value);
        }
    }

    public class CPLLCSDKExtensionUIToggleSwitch : CPLLCSDKExtensionUIValue<bool>
    {
        private readonly string onText;
        private readonly string offText;

        public CPLLCSDKExtensionUIToggleSwitch(ICPLLCOwner owner, string name, int number, string onText, string offText)
            : base(owner, name, number, "ToggleSwitch")
        {
            this.onText = onText;
            this.offText = offText;
        }

        protected override string attributes()
        {
            return " on=\"" + onText + "\" off=\"" + offText + "\"";
        }
    }

    /// <summary>
    /// a choice among the available texts; with choice events, choosing one raises its event
    /// </summary>
    public class CPLLCSDKExtensionUIDropDown : CPLLCSDKExtensionUIValue<string>
    {
        public bool hasChoiceEvents;

        private List<string> available = new List<string>();

        public CPLLCSDKExtensionUIDropDown(ICPLLCOwner owner, string name, int number, CPLLCSDKDeviceSettings settings)
            : base(owner, name, number, "DropDown")
        {
        }

        public override void establishProperties()
        {
            base.establishProperties();
            // Choices are joined with newlines into one property: Low and High give "Low\nHigh".
            addProperty(key + "Choices", string.Join("\n", available));
        }

        public void setAvailable(List<string> choices)
        {
            // Copies the list, so later changes to the caller's list are not seen; setAvailable
            // alone reports nothing to the host, while updateAvailable also sets the Choices
            // property.
            available = new List<string>(choices);
        }

        public void updateAvailable(List<string> choices)
        {
            setAvailable(choices);
            setProperty(key + "Choices", string.Join("\n", available));
        }

        public void establishEvents()
        {
            // Events are registered only for the choices known when this runs; a choice added
            // later through updateAvailable gets no event.
            if (hasChoiceEvents)
                foreach (string choice in available)
                    owner.Events[choiceEvent(choice)] = name + " is now " + choice;
        }

        private string choiceEvent(string choice)
        {
            return name + ": " + choice;
        }

        protected override void change(string text)
        {
            base.change(text);
            // Raises an event only for a choice registered in establishEvents, named like "Mode:
            // Eco"; any other text is still set as the value.
            if (hasChoiceEvents && owner.Events.TryGetValue(choiceEvent(text), out string eventText))
                owner.Entity.RaiseEvent(choiceEvent(text), eventText);
        }
    }

    /// <summary>
    /// a value within its range
    /// </summary>
    public class CPLLCSDKExtensionUISlider<T> : CPLLCSDKExtensionUIValue<T> where T : IComparable<T>
    {
        private readonly string units;
        private T min;
        private T max;
        private T step;

        public CPLLCSDKExtensionUISlider(ICPLLCOwner owner, string name, int number, string units) : base(owner, name, number, "Slider")
        {
            this.units = units;
        }

        public override void establishProperties()
        {
            base.establishProperties();
            // The range goes to the host as min,max,step in invariant form, e.g. "10,40,0.5".
            addProperty(key + "Range", rangeText());
        }

        public void setRange(T minimum, T maximum, T increment)
        {
            min = minimum;
            max = maximum;
            step = increment;
        }

        public void updateRange(T minimum, T maximum, T increment)
        {
            setRange(minimum, maximum, increment);
            setProperty(key + "Range", rangeText());
        }

        private string rangeText()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", min, max, step);
        }

        protected override string attributes()
        {
            return " units=\"" + units + "\"";
        }

        protected override T parse(string text)
        {
            T result = base.parse(text);
            // Clamps into the range: with min 10 and max 40, "45" gives 40 and "5" gives 10.
            // Before setRange runs, both bounds are default(T), so a double slider turns every
            // input into 0.
            return result.CompareTo(min) < 0 ? min : result.CompareTo(max) > 0 ? max : result;
        }
    }

    /// <summary>
    /// the run state: whether the extension's controls are enabled
    /// </summary>
    public class CPLLCSDKExtensionUIEnableDisable : CPLLCSDKExtensionUIValue<bool>
    {
        private SOLNOTECChangeEvent stateEvent;

        public CPLLCSDKExtensionUIEnableDisable(ICPLLCOwner owner, string name, int number) : base(owner, name, number, "ToggleSwitch")
        {
            // Starts enabled, so the run state is on until the saved flag is read.
            value = true;
        }

        public bool State => value;

        public void establishAttributes()
        {
            // A configuration flag stored under the control's own key, with a default of true.
            owner.nd.addItem(key, name, CPLLCSDKNativeData.flag, bool.TrueString);
        }

        public void retrieveAttributes()
        {
            setValue(owner.nd.getFlag(key));
            // The first Update after establishEvents only records the state, so restoring the
            // saved flag raises no event; later changes raise the Enabled or Disabled event.
            stateEvent?.Update(value);
        }

        public void establishEvents()
        {
            stateEvent = changeEvent(name + " Enabled", name + " Disabled");
        }

        public void initializeUI()
        {
            setProperty(key, value);
        }

        protected override void change(string text)
        {
            base.change(text);
            stateEvent?.Update(value);
        }
    }

    /// <summary>
    /// lines of text, one property each (name01, name02, ...)
    /// </summary>
    public class CPLLCSDKExtensionUITextList : CPLLCSDKExtensionUIBase
    {
        private readonly int lines;
        private readonly bool newestFirst;

        public CPLLCSDKExtensionUITextList(ICPLLCOwner owner, string name, int number, int lines, bool useGroup, bool newestFirst)
            : base(owner, name, number)
        {
            this.lines = lines;
            this.useGroup = useGroup;
            this.newestFirst = newestFirst;
        }

        private string line(int index)
        {
            // Line properties use the name plus a two-digit, 1-based number, e.g. Log01 to Log10
            // for ten lines, and not the ce key.
            return name + (index + 1).ToString("00");
        }

        public override void establishProperties()
        {
            base.establishProperties();
            for (int index = 0; index < lines; index++)
                addProperty(line(index), string.Empty);
        }

        public void initializeUI()
        {
            setLines(new List<string>());
        }

        public void setLines(List<string> text)
        {
            // Reverses the caller's list in place, so the caller's list is left reversed
            // afterwards.
            if (newestFirst)
                text.Reverse();
            // Lines past the end of text are set empty, and text beyond the line count is dropped.
            for (int index = 0; index < lines; index++)
                setProperty(line(index), index < text.Count ? text[index] : string.Empty);
        }

        public string createUI(int indent)
        {
            return group(indent, CPLLCSDKUIX.uiElement(indent, "TextList", label, name, " lines=\"" + lines + "\""));
        }
    }

    /// <summary>
    /// the tile and screen settings: title, shown on home, in the room, tile only
    /// </summary>
    public class CPLLCSDKExtensionUIScreen : CPLLCSDKExtensionUIBase
    {
        private readonly SOLNOTECBaseDevice device;
        private readonly CPLLCSDKDeviceSettings settings;

        public CPLLCSDKExtensionUIScreen(ICPLLCOwner owner, SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, int number)
            : base(owner, device.Name, number)
        {
            this.device = device;
            this.settings = settings;
        }

        public void establishAttributes()
        {
            // The title defaults to the device name; the home, room and tile-only flags default to
            // off, on and off.
            owner.nd.addItem("uiTitle", "Title", "text", device.Name, CPLLCSDKNativeData.checkRequired);
            owner.nd.addItem("hasHome", "Show on Home", CPLLCSDKNativeData.flag, bool.FalseString);
            owner.nd.addItem("hasRoom", "Show in Room", CPLLCSDKNativeData.flag, bool.TrueString);
            owner.nd.addItem("hasTileOnly", "Tile Only", CPLLCSDKNativeData.flag, bool.FalseString);
        }

        public void retrieveAttributes()
        {
            // Writes the saved values back into the settings object given to the constructor,
            // using the device name as the title when none is saved.
            settings.uiTitle = owner.nd.getSaved("uiTitle", device.Name);
            settings.hasHome = owner.nd.getFlag("hasHome");
            settings.hasRoom = owner.nd.getFlag("hasRoom");
            settings.hasTileOnly = owner.nd.getFlag("hasTileOnly");
        }
    }
}
