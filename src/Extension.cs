/*
 * Builds a fixed, in-code pool controller tree and exposes it through the SDK extension base. The
 * tree has a pool and a spa, each with a heater and a pump, plus lights, a relay and an
 * air-temperature reading. The constructor hands the built device and settings to the base.
 * LinkValues then attaches setter callbacks to the settable values and derives heater status text,
 * after which a CPLLCSDKDevicePool controller is created, registered, configured and linked.
 * Heater status recomputes, license changes, successful configuration applies and onUpdate calls
 * all end in controller.update, which publishes the current tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.SDK.EntityModel;
using SOLNOTEC.SDK.Host;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Virtual.Pool
{
    public partial class Extension : CPLLCSDKExtension
    {
        /// <summary>
        /// Assigned in the constructor only after LinkValues has run, so it is still null during
        /// LinkValues and its UpdateHeaters call; code reached from there uses controller?. for
        /// that reason.
        /// </summary>
        private CPLLCSDKDevicePool controller;
        /// <summary>
        /// The base class's Device cast to its concrete type; every value lookup in this class
        /// walks its Capabilities.poolController tree.
        /// </summary>
        private SOLNOTECPoolControllerDevice device;

        #region constructor

        /// <summary>
        /// Order matters here: the device must be cast before LinkValues walks it, and the
        /// controller gets its callbacks, is registered with addDevice and is configured before
        /// Link runs. Any exception is passed to onException rather than thrown, so a failed
        /// construction can leave later fields unassigned.
        /// </summary>
        public Extension(DriverControllerCreationArgs args, DriverImplementationResources resources)
            : base(args, resources, CreateDevice(), CreateSettings(), aa.ii(97656750))
        {
            try
            {
                onConsole?.Invoke(string.Format(aa.ii(97656760), aa.ii(97656750), isTesting));
                device = (SOLNOTECPoolControllerDevice)Device;
                // Hooks setters and seeds heater status before the controller exists, so the
                // controller?.update() at the end of UpdateHeaters does nothing on this call.
                LinkValues();
                controller = new CPLLCSDKDevicePool(this, device);
                controller.onConsole = toConsole;
                controller.onException = onException;
                addDevice(controller);
                ConfigureExtension();
                // Linking comes last, once the controller has its callbacks, registration and
                // configuration in place.
                controller.Link();
            }
            catch (Exception e)
            {
                onException(aa.ii(97656804), e);
            }
        }

        #endregion

        #region Dispose

        /// <summary>
        /// The controller is released before the base; controller?. covers a constructor that
        /// failed before the controller was assigned.
        /// </summary>
        public override void Dispose()
        {
            onConsole?.Invoke(aa.ii(97656826));
            controller?.Dispose();
            base.Dispose();
        }

        #endregion

        #region definition

        /// <summary>
        /// Marks the device as an extension with no actions, events, enable/disable, saved state or
        /// polling prompt; the license key uses the same aa.ii argument as the device ID in
        /// CreateDevice.
        /// </summary>
        private static CPLLCSDKDeviceSettings CreateSettings()
        {
            return new CPLLCSDKDeviceSettings
            {
                isExtension = true,
                licenseKey = aa.ii(97656796),
                licenseBundle = aa.ii(97745392),
                isDevice = true,
                hasActions = false,
                hasEvents = false,
                hasEnableDisable = false,
                useSaveState = false,
                promptPolling = false
            };
        }

        /// <summary>
        /// Starting state: the Pool entry gets a heater (target 82, actual 78, range 60 to 104) and
        /// a filter pump. The Spa entry gets a heater (target 100, actual 98, range 80 to 104) and
        /// a switch typed OtherPump. The controller level gets lights, a Relay switch and an
        /// air-temperature part reading 75.
        /// </summary>
        private static SOLNOTECPoolControllerDevice CreateDevice()
        {
            SOLNOTECPoolControllerDevice result = new SOLNOTECPoolControllerDevice
            {
                ID = aa.ii(97656796),
                Name = aa.ii(97654816),
                Manufacturer = aa.ii(97654845),
                Model = aa.ii(97654803),
                URL = aa.ii(97654881),
                isAvailable = true
            };
            SOLNOTECPoolController poolController = result.Capabilities.poolController;
            poolController.isPoolController = true;
            poolController.pools.Add(CreatePool(aa.ii(97654867), aa.ii(97673894), SOLNOTECPoolType.Pool, new SOLNOTECBaseDevice[]
            {
                CreateHeater(aa.ii(97654948), aa.ii(97654964), 82, 78, 60, 104),
                CreateFilterPump(aa.ii(97654918), aa.ii(97654928))
            }));
            poolController.pools.Add(CreatePool(aa.ii(97655017), aa.ii(97655027), SOLNOTECPoolType.Spa, new SOLNOTECBaseDevice[]
            {
                CreateHeater(aa.ii(97654981), aa.ii(97654986), 100, 98, 80, 104),
                CreateSwitch(aa.ii(97655077), aa.ii(97655082), SOLNOTECPoolPartPartType.OtherPump)
            }));
            poolController.parts.Add(CreateLights(aa.ii(97655099), aa.ii(97655055)));
            poolController.parts.Add(CreateSwitch(aa.ii(97655070), aa.ii(97655150), SOLNOTECPoolPartPartType.Relay));
            poolController.parts.Add(CreateAirTemperature(aa.ii(97655166), aa.ii(97655104), 75));
            return result;
        }

        /// <summary>
        /// Each pool reuses the controller's manufacturer and model values and is enabled without
        /// sections. ToList copies the array into a new list, so the caller's array is not shared
        /// with the capability.
        /// </summary>
        private static SOLNOTECPoolDevice CreatePool(string id, string name, SOLNOTECPoolType poolType, SOLNOTECBaseDevice[] parts)
        {
            SOLNOTECPoolDevice pool = new SOLNOTECPoolDevice
            {
                ID = id,
                Name = name,
                Manufacturer = aa.ii(97654845),
                Model = aa.ii(97654803),
                isAvailable = true
            };
            SOLNOTECPool capability = pool.Capabilities.pool;
            capability.type = poolType;
            capability.isEnabled = true;
            capability.hasSections = false;
            capability.parts = parts.ToList();
            return pool;
        }

        /// <summary>
        /// Shared base for every part builder: only identity, availability and part type are set
        /// here, and callers add their values afterwards.
        /// </summary>
        private static SOLNOTECPoolPartDevice CreatePart(string id, string name, SOLNOTECPoolPartPartType partType)
        {
            return new SOLNOTECPoolPartDevice
            {
                ID = id,
                Name = name,
                Manufacturer = aa.ii(97654845),
                Model = aa.ii(97654803),
                isAvailable = true,
                Capabilities = { poolPart = { type = partType } }
            };
        }

        /// <summary>
        /// Adds four values under fixed keys: on/off, a setpoint limited to min..max in steps of 1,
        /// the actual reading, and a status text. The actual and status values pass the setpoint
        /// key as their fourth argument. Status starts with the same text UpdateHeaters picks for
        /// the not-heating case. UpdateHeaters finds these values by the same keys, so changing a
        /// key here makes it skip the heater.
        /// </summary>
        private static SOLNOTECPoolPartDevice CreateHeater(string id, string name, double target, double actual, double min, double max)
        {
            SOLNOTECPoolPartDevice heater = CreatePart(id, name, SOLNOTECPoolPartPartType.Heater);
            SOLNOTECPoolPart part = heater.Capabilities.poolPart;
            part.addValue(aa.ii(97744282), SOLNOTECPoolValueKind.OnOff, SOLNOTECPoolPartRenderHint.OnOff, null, true);
            SOLNOTECPoolPartValue setpoint = part.addValue(aa.ii(97674163), SOLNOTECPoolValueKind.Number, SOLNOTECPoolPartRenderHint.SetpointTarget, null, true);
            setpoint.number = target;
            setpoint.units = aa.ii(97738696);
            setpoint.range = new SOLNOTECRange { min = min, max = max, step = 1 };
            SOLNOTECPoolPartValue current = part.addValue(aa.ii(97673850), SOLNOTECPoolValueKind.Number, SOLNOTECPoolPartRenderHint.SetpointActual, aa.ii(97674163), false);
            current.number = actual;
            current.units = aa.ii(97738696);
            part.addValue(aa.ii(97674112), SOLNOTECPoolValueKind.Text, SOLNOTECPoolPartRenderHint.Status, aa.ii(97674163), false).text = aa.ii(97728302);
            return heater;
        }

        /// <summary>
        /// Speed starts at 60 within 20 to 100 in steps of 5, giving the settings 20, 25, ... 100.
        /// </summary>
        private static SOLNOTECPoolPartDevice CreateFilterPump(string id, string name)
        {
            SOLNOTECPoolPartDevice pump = CreatePart(id, name, SOLNOTECPoolPartPartType.FilterPump);
            SOLNOTECPoolPart part = pump.Capabilities.poolPart;
            part.addValue(aa.ii(97744282), SOLNOTECPoolValueKind.OnOff, SOLNOTECPoolPartRenderHint.OnOff, null, true);
            SOLNOTECPoolPartValue speed = part.addValue(aa.ii(97729991), SOLNOTECPoolValueKind.Number, SOLNOTECPoolPartRenderHint.Slider, null, true);
            speed.number = 60;
            speed.units = aa.ii(97773010);
            speed.range = new SOLNOTECRange { min = 20, max = 100, step = 5 };
            return pump;
        }

        private static SOLNOTECPoolPartDevice CreateSwitch(string id, string name, SOLNOTECPoolPartPartType partType)
        {
            SOLNOTECPoolPartDevice device = CreatePart(id, name, partType);
            device.Capabilities.poolPart.addValue(aa.ii(97744282), SOLNOTECPoolValueKind.OnOff, SOLNOTECPoolPartRenderHint.OnOff, null, true);
            return device;
        }

        /// <summary>
        /// The show value is a Text value with a Slider hint over five named options, and it starts
        /// on the first option.
        /// </summary>
        private static SOLNOTECPoolPartDevice CreateLights(string id, string name)
        {
            SOLNOTECPoolPartDevice lights = CreatePart(id, name, SOLNOTECPoolPartPartType.PoolLights);
            SOLNOTECPoolPart part = lights.Capabilities.poolPart;
            part.addValue(aa.ii(97744282), SOLNOTECPoolValueKind.OnOff, SOLNOTECPoolPartRenderHint.OnOff, null, true);
            SOLNOTECPoolPartValue show = part.addValue(aa.ii(97767364), SOLNOTECPoolValueKind.Text, SOLNOTECPoolPartRenderHint.Slider, null, true);
            show.available = new List<string>
            {
                aa.ii(97655134),
                aa.ii(97655202),
                aa.ii(97655223),
                aa.ii(97655227),
                aa.ii(97655181)
            };
            show.text = aa.ii(97655134);
            return lights;
        }

        /// <summary>
        /// Holds one numeric reading with the Status hint; it is added with false as the final
        /// argument, like the heater's actual and status values.
        /// </summary>
        private static SOLNOTECPoolPartDevice CreateAirTemperature(string id, string name, double temperature)
        {
            SOLNOTECPoolPartDevice sensor = CreatePart(id, name, SOLNOTECPoolPartPartType.AirTemperature);
            SOLNOTECPoolPartValue current = sensor.Capabilities.poolPart.addValue(aa.ii(97673850), SOLNOTECPoolValueKind.Number, SOLNOTECPoolPartRenderHint.Status, null, false);
            current.number = temperature;
            current.units = aa.ii(97738696);
            return sensor;
        }

        #endregion

        #region values

        /// <summary>
        /// Yields controller-level parts first, then the parts inside each pool in list order. The
        /// LINQ query is deferred, so each call re-reads the current lists.
        /// </summary>
        private IEnumerable<SOLNOTECPoolPart> AllParts()
        {
            SOLNOTECPoolController poolController = device.Capabilities.poolController;
            return poolController.parts
                .Concat(poolController.pools.SelectMany(PoolPartDevices))
                .Select(ToPoolPart);
        }

        /// <summary>
        /// Each value accepted by IsSettable gets three callbacks that forward on/off, number and
        /// text writes to the matching SetValue overload for that value. The foreach variable is
        /// fresh on each iteration, so each lambda captures its own partValue.
        /// </summary>
        private void LinkValues()
        {
            onConsole?.Invoke(aa.ii(97655185));
            foreach (SOLNOTECPoolPartValue partValue in AllParts().SelectMany(PartValues).Where(IsSettable))
            {
                partValue.onSetOn = on => SetValue(partValue, on);
                partValue.onSetNumber = number => SetValue(partValue, number);
                partValue.onSetText = text => SetValue(partValue, text);
            }
            // Ends by deriving the initial heater status from the starting values.
            UpdateHeaters();
        }

        /// <summary>
        /// For each heater, the heating text is chosen when it is on and the current reading is
        /// below the setpoint, and the other text otherwise. Example: pool heater on, current 78,
        /// setpoint 82 gives the heating text; at 82, or when switched off, it falls back. A heater
        /// missing any of the four keyed values is left unchanged.
        /// </summary>
        private void UpdateHeaters()
        {
            onConsole?.Invoke(aa.ii(97655284));
            foreach (SOLNOTECPoolPart part in AllParts().Where(IsHeater))
            {
                SOLNOTECPoolPartValue on = part.value(aa.ii(97744282));
                SOLNOTECPoolPartValue setpoint = part.value(aa.ii(97674163));
                SOLNOTECPoolPartValue current = part.value(aa.ii(97673850));
                SOLNOTECPoolPartValue status = part.value(aa.ii(97674112));
                if (on != null && setpoint != null && current != null && status != null)
                    status.text = on.isOn && current.number < setpoint.number ? aa.ii(97674213) : aa.ii(97728302);
            }
            // Null while the constructor's LinkValues runs, so only later calls publish the
            // recomputed statuses.
            controller?.update();
        }

        #endregion

        #region license

        /// <summary>
        /// Availability follows the license state; the controller is then told and refreshed so the
        /// change is published.
        /// </summary>
        public override void licenseStateChanged(bool state)
        {
            onConsole?.Invoke(string.Format(aa.ii(97655252), aa.ii(97656750), state));
            device.isAvailable = state;
            controller.licenseStateChanged(state);
            controller.update();
        }

        #endregion

        #region configuration

        /// <summary>
        /// The begin, standard prompts and end calls run in this sequence; endExtension registers
        /// ApplyConfigurationItems as the handler for applied configuration steps.
        /// </summary>
        private void ConfigureExtension()
        {
            onConsole?.Invoke(aa.ii(97655350));
            beginExtension(true, true);
            standardPromptsExtension();
            endExtension(ApplyConfigurationItems);
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            try
            {
                onConsole?.Invoke(string.Format(aa.ii(97655324), aa.ii(97656750), action, stepId));
                // This one step ID returns null at once, skipping base processing and
                // handleApplyConfigurationItemsReturn.
                if (stepId == aa.ii(97730917))
                    return null;
                base.ApplyConfigurationItems(action, stepId, values);
                // Publishing and onEnd happen only when eDict holds no entries after the base has
                // applied the values. Exceptions are logged, and the result then still comes from
                // handleApplyConfigurationItemsReturn.
                if (eDict.Count == 0)
                {
                    controller.update();
                    onEnd();
                    onConsole?.Invoke(aa.ii(97655362));
                }
            }
            catch (Exception e)
            {
                onException(aa.ii(97655475), e);
            }
            return handleApplyConfigurationItemsReturn();
        }

        #endregion

        #region onUpdate

        /// <summary>
        /// A host update request just refreshes the controller from the current device tree.
        /// </summary>
        public override void onUpdate()
        {
            onConsole?.Invoke(aa.ii(97655525));
            controller.update();
        }

        #endregion
    }
}
