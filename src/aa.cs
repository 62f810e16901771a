/*
 * Maps integer ids to the strings used elsewhere: labels, identifiers, format patterns with
 * placeholders and log texts. The ids carry no meaning of their own; ii looks one up.
 */
using System.Collections.Generic;

// The product's strings by id.
internal static class aa
{
    /// <summary>
    /// Ids must be unique, or the initializer throws when the class is first used, which makes
    /// every lookup fail.
    /// </summary>
    private static readonly Dictionary<int, string> strings = new Dictionary<int, string>
    {
        {97744282, "value"}, {97673850, "temp"}, {97674163, "setTemp"}, {97674112, "status"},
        {97728302, "Idle"}, {97674213, "Heating"}, {97738696, "°F"}, {97773010, "%"},
        {97729991, "speed"}, {97767364, "show"}, {97655550, "{0} {1}"},
        {97656750, "SOLNOTEC Virtual Pool"}, {97656796, "SOLNOTEC.SDK.Virtual.Pool"},
        {97745392, "SOLNOTEC.SDK.Pool"}, {97654816, "Virtual Pool"}, {97654845, "SOLNOTEC"},
        {97654803, "Pool Simulator"}, {97654881, "http://localhost/pool"},
        {97654867, "pool"}, {97673894, "Pool"}, {97654948, "poolHeater"}, {97654964, "Pool Heater"},
        {97654918, "filterPump"}, {97654928, "Filter Pump"}, {97655017, "spa"}, {97655027, "Spa"},
        {97654981, "spaHeater"}, {97654986, "Spa Heater"}, {97655077, "spaJets"}, {97655082, "Spa Jets"},
        {97655099, "poolLights"}, {97655055, "Pool Lights"}, {97655134, "Party"}, {97655202, "Romance"},
        {97655223, "Caribbean"}, {97655227, "American"}, {97655181, "Sunset"},
        {97655070, "waterfall"}, {97655150, "Waterfall"}, {97655166, "airTemperature"}, {97655104, "Air Temperature"},
        {97656760, "{0} constructed (Testing {1})"}, {97655252, "{0} licenseStateChanged({1})"},
        {97655324, "{0} ApplyConfigurationItems({1}, {2})"}, {97656804, "Error constructing the extension: "},
        {97656826, "Dispose"}, {97655185, "LinkValues"}, {97655284, "UpdateHeaters"},
        {97655350, "ConfigureExtension"}, {97655362, "Configuration applied"},
        {97655475, "Error applying configuration: "}, {97655502, "Error in onAnalog: "}, {97655525, "onUpdate"},
        {97730917, "info"}
    };

    /// <summary>
    /// Throws KeyNotFoundException for an id not in the table; there is no fallback text.
    /// </summary>
    public static string ii(int id) => strings[id];
}
