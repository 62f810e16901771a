/*
 * Drives Extension the way the host does. Values are applied to the pool configuration step, and
 * the extension is licensed by setting isLicensed through reflection and then calling
 * licenseStateChanged(true). Helpers read property values by casting Properties entries to
 * SOLNOTECProperty<T>, find pool parts by name, and collect the status lines that are in use. The
 * tests cover configuration errors, the offline tile, discovered and republished controls, slider
 * clamping, the light show, restart from a saved layout, PIN lock timing and disposal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Host;
using SOLNOTEC.SDK.Virtual.Pool;
using Xunit;

public class ExtensionTests
{
    /// <summary>
    /// Id of the step that holds uiTitle, pinCode, poolLayout and the other pool items checked
    /// below; Apply sends every value to it.
    /// </summary>
    private const string PoolStep = "3";

    private static Extension Start() => new Extension(new DriverControllerCreationArgs(), new DriverImplementationResources());

    /// <summary>
    /// Each string becomes a DriverEntityValue through the implicit conversion. A null result means
    /// the values were accepted; otherwise the result lists the rejected item ids with their
    /// messages.
    /// </summary>
    private static ConfigurationItemErrors Apply(Extension pool, params (string item, string value)[] values) =>
        pool.ConfigurationController.ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction.Apply, PoolStep,
            values.ToDictionary(x => x.item, x => (DriverEntityValue?)x.value));

    // as a test may: past the refusing licence server by reflection, then the extension's own licenseStateChanged(true)
    private static void License(Extension pool)
    {
        typeof(CPLLCSDKExtension).GetProperty("isLicensed").SetValue(pool, true);
        pool.licenseStateChanged(true);
    }

    /// <summary>
    /// With no values given, it applies uiTitle=Backyard, asserts that the values were accepted,
    /// and then licenses the extension.
    /// </summary>
    private static Extension Licensed(params (string item, string value)[] values)
    {
        Extension pool = Start();
        Assert.Null(Apply(pool, values.Length > 0 ? values : new[] { ("uiTitle", "Backyard") }));
        License(pool);
        return pool;
    }

    /// <summary>
    /// Reads the extension's non-public controller field. Tests cast it to ICPLLCDeviceExtension or
    /// read its pinCodeUI field.
    /// </summary>
    private static object Controller(Extension pool) =>
        typeof(Extension).GetField("controller", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(pool);

    private static T Get<T>(Extension pool, string name) => ((SOLNOTECProperty<T>)pool.Properties[name]).Value;

    /// <summary>
    /// Searches the parts of every pool and then the controller's own parts. First throws when no
    /// name matches, which fails the test.
    /// </summary>
    private static SOLNOTECPoolPart Part(Extension pool, string name)
    {
        SOLNOTECPoolController controller = pool.Device.Capabilities.poolController;
        return controller.pools.SelectMany(x => x.parts).Concat(controller.parts).First(x => x.Name == name).Capabilities.poolPart;
    }

    /// <summary>
    /// Status lines sit in 30 properties, ceError01 to ceError30, numbered with two digits by "00".
    /// Empty ones are dropped, so index 0 is the first line in use.
    /// </summary>
    private static List<string> Lines(Extension pool) =>
        Enumerable.Range(1, 30).Select(i => Get<string>(pool, "ceError" + i.ToString("00"))).Where(x => x.Length > 0).ToList();

    [Fact]
    public void StartsInTheHostWithItsPropertiesAndConfiguration()
    {
        Extension pool = Start();
        foreach (string name in new[] { "ceUICrosspoint", "ceUITitle", "ceUISubtitle", "ceLicensed", "ceErrorMsg" })
            Assert.True(pool.Properties.ContainsKey(name), name);
        Assert.Equal(new[] { "uiTitle", "hasHome", "hasRoom", "hasTileOnly", "pinCode", "poolLayout", "nativePools" },
            pool.ConfigurationController.Steps.Single(x => x.Id == PoolStep).Items.Select(x => x.Id));
        // Still initializing, since no configuration values have been applied yet.
        Assert.True(pool.initializing);
    }

    [Fact]
    public void WrongValuesComeBackAsErrorsAndGoodOnesEndInitialisation()
    {
        Extension pool = Start();
        // Four bad values (a blank title, a PIN with a letter, hasHome that is not a boolean, and
        // an unknown id) each come back under their own key, and initialisation does not end.
        var errors = Apply(pool, ("uiTitle", " "), ("pinCode", "12a"), ("hasHome", "maybe"), ("unknown", "1"));
        Assert.Equal(new[] { "hasHome", "pinCode", "uiTitle", "unknown" }, errors.Keys.OrderBy(x => x));
        Assert.True(pool.initializing);

        // The text True is accepted for hasHome and appears in the UI crosspoint as home="True".
        Assert.Null(Apply(pool, ("uiTitle", "Backyard"), ("hasHome", "True")));
        Assert.False(pool.initializing);
        Assert.Equal("Backyard", Get<string>(pool, "ceUITitle"));
        Assert.Contains("home=\"True\"", Get<string>(pool, "ceUICrosspoint"));
    }

    [Fact]
    public void InformationStepHasNothingToApply()
    {
        Extension pool = Start();
        // The info step returns null even for an unknown item and leaves the extension
        // initializing.
        Assert.Null(pool.ConfigurationController.ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction.Apply,
            "info", new Dictionary<string, DriverEntityValue?> { ["unknown"] = "1" }));
        Assert.True(pool.initializing);
    }

    [Fact]
    public void LicenceServerRefusesAndTheTileReadsOffline()
    {
        Extension pool = Start();
        Assert.Null(Apply(pool, ("uiTitle", "Backyard")));
        // Configuration is accepted, yet isLicensed stays false, so ceLicensed is false, the
        // subtitle reads Offline and no ce200 control is published.
        Assert.False(pool.isLicensed);
        Assert.False(Get<bool>(pool, "ceLicensed"));
        Assert.Equal("Offline", Get<string>(pool, "ceUISubtitle"));
        Assert.DoesNotContain("ce200", pool.Actions.Keys);
    }

    [Fact]
    public void LicensedControllerDiscoversStoresAndRepublishesItsControls()
    {
        Extension pool = Start();
        Assert.Null(Apply(pool, ("uiTitle", "Backyard")));
        int published = 0;
        // Counted with Interlocked because the second publication is awaited from another thread
        // at the end.
        pool.DefinitionChanged += () => Interlocked.Increment(ref published);
        License(pool);

        // Licensing publishes the definition once straight away; a second publication follows
        // within the 8 seconds allowed below.
        Assert.Equal(1, published);
        // ce20 is filtered out so that only the discovered pool controls are compared: ce200 to
        // ce205 as toggles, ce300 as the show, and ce400 to ce402 as sliders.
        Assert.Equal(new[] { "ce200", "ce201", "ce202", "ce203", "ce204", "ce205", "ce300", "ce400", "ce401", "ce402" },
            pool.Actions.Keys.Where(x => x != "ce20").OrderBy(x => x));
        // The layout is saved as newline-separated records whose fields are joined by |, starting
        // with the pool heater's state and its set temperature.
        string layout = pool.ConfigurationController.SavedValues["poolLayout"].ToString();
        Assert.StartsWith("S|poolHeater|value|Pool Heater\nN|poolHeater|setTemp|Pool Heater Set Temp °F\n", layout);
        string ui = Get<string>(pool, "ceUICrosspoint");
        foreach (string label in new[] { "Pool Heater", "Filter Pump", "Spa Heater", "Spa Jets", "Pool Lights", "Waterfall", "Pool Lights Show", "Filter Pump Speed %" })
            Assert.Contains("label=\"" + label + "\"", ui);
        // The heater slider's range text. Its 104 is the ceiling that
        // SlidersChangeTheValueWithinItsRange clamps to.
        Assert.Equal("60,104,1", Get<string>(pool, "ce400Range"));
        Assert.Empty(pool.Events); // hasEvents stays false, so do the change events
        Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref published) == 2, 8000));
    }

    [Fact]
    public void ToggleTurnsTheHeaterOnAndTheStatusFollowsTheSetpoint()
    {
        Extension pool = Licensed();
        SOLNOTECPoolPart heater = Part(pool, "Pool Heater");
        // Actions take text, and "true" turns the heater on. The status line puts two spaces
        // before the 82°F setpoint.
        pool.Actions["ce200"]("true");
        Assert.True(heater.value("value").isOn);
        Assert.Equal("Heating", heater.value("status").text);
        Assert.True(Get<bool>(pool, "ce200"));
        Assert.Equal("Pool Heater: On  82°F", Lines(pool)[0]);

        // With the water at the 78°F the subtitle shows, a setpoint of 78 gives Idle and 80 gives
        // Heating, as does turning the heater back on.
        pool.Actions["ce400"]("78");
        Assert.Equal("Idle", heater.value("status").text);
        pool.Actions["ce400"]("80");
        Assert.Equal("Heating", heater.value("status").text);
        pool.Actions["ce200"]("false");
        Assert.Equal("Idle", heater.value("status").text);
        // The spa heater was never turned on, so it stays Idle.
        Assert.Equal("Idle", Part(pool, "Spa Heater").value("status").text);
    }

    [Fact]
    public void SlidersChangeTheValueWithinItsRange()
    {
        Extension pool = Licensed();
        pool.Actions["ce400"]("90");
        Assert.Equal(90, Part(pool, "Pool Heater").value("setTemp").number);
        Assert.Equal("78°F of 90°F", Get<string>(pool, "ceUISubtitle"));
        // Input of 500 is clamped to 104, the top of the range, rather than being rejected.
        pool.Actions["ce400"]("500");
        Assert.Equal(104, Part(pool, "Pool Heater").value("setTemp").number);
        pool.Actions["ce401"]("85");
        Assert.Equal(85, Part(pool, "Filter Pump").value("speed").number);
        // The slider's property holds a double even though the action takes text.
        Assert.Equal(85.0, Get<double>(pool, "ce401"));
    }

    [Fact]
    public void LightShowDropDownSetsTheShow()
    {
        Extension pool = Licensed();
        // All the show choices are held in one property, separated by newlines.
        Assert.Equal("Party\nRomance\nCaribbean\nAmerican\nSunset", Get<string>(pool, "ce300Choices"));
        pool.Actions["ce300"]("Caribbean");
        Assert.Equal("Caribbean", Part(pool, "Pool Lights").value("show").text);
        Assert.Equal("Caribbean", Get<string>(pool, "ce300"));
    }

    [Fact]
    public void TileAndStatusLinesShowThePool()
    {
        Extension pool = Start();
        // hasEvents is set before establishEvents is called on the controller, so the online and
        // offline events exist before licensing.
        pool.Settings.hasEvents = true; // the product leaves events off; its online/offline events are written for it
        ((ICPLLCDeviceExtension)Controller(pool)).establishEvents();
        Assert.Null(Apply(pool, ("uiTitle", "Backyard")));
        License(pool);
        var raised = new List<string>();
        // Subscribed after licensing, so only events raised by the later licence loss are
        // collected.
        pool.EventRaised += (name, text) => raised.Add(text);
        Assert.Equal("78°F of 82°F", Get<string>(pool, "ceUISubtitle"));
        Assert.Equal(new[] { "Pool Heater: Off  82°F", "Filter Pump: Off  60%", "Spa Heater: Off  100°F", "Spa Jets: Off",
            "Pool Lights: Off  Party", "Waterfall: Off", "SOLNOTEC Pool Simulator" }, Lines(pool));
        // Losing the licence raises exactly one event, the offline text, and turns both the first
        // status line and the subtitle to Offline.
        pool.licenseStateChanged(false);
        Assert.False(Get<bool>(pool, "ceLicensed"));
        Assert.Equal("Offline", Lines(pool)[0]);
        Assert.Equal("Offline", Get<string>(pool, "ceUISubtitle"));
        Assert.Equal(new[] { "Controller is now Offline" }, raised);
    }

    [Fact]
    public void RestartRestoresTheSavedLayoutWithoutStoringItAgain()
    {
        Extension first = Licensed();
        DriverEntityValue? layout = first.ConfigurationController.SavedValues["poolLayout"];
        string ui = Get<string>(first, "ceUICrosspoint");

        Extension second = Start();
        // The first run's layout, applied as a configuration value, publishes ce400 even before
        // licensing.
        Assert.Null(Apply(second, ("uiTitle", "Backyard"), ("poolLayout", layout.ToString())));
        Assert.Contains("ce400", second.Actions.Keys);
        License(second);
        Assert.Equal(ui, Get<string>(second, "ceUICrosspoint"));
        // The layout is restored but not saved again, so SavedValues stays empty.
        Assert.Empty(second.ConfigurationController.SavedValues);
    }

    [Fact]
    public void PinLocksUntilTheRightPinAndRelocksAfterItsTimeout()
    {
        Extension pool = Licensed(("uiTitle", "Backyard"), ("pinCode", "1234"));
        var pool1 = Controller(pool);
        // pinCodeUI is read by reflection, and its lockSeconds is cut to 2 so that the relock
        // happens within the test.
        var pin = (CPLLCSDKExtensionUIPinCode)pool1.GetType().GetField("pinCodeUI", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(pool1);
        pin.lockSeconds = 2;
        Assert.True(Get<bool>(pool, "ce20"));
        Assert.Contains("pin=\"True\"", Get<string>(pool, "ceUICrosspoint"));
        Assert.Contains("<PinCode", Get<string>(pool, "ceUICrosspoint"));

        // A wrong PIN leaves ce20 true (locked); the right PIN clears it.
        pool.Actions["ce20"]("0000");
        Assert.True(Get<bool>(pool, "ce20"));
        pool.Actions["ce20"]("1234");
        Assert.False(Get<bool>(pool, "ce20"));
        // The press at 1.2 s restarts the 2 s timeout, so at 2.4 s, past the first deadline, the
        // lock is still open; it relocks within the next 5 s.
        Thread.Sleep(1200);
        pool.Actions["ce202"]("true"); // a press pushes the relock back
        Thread.Sleep(1200);
        Assert.False(Get<bool>(pool, "ce20"));
        Assert.True(SpinWait.SpinUntil(() => Get<bool>(pool, "ce20"), 5000));
    }

    [Fact]
    public void WithoutPinNothingIsLocked()
    {
        Extension pool = Licensed();
        Assert.False(Get<bool>(pool, "ce20"));
        Assert.DoesNotContain("<PinCode", Get<string>(pool, "ceUICrosspoint"));
    }

    [Fact]
    public void DisposeReleasesTheUIParts()
    {
        Extension pool = Licensed();
        // Dispose empties Actions and removes both the control properties and the status-line
        // properties.
        pool.Dispose();
        Assert.Empty(pool.Actions);
        Assert.DoesNotContain("ce200", pool.Properties.Keys);
        Assert.DoesNotContain("ceError01", pool.Properties.Keys);
    }
}
