/*
 * Plain data model of a pool controller. A controller device lists its pool devices and parts,
 * each pool lists its part devices, and each part holds keyed values. A value is on/off, a number
 * or text, and can carry a range, choices and set callbacks. Each device subclass creates only its
 * own capability in its constructor, so the other capability fields of its SOLNOTECCapabilities
 * stay null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECPoolType { Pool, Spa }

    public enum SOLNOTECPoolPartPartType { Heater, FilterPump, OtherPump, Relay, PoolLights, AirTemperature }

    public enum SOLNOTECPoolValueKind { OnOff, Number, Text }

    public enum SOLNOTECPoolPartRenderHint { OnOff, SetpointTarget, SetpointActual, Status, Slider }

    public class SOLNOTECRange
    {
        public double min;
        public double max;
        public double step;
    }

    public class SOLNOTECPoolPartValue
    {
        public string Key;
        public SOLNOTECPoolValueKind Kind;
        public SOLNOTECPoolPartRenderHint hint;
        public string relatedKey;
        public bool canSet;
        public bool isOn;
        public double number;
        public string text;
        public string units;
        public SOLNOTECRange range;
        /// <summary>
        /// Starts as an empty list rather than null, so choices can be added without a check.
        /// </summary>
        public List<string> available = new List<string>();
        public Action<bool> onSetOn;
        public Action<double> onSetNumber;
        public Action<string> onSetText;

        // an on/off value always has its range: on and off
        public bool hasRange => Kind == SOLNOTECPoolValueKind.OnOff || range != null;
    }

    public class SOLNOTECPoolPart
    {
        public SOLNOTECPoolPartPartType type;
        public List<SOLNOTECPoolPartValue> values = new List<SOLNOTECPoolPartValue>();

        /// <summary>
        /// Creates the value with only key, kind, hint, related key and canSet filled in, appends
        /// it to values and returns it so the caller can set the remaining fields; a repeated key
        /// is appended again rather than replacing the first.
        /// </summary>
        public SOLNOTECPoolPartValue addValue(string key, SOLNOTECPoolValueKind kind, SOLNOTECPoolPartRenderHint hint, string relatedKey, bool canSet)
        {
            var result = new SOLNOTECPoolPartValue { Key = key, Kind = kind, hint = hint, relatedKey = relatedKey, canSet = canSet };
            values.Add(result);
            return result;
        }

        /// <summary>
        /// Searches in insertion order and returns the first value whose key matches exactly
        /// (case-sensitive), or null when none does; with duplicate keys the one added first wins.
        /// </summary>
        public SOLNOTECPoolPartValue value(string key) => values.FirstOrDefault(x => x.Key == key);
    }

    public class SOLNOTECPool
    {
        public SOLNOTECPoolType type;
        public bool isEnabled;
        public bool hasSections;
        public List<SOLNOTECBaseDevice> parts = new List<SOLNOTECBaseDevice>();
    }

    public class SOLNOTECPoolController
    {
        public bool isPoolController;
        public List<SOLNOTECPoolDevice> pools = new List<SOLNOTECPoolDevice>();
        public List<SOLNOTECBaseDevice> parts = new List<SOLNOTECBaseDevice>();
    }

    public class SOLNOTECCapabilities
    {
        public SOLNOTECPoolController poolController;
        public SOLNOTECPool pool;
        public SOLNOTECPoolPart poolPart;
    }

    public class SOLNOTECBaseDevice
    {
        public string ID;
        public string Name;
        public string Manufacturer;
        public string Model;
        public string URL;
        public string FirmwareVersion;
        public bool isAvailable;
        /// <summary>
        /// Created for every device; the subclass constructors, which run after this initializer,
        /// fill in one field of it.
        /// </summary>
        public SOLNOTECCapabilities Capabilities = new SOLNOTECCapabilities();
    }

    public class SOLNOTECPoolControllerDevice : SOLNOTECBaseDevice
    {
        public SOLNOTECPoolControllerDevice()
        {
            Capabilities.poolController = new SOLNOTECPoolController();
        }
    }

    public class SOLNOTECPoolDevice : SOLNOTECBaseDevice
    {
        public SOLNOTECPoolDevice()
        {
            Capabilities.pool = new SOLNOTECPool();
        }

        /// <summary>
        /// Returns the same list object as Capabilities.pool.parts, so a part added through either
        /// one is seen by both.
        /// </summary>
        public List<SOLNOTECBaseDevice> parts => Capabilities.pool.parts;
    }

    public class SOLNOTECPoolPartDevice : SOLNOTECBaseDevice
    {
        public SOLNOTECPoolPartDevice()
        {
            Capabilities.poolPart = new SOLNOTECPoolPart();
        }
    }

    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
        public List<string> buttons = new List<string>();
    }
}
