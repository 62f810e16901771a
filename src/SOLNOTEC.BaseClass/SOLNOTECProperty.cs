using System;
using SOLNOTEC.SDK;

namespace SOLNOTEC.BaseClass.EntityModel
{
    /// <summary>
    /// a property of the owner's entity; setting its value reports the change to the host
    /// </summary>
    public class SOLNOTECProperty<T>
    {
        private readonly ICPLLCOwner owner;
        private readonly string name;
        private T value;

        public SOLNOTECProperty(ICPLLCOwner owner, string name)
        {
            this.owner = owner;
            this.name = name;
        }

        public T Value
        {
            get { return value; }
            set
            {
                this.value = value;
                owner.Entity.PropertyChangeTracker.Changed(name, value);
            }
        }
    }

    public static class SOLNOTECEvent
    {
        public static void Remove(ICPLLCOwner owner, string name)
        {
            owner.Events.Remove(name);
        }
    }

    /// <summary>
    /// a pair of events, raising the on or the off one when the state changes
    /// </summary>
    public class SOLNOTECChangeEvent
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        private readonly ICPLLCOwner owner;
        private readonly string onName;
        private readonly string offName;
        private bool? state;

        public SOLNOTECChangeEvent(ICPLLCOwner owner, string onName, string onText, string offName, string offText)
        {
            this.owner = owner;
            this.onName = onName;
            this.offName = offName;
            owner.Events[onName] = onText;
            owner.Events[offName] = offText;
        }

        /// <summary>
        /// forgets the state: the next update only takes it
        /// </summary>
        public void Reset()
        {
            state = null;
        }

        public void Update(bool value)
        {
            bool? last = state;
            state = value;
            if (last == null || last == value)
                return;
            string name = value ? onName : offName;
            try
            {
                if (!owner.Events.TryGetValue(name, out string text))
                    return;
                onConsole?.Invoke("event " + name + ": " + text);
                owner.Entity.RaiseEvent(name, text);
            }
            catch (Exception e)
            {
                onException?.Invoke("Error raising event " + name + ": ", e);
            }
        }
    }
}
