// Stand-in for the Crestron Home host API (Crestron.DeviceDrivers.*), which no package registry serves.
// It holds only the members the extension calls and what a host (example/, tests/) needs to drive it:
// configuration steps and items, applying values, property changes, raised events.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace Crestron.DeviceDrivers.SDK
{
    public class DriverControllerCreationArgs
    {
    }

    public class DriverImplementationResources
    {
    }
}

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    public readonly struct DriverEntityValue
    {
        public DriverEntityValue(object value)
        {
            Value = value;
        }

        public object Value { get; }

        public override string ToString() => Convert.ToString(Value, CultureInfo.InvariantCulture) ?? string.Empty;

        public static implicit operator DriverEntityValue(string value) => new DriverEntityValue(value);
    }

    public class ConfigurationItemErrors : Dictionary<string, string>
    {
        public ConfigurationItemErrors()
        {
        }

        public ConfigurationItemErrors(IDictionary<string, string> errors) : base(errors)
        {
        }
    }
}

namespace Crestron.DeviceDrivers.EntityModel
{
    public class ConfigurationItem
    {
        public string Id;
        public string Label;
        public string Type;
        public string Value;
    }

    public class ConfigurationStep
    {
        public string Id;
        public string Title;
        public List<ConfigurationItem> Items = new List<ConfigurationItem>();
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public abstract class BaseDriverEntity : IDisposable
    {
        public PropertyChangeTracker PropertyChangeTracker { get; } = new PropertyChangeTracker();

        public event Action DefinitionChanged;

        public event Action<string, string> EventRaised;

        public void RaiseDefinitionChangedEvent() => DefinitionChanged?.Invoke();

        public void RaiseEvent(string name, string text) => EventRaised?.Invoke(name, text);

        public virtual void Dispose()
        {
            DefinitionChanged = null;
            EventRaised = null;
        }
    }

    public sealed class PropertyChangeTracker
    {
        private readonly Dictionary<string, object> batch = new Dictionary<string, object>();
        private int depth;

        public event Action<string, object> PropertyChanged;

        public void Changed(string name, object value)
        {
            lock (batch)
                if (depth > 0)
                {
                    batch[name] = value;
                    return;
                }

            PropertyChanged?.Invoke(name, value);
        }

        // Changes made until the returned batch is disposed are reported once, at its end, unless discarded.
        public IDisposable StartBatchedUpdate(bool discard)
        {
            lock (batch)
                depth++;
            return new Batch(this, discard);
        }

        private sealed class Batch : IDisposable
        {
            private readonly PropertyChangeTracker tracker;
            private readonly bool discard;

            public Batch(PropertyChangeTracker tracker, bool discard)
            {
                this.tracker = tracker;
                this.discard = discard;
            }

            public void Dispose()
            {
                KeyValuePair<string, object>[] changes;
                lock (tracker.batch)
                {
                    if (--tracker.depth > 0)
                        return;
                    changes = tracker.batch.ToArray();
                    tracker.batch.Clear();
                }

                if (!discard)
                    foreach (var change in changes)
                        tracker.PropertyChanged?.Invoke(change.Key, change.Value);
            }
        }
    }

    public abstract class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction
        {
            Apply
        }

        protected DataDrivenConfigurationController(IList<ConfigurationStep> steps)
        {
            Steps = steps;
        }

        public IList<ConfigurationStep> Steps { get; }

        // Values the driver asks the host to keep; the host hands them back by applying them after a restart.
        public Dictionary<string, DriverEntityValue?> SavedValues { get; } = new Dictionary<string, DriverEntityValue?>();

        public abstract ConfigurationItemErrors ApplyConfigurationItems(ApplyConfigurationAction action, string stepId,
            IDictionary<string, DriverEntityValue?> values);
    }

    public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        public delegate ConfigurationItemErrors ApplyConfigurationItemValuesFunc(ApplyConfigurationAction action, string stepId,
            IDictionary<string, DriverEntityValue?> values);

        private readonly ApplyConfigurationItemValuesFunc func;

        public DelegateDataDrivenConfigurationController(IList<ConfigurationStep> steps, ApplyConfigurationItemValuesFunc func) : base(steps)
        {
            this.func = func;
        }

        public override ConfigurationItemErrors ApplyConfigurationItems(ApplyConfigurationAction action, string stepId,
            IDictionary<string, DriverEntityValue?> values) => func(action, stepId, values);
    }
}
