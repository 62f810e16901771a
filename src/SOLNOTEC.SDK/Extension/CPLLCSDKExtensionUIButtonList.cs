/*
 * Button lists for the extension UI. Each button index has a bool state, a property and an action,
 * all named with the item plus a 1-based number. In the base list, each press toggles its button.
 * The interlock subclass instead turns the pressed button on and every other one off, records the
 * pressed button's label in Current, and can be driven by label through setMode.
 */
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// number buttons named item1, item2, ...: each a property holding its state and an action pressing it
    /// </summary>
    public class CPLLCSDKExtensionUIButtonList : CPLLCSDKExtensionUIBase
    {
        public readonly List<string> labels = new List<string>();

        protected readonly bool[] states;

        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string coverType, int number, string item, int count)
            : base(owner, item, number)
        {
            states = new bool[count];
        }

        private string button(int index)
        {
            return name + (index + 1);
        }

        protected string labelOf(int index)
        {
            // Falls back to the name and a 1-based number when fewer labels than buttons were
            // given: item "Mode" at index 2 gives "Mode 3".
            return index < labels.Count ? labels[index] : name + " " + (index + 1);
        }

        public override void establishProperties()
        {
            base.establishProperties();
            for (int index = 0; index < states.Length; index++)
                addProperty(button(index), false);
        }

        public override void establishActions()
        {
            for (int index = 0; index < states.Length; index++)
            {
                // Copies the loop index so each action keeps its own button; the text sent with
                // the press is ignored.
                int pressed = index;
                addAction(button(index), _ => press(pressed));
            }
        }

        protected virtual void press(int index)
        {
            setState(index, !states[index]);
        }

        protected void setState(int index, bool state)
        {
            states[index] = state;
            setProperty(button(index), state);
        }
    }

    /// <summary>
    /// a button list where the pressed button is the only one on
    /// </summary>
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string coverType, int number, string item, int count)
            : base(owner, coverType, number, item, count)
        {
        }

        public string Current { get; private set; }

        protected override void press(int index)
        {
            // Writes every button, so pressing the button that is already on leaves it on instead
            // of toggling it off.
            for (int other = 0; other < states.Length; other++)
                setState(other, other == index);
            Current = labelOf(index);
        }

        /// <summary>
        /// presses the button labelled mode; an unknown label changes nothing
        /// </summary>
        public void setMode(string mode)
        {
            // IndexOf finds the first equal label and is case-sensitive.
            int index = labels.IndexOf(mode);
            if (index >= 0)
                press(index);
        }
    }
}
