/*
 * Helpers for the pool extension. The SetValue overloads write a part value's on/off, number or
 * text field and then call UpdateHeaters. The static accessors walk from a pool device to its part
 * devices, then to their pool parts and values, and test whether a value can be set or a part is a
 * heater.
 */
using System.Collections.Generic;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Virtual.Pool
{
    public partial class Extension
    {
        private void SetValue(SOLNOTECPoolPartValue value, bool on)
        {
            value.isOn = on;
            UpdateHeaters();
        }

        private void SetValue(SOLNOTECPoolPartValue value, double number)
        {
            value.number = number;
            UpdateHeaters();
        }

        private void SetValue(SOLNOTECPoolPartValue value, string text)
        {
            value.text = text;
            UpdateHeaters();
        }

        /// <summary>
        /// Reads through Capabilities.pool, so the device must be one whose pool capability was
        /// created, such as a SOLNOTECPoolDevice; on any other device that field is null.
        /// </summary>
        private static IEnumerable<SOLNOTECBaseDevice> PoolPartDevices(SOLNOTECBaseDevice pool)
        {
            return pool.Capabilities.pool.parts;
        }

        private static SOLNOTECPoolPart ToPoolPart(SOLNOTECBaseDevice device)
        {
            return device.Capabilities.poolPart;
        }

        private static IEnumerable<SOLNOTECPoolPartValue> PartValues(SOLNOTECPoolPart part)
        {
            return part.values;
        }

        private static bool IsSettable(SOLNOTECPoolPartValue value)
        {
            return value.canSet;
        }

        private static bool IsHeater(SOLNOTECPoolPart part)
        {
            return part.type == SOLNOTECPoolPartPartType.Heater;
        }
    }
}
