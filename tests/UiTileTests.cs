using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using GenericUITileV2;
using Xunit;

namespace GenericUITileV2.Tests
{
    // Loads the driver as the host does, under a driver id of its own, and removes it when disposed.
    sealed class Tile : IDisposable
    {
        public readonly string Id = "test-" + Guid.NewGuid().ToString("N");
        public readonly List<string> Reported = new List<string>();
        public DriverController Controller;

        public Tile(string dataDirectory = null)
        {
            Start(dataDirectory ?? AppContext.BaseDirectory);
        }

        public string StateFile => "/nvram/GenericUITileV2_" + Id + "_State.txt";

        // A new controller for the same driver id, as after a restart of the processor.
        public void Start(string dataDirectory = null)
        {
            Controller = new GenericUITileV2EntryPoint().CreateDriverControllerInstance(new DriverControllerCreationArgs
            {
                DriverId = Id,
                DriverDataDirectoryPath = dataDirectory ?? AppContext.BaseDirectory,
            });
            Controller.PropertyChanged += (id, value) => Reported.Add(id + "=" + value);
            Controller.EventRaised += (id, friendlyName) => Reported.Add("event " + id);
            Controller.DefinitionChanged += () => Reported.Add("definition changed");
        }

        public ConfigurationItemErrors Config(params (string Key, object Value)[] items) =>
            Controller.ApplyConfiguration(items.ToDictionary(item => item.Key, item => (DriverEntityValue?)(item.Value is bool b
                ? new DriverEntityValue(b) : new DriverEntityValue((string)item.Value))));

        public DriverEntityCommandResult Run(string command, bool? state = null) =>
            Controller.ExecuteCommand(command, state == null ? new Dictionary<string, DriverEntityValue>()
                : new Dictionary<string, DriverEntityValue> { ["state"] = new DriverEntityValue(state.Value) });

        public DriverEntityCommandResult Do(string name) =>
            Controller.ExecuteCommand("extension:doCommand", new Dictionary<string, DriverEntityValue> { ["command"] = new DriverEntityValue(name) });

        public string Read(string property) => Controller.GetPropertyValue(property)?.ToString();

        public void Dispose() => Controller.Dispose();
    }

    public class UiTileTests
    {
        static readonly (string, object)[] Porch =
            { ("MainPageTitle", "Porch"), ("OnStatus", "Lit"), ("OffStatus", "Dark"), ("OnIcon", "icLightOn"), ("OffIcon", "icLightOff") };

        [Fact]
        public void LoadAndConfigureShowsTheTitleOffStatusAndVisibility()
        {
            using (var tile = new Tile())
            {
                Assert.Null(tile.Config(Porch.Append(("ShowInHome", false)).ToArray()));
                Assert.Equal("Porch", tile.Read("mainPageTitle"));
                Assert.Equal("Dark", tile.Read("status"));
                Assert.Equal("icLightOff", tile.Read("icon"));
                string ui = tile.Read("extension:uiDefinition");
                Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>", ui);
                Assert.Contains("showinhomepage=\"#false\" showinroompage=\"#true\"", ui);
            }
        }
    }
}
