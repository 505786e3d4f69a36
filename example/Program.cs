// Stands in for the Crestron Home host, which no registry serves: loads the driver through
// GenericUITileV2EntryPoint, prints what the driver reports and drives it from typed commands.
using System;
using System.Collections.Generic;
using System.IO;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using GenericUITileV2;

// Creates the driver controller through its entry point, with the first command-line argument or
// "tile1" as id and the assembly's folder as data folder, and prints each property change, event
// and definition change it reports. It then runs one typed command per line until end of input,
// "exit" or "remove", each mapped onto one controller call or listing.
var creationArgs = new DriverControllerCreationArgs
{
    DriverId = args.Length > 0 ? args[0] : "tile1",
    DriverDataDirectoryPath = Path.GetDirectoryName(typeof(GenericUITileV2EntryPoint).Assembly.Location),
};
var controller = new GenericUITileV2EntryPoint().CreateDriverControllerInstance(creationArgs);
// Handlers are attached before the first line is read, so changes caused by any typed command are
// printed.
controller.PropertyChanged += (id, value) => Console.WriteLine("property " + id + " = " + value);
controller.EventRaised += (id, friendlyName) => Console.WriteLine("event " + id + " \"" + friendlyName + "\"");
controller.DefinitionChanged += () => Console.WriteLine("definition changed");

string line;
while ((line = Console.ReadLine()) != null)
{
    // Only the first space splits, so "do power on" gives "do" and "power on"; an empty line falls
    // to the unknown-command case.
    string[] words = line.Trim().Split(' ', 2);
    string rest = words.Length > 1 ? words[1].Trim() : "";
    switch (words[0])
    {
        case "config":
            Configure(rest);
            break;
        case "do":
            Print(controller.ExecuteCommand("extension:doCommand",
                new Dictionary<string, DriverEntityValue> { ["command"] = new DriverEntityValue(rest) }));
            break;
        case "run":
            Run(rest.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            break;
        case "show":
            foreach (string id in controller.UiPropertyIds) Console.WriteLine(id + " = " + controller.GetPropertyValue(id));
            foreach (var programmable in controller.ProgrammableEvents)
                Console.WriteLine("programs event " + programmable.Key + " \"" + programmable.Value + "\"");
            foreach (var programmable in controller.ProgrammableCommands)
                Console.WriteLine("programs command " + programmable.Key + " \"" + programmable.Value + "\"");
            break;
        case "ui":
            Console.WriteLine(controller.GetPropertyValue("extension:uiDefinition")?.ToString() ?? "error: no UI definition");
            break;
        case "remove":
            // Only "remove" disposes the controller; "exit" and end of input leave it undisposed.
            controller.Dispose();
            return;
        case "exit":
            return;
        default:
            Console.WriteLine("error: unknown command");
            break;
    }
}

// One configuration apply, each item typed by the driver's JSON; nothing is applied when an item is wrong.
void Configure(string items)
{
    // Values are collected first and applied in one call, so an early return on a bad item leaves
    // the configuration untouched. A repeated key keeps its last value. If a is a known item,
    // "a=x; b" stops at "b" with expected Key=Value.
    var values = new Dictionary<string, DriverEntityValue?>();
    foreach (string item in items.Split(';', StringSplitOptions.RemoveEmptyEntries))
    {
        string[] pair = item.Split('=', 2);
        string key = pair[0].Trim(), value = pair.Length > 1 ? pair[1].Trim() : null;
        if (!controller.ConfigurationItemTypes.TryGetValue(key, out var type) || value == null)
        {
            Console.WriteLine(value == null ? "error: expected Key=Value, not '" + item.Trim() + "'" : "error: unknown configuration item '" + key + "'");
            return;
        }
        // Non-string items accept only the exact words true and false, so "True" or "1" is
        // refused.
        if (type == DriverEntityValueType.String) values[key] = new DriverEntityValue(value);
        else if (value == "true" || value == "false") values[key] = new DriverEntityValue(value == "true");
        else
        {
            Console.WriteLine("error: " + key + " takes true or false");
            return;
        }
    }
    var errors = controller.ApplyConfiguration(values);
    // A null result is taken as no errors; otherwise each entry is an item id with its message.
    if (errors != null)
        foreach (var error in errors) Console.WriteLine("error: " + error.Key + ": " + error.Value);
}

// A Programs command, with its optional bool as the "state" argument.
void Run(string[] words)
{
    // words[0] is the command id and words[1] the optional state; further words are ignored, and
    // an empty line sends an empty id.
    var commandArgs = new Dictionary<string, DriverEntityValue>();
    if (words.Length > 1 && words[1] != "true" && words[1] != "false")
    {
        Console.WriteLine("error: the state is true or false");
        return;
    }
    if (words.Length > 1) commandArgs["state"] = new DriverEntityValue(words[1] == "true");
    Print(controller.ExecuteCommand(words.Length > 0 ? words[0] : "", commandArgs));
}

void Print(DriverEntityCommandResult result) => Console.WriteLine(result.IsError ? "error: " + result.Message : "ok");
