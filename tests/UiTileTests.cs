/*
 * Tests the GenericUITileV2 driver through a Tile helper that creates controllers from the entry
 * point. The helper logs every property change, event and definition change into Reported, and
 * wraps configuration, commands and property reads. Each test configures the tile first and then
 * checks several things: the properties that configuration yields, that tile taps raise the event
 * opposite to the current state, and the commands from programs. Other tests cover state restored
 * across simulated restarts through the state file, programmables renamed on a title change, empty
 * values, a license key, and a data folder without a UI definition.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using GenericUITileV2;
using Xunit;

namespace GenericUITileV2.Tests
{
    // Loads the driver as the host does, under a driver id of its own, and removes it when disposed.
    sealed class Tile : IDisposable
    {
        /// <summary>
        /// A fresh id per Tile gives each test its own state file, because StateFile embeds the id.
        /// </summary>
        public readonly string Id = "test-" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// Entries read "id=value", "event id" or "definition changed"; tests clear the list after
        /// configuring so they only compare what follows.
        /// </summary>
        public readonly List<string> Reported = new List<string>();
        /// <summary>
        /// Start replaces this, so a handler a test attaches directly stays on the controller it
        /// was attached to.
        /// </summary>
        public DriverController Controller;

        public Tile(string dataDirectory = null)
        {
            Start(dataDirectory ?? AppContext.BaseDirectory);
        }

        /// <summary>
        /// Tests check this path with File.Exists to see whether state was written or removed.
        /// </summary>
        public string StateFile => "/nvram/GenericUITileV2_" + Id + "_State.txt";

        // A new controller for the same driver id, as after a restart of the processor.
        public void Start(string dataDirectory = null)
        {
            // Handlers are added after creation, so anything reported during construction is not
            // captured.
            Controller = new GenericUITileV2EntryPoint().CreateDriverControllerInstance(new DriverControllerCreationArgs
            {
                DriverId = Id,
                DriverDataDirectoryPath = dataDirectory ?? AppContext.BaseDirectory,
            });
            Controller.PropertyChanged += (id, value) => Reported.Add(id + "=" + value);
            Controller.EventRaised += (id, friendlyName) => Reported.Add("event " + id);
            Controller.DefinitionChanged += () => Reported.Add("definition changed");
        }

        /// <summary>
        /// A bool becomes a boolean entity value and anything else is cast to string, so any other
        /// value type throws InvalidCastException; a null result means no item had an error.
        /// </summary>
        public ConfigurationItemErrors Config(params (string Key, object Value)[] items) =>
            Controller.ApplyConfiguration(items.ToDictionary(item => item.Key, item => (DriverEntityValue?)(item.Value is bool b
                ? new DriverEntityValue(b) : new DriverEntityValue((string)item.Value))));

        /// <summary>
        /// Passing no state sends an empty parameter set, which lets a test check that
        /// setStateOnOff rejects it.
        /// </summary>
        public DriverEntityCommandResult Run(string command, bool? state = null) =>
            Controller.ExecuteCommand(command, state == null ? new Dictionary<string, DriverEntityValue>()
                : new Dictionary<string, DriverEntityValue> { ["state"] = new DriverEntityValue(state.Value) });

        public DriverEntityCommandResult Do(string name) =>
            Controller.ExecuteCommand("extension:doCommand", new Dictionary<string, DriverEntityValue> { ["command"] = new DriverEntityValue(name) });

        /// <summary>
        /// Null when the controller has no value for the property.
        /// </summary>
        public string Read(string property) => Controller.GetPropertyValue(property)?.ToString();

        public void Dispose() => Controller.Dispose();
    }

    public class UiTileTests
    {
        /// <summary>
        /// Status texts and icons differ between on and off, so every check can tell which state
        /// the tile shows.
        /// </summary>
        static readonly (string, object)[] Porch =
            { ("MainPageTitle", "Porch"), ("OnStatus", "Lit"), ("OffStatus", "Dark"), ("OnIcon", "icLightOn"), ("OffIcon", "icLightOff") };

        [Fact]
        public void LoadAndConfigureShowsTheTitleOffStatusAndVisibility()
        {
            using (var tile = new Tile())
            {
                // ShowInHome false shows up as showinhomepage "#false" while showinroompage stays
                // "#true".
                Assert.Null(tile.Config(Porch.Append(("ShowInHome", false)).ToArray()));
                Assert.Equal("Porch", tile.Read("mainPageTitle"));
                Assert.Equal("Dark", tile.Read("status"));
                Assert.Equal("icLightOff", tile.Read("icon"));
                string ui = tile.Read("extension:uiDefinition");
                Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>", ui);
                Assert.Contains("showinhomepage=\"#false\" showinroompage=\"#true\"", ui);
            }
        }

        [Fact]
        public void TileTapAndButtonRaiseTheOppositeEventWithoutChangingState()
        {
            using (var tile = new Tile())
            {
                tile.Config(Porch);
                tile.Reported.Clear();
                // The tile is off ("Dark"), so a tap raises deviceOn, the opposite event, and the
                // state stays off.
                Assert.False(tile.Do("toggleTile").IsError);
                Assert.Equal(new[] { "event deviceOn" }, tile.Reported);
                Assert.False(tile.Do("toggleButton").IsError);
                Assert.Equal(new[] { "event deviceOn", "event deviceOn" }, tile.Reported);
                Assert.Equal("Dark", tile.Read("status"));
                Assert.True(tile.Do("noSuchCommand").IsError);
            }
        }

        [Fact]
        public void SetStateFromProgramsChangesStatusAndIcon()
        {
            using (var tile = new Tile())
            {
                tile.Config(Porch);
                Assert.False(tile.Run("setStateOnOff", true).IsError);
                Assert.Equal(("Lit", "icLightOn"), (tile.Read("status"), tile.Read("icon")));
                Assert.Contains("status=Lit", tile.Reported);
                // Without a state, toggling flips Lit back to Dark and the icon follows.
                tile.Run("setStateToggle");
                Assert.Equal(("Dark", "icLightOff"), (tile.Read("status"), tile.Read("icon")));
                // A missing state parameter is an error and leaves the status as it was.
                Assert.True(tile.Run("setStateOnOff").IsError);
                Assert.Equal("Dark", tile.Read("status"));
            }
        }

        [Fact]
        public void TriggerFromProgramsRaisesEventsOnly()
        {
            using (var tile = new Tile())
            {
                tile.Config(Porch);
                tile.Reported.Clear();
                // Off, a toggle raises deviceOn; later, with the state on, it raises deviceOff;
                // the explicit false raises deviceOff both times, and none of this changes the
                // status.
                tile.Run("triggerDeviceToggle");
                tile.Run("triggerDeviceOnOff", false);
                Assert.Equal(new[] { "event deviceOn", "event deviceOff" }, tile.Reported);
                tile.Run("setStateOnOff", true);
                tile.Reported.Clear();
                tile.Run("triggerDeviceOnOff", false);
                tile.Run("triggerDeviceToggle");
                Assert.Equal(new[] { "event deviceOff", "event deviceOff" }, tile.Reported);
                Assert.Equal("Lit", tile.Read("status"));
            }
        }

        [Fact]
        public void StateIsKeptAcrossRestartsUntilPersistenceIsOffOrTheDriverIsRemoved()
        {
            using (var tile = new Tile())
            {
                tile.Config(Porch);
                tile.Run("setStateOnOff", true);
                // A restart needs Config again before the restored status can be read.
                tile.Start();
                tile.Config(Porch);
                Assert.Equal("Lit", tile.Read("status"));

                // A set from another thread while the first set's change is pushed is the last one,
                // and the one restored.
                tile.Controller.PropertyChanged += (id, value) =>
                {
                    if (id != "status" || value.ToString() != "Dark") return;
                    var other = new Thread(() => tile.Run("setStateOnOff", true));
                    other.Start();
                    other.Join();
                };
                tile.Run("setStateOnOff", false);
                tile.Start();
                tile.Config(Porch);
                Assert.Equal("Lit", tile.Read("status"));

                // Turning persistence off deletes the file, so after the next restart the status
                // comes back as Dark.
                tile.Config(("PersistState", false));
                Assert.False(File.Exists(tile.StateFile));
                tile.Start();
                tile.Config(Porch);
                Assert.Equal("Dark", tile.Read("status"));

                // The new controller was configured without PersistState, and this set writes the
                // file again.
                tile.Run("setStateOnOff", true);
                Assert.True(File.Exists(tile.StateFile));
                // Disposing removes the file; the using block then calls Dispose on the same
                // controller a second time.
                tile.Dispose();
                Assert.False(File.Exists(tile.StateFile));
            }
        }

        [Fact]
        public void TitleChangeRenamesTheProgrammables()
        {
            using (var tile = new Tile())
            {
                tile.Config(Porch);
                tile.Reported.Clear();
                // Only the title changes, yet the programmable definitions are rebuilt and
                // "definition changed" is reported.
                tile.Config(("MainPageTitle", "Garage"));
                Assert.Contains("definition changed", tile.Reported);
                Assert.Equal(new[] { "Garage On", "Garage Off" }, tile.Controller.ProgrammableEvents.Select(e => e.Value));
                Assert.Equal(new[] { "Garage Set State", "Garage Set State Toggle", "Garage Trigger", "Garage Trigger Toggle" },
                             tile.Controller.ProgrammableCommands.Select(c => c.Value));
                // Command ids stay the same after the rename, so commands from programs still
                // work.
                Assert.False(tile.Run("setStateOnOff", true).IsError);
            }
        }

        [Fact]
        public void EmptyConfigurationValues()
        {
            using (var tile = new Tile())
            {
                tile.Config(Porch);
                tile.Config(("OnIcon", ""), ("OnStatus", ""), ("MainPageTitle", ""));
                tile.Run("setStateOnOff", true);
                // The empty OnStatus is shown as an empty status, but the empty OnIcon leaves the
                // earlier icon in use.
                Assert.Equal(("", "icLightOn"), (tile.Read("status"), tile.Read("icon")));
                // An empty title makes the programmable names fall back to "Device".
                Assert.Equal("Device On", tile.Controller.ProgrammableEvents.First().Value);
            }
        }

        [Fact]
        public void WrongLicenseKeyLeavesTheTileOnItsTrial()
        {
            using (var tile = new Tile())
            {
                tile.Config(Porch.Append(("LicenseKey", "ABCD-EFGH")).ToArray());
                // Neither key is accepted, and the tile keeps reading and setting state.
                tile.Config(("LicenseKey", "ABCD-EFGH-IJKL"));
                Assert.Equal("Dark", tile.Read("status"));
                tile.Run("setStateOnOff", true);
                Assert.Equal("Lit", tile.Read("status"));
            }
        }

        [Fact]
        public void DataFolderWithoutUiDefinitionStillWorks()
        {
            // This temporary folder holds no UI definition, so the uiDefinition property reads
            // null.
            string folder = Directory.CreateTempSubdirectory().FullName;
            using (var tile = new Tile(folder))
            {
                tile.Config(Porch);
                tile.Run("setStateOnOff", true);
                Assert.Equal("Lit", tile.Read("status"));
                Assert.Null(tile.Controller.GetPropertyValue("extension:uiDefinition"));
            }
            // Directory.Delete without the recursive flag throws if the folder is not empty, so
            // the test also fails if the driver wrote files here.
            Directory.Delete(folder);
        }
    }
}
