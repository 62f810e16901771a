// Does Crestron Home's part and no more: creates the extension, lists its configuration, applies typed
// values, sends typed UI presses to its actions, and prints property changes and events as they happen.
//   config STEP ITEM=VALUE[;ITEM=VALUE...]   apply values to a configuration step
//   ACTION VALUE                              a UI press, e.g. "ce20 1234"
//   update                                    ask the extension for fresh state
//   quit                                      dispose and leave
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.Virtual.Pool;

Extension host = new Extension(new DriverControllerCreationArgs(), new DriverImplementationResources());
host.PropertyChangeTracker.PropertyChanged += (name, value) => Console.WriteLine("property " + name + " = " + value);
host.DefinitionChanged += () => Console.WriteLine("definition changed");
host.EventRaised += (name, text) => Console.WriteLine("event " + name + ": " + text);

foreach (ConfigurationStep step in host.ConfigurationController.Steps)
{
    Console.WriteLine("step " + step.Id + ": " + step.Title);
    foreach (ConfigurationItem item in step.Items)
        Console.WriteLine("  " + item.Id + " (" + item.Type + ") " + item.Label + " = " + item.Value);
}

Console.WriteLine("actions: " + string.Join(" ", host.Actions.Keys));
string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    string[] words = line.Trim().Split(' ', 2);
    string rest = words.Length > 1 ? words[1] : string.Empty;
    if (words[0] == "config")
    {
        string[] stepAndValues = rest.Split(' ', 2);
        Dictionary<string, DriverEntityValue?> values = new Dictionary<string, DriverEntityValue?>();
        foreach (string pair in (stepAndValues.Length > 1 ? stepAndValues[1] : string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries))
            values[pair.Split('=', 2)[0].Trim()] = pair.Contains('=') ? pair.Split('=', 2)[1] : string.Empty;
        ConfigurationItemErrors errors = host.ConfigurationController.ApplyConfigurationItems(
            DataDrivenConfigurationController.ApplyConfigurationAction.Apply, stepAndValues[0], values);
        foreach (KeyValuePair<string, string> error in errors ?? new ConfigurationItemErrors())
            Console.WriteLine("error " + error.Key + ": " + error.Value);
        Console.WriteLine(errors == null ? "applied" : "not applied");
    }
    else if (words[0] == "update")
        host.onUpdate();
    else if (host.Actions.TryGetValue(words[0], out Action<string> action))
        action(rest);
    else
        Console.WriteLine("no action " + words[0] + "; actions: " + string.Join(" ", host.Actions.Keys));
}

host.Dispose();
