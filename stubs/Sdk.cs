// Stands in for the Crestron driver SDK, which no registry serves: the entry point, resources,
// configuration and controller through which a host loads a driver and drives it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Logging;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace Crestron.DeviceDrivers.SDK
{
    // Set by the host for each driver that it loads.
    public class DriverControllerCreationArgs
    {
        public string DriverId { get; set; }
        public string DriverDataDirectoryPath { get; set; }
    }

    public abstract class DriverAssemblyEntryPoint
    {
        public abstract DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args);
    }

    // The driver's JSON resource and its loggers.
    public class DriverImplementationResources
    {
        // Reads the configuration items, an id and a type each, from the JSON resource of driverType's assembly.
        public static DriverImplementationResources FromCreationArgs(DriverControllerCreationArgs args, Type driverType)
        {
            var assembly = driverType.Assembly;
            string name = assembly.GetManifestResourceNames().First(n => n.EndsWith(".json", StringComparison.Ordinal));
            using (var json = JsonDocument.Parse(assembly.GetManifestResourceStream(name)))
            {
                return new DriverImplementationResources
                {
                    ConfigurationItemTypes = json.RootElement.GetProperty("configurationItems").EnumerateArray().ToDictionary(
                        item => item.GetProperty("id").GetString(),
                        item => Enum.Parse<DriverEntityValueType>(item.GetProperty("type").GetString(), ignoreCase: true)),
                    Logger = new Logger(args.DriverId),
                    InitLogger = new Logger(args.DriverId + " init"),
                };
            }
        }

        public IReadOnlyDictionary<string, DriverEntityValueType> ConfigurationItemTypes { get; private set; }
        public Logger Logger { get; private set; }
        public Logger InitLogger { get; private set; }
    }

    // Item id -> error message.
    public class ConfigurationItemErrors : Dictionary<string, string> { }

    public class DataDrivenConfigurationControllerArgs
    {
        public static DataDrivenConfigurationControllerArgs FromResources(DriverControllerCreationArgs args,
            DriverImplementationResources resources, string rootEntityId) =>
            new DataDrivenConfigurationControllerArgs { ItemTypes = resources.ConfigurationItemTypes };

        public IReadOnlyDictionary<string, DriverEntityValueType> ItemTypes { get; private set; }
    }

    public abstract class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction { ApplyConfiguration }

        protected DataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args)
        {
            ItemTypes = args.ItemTypes;
        }

        public IReadOnlyDictionary<string, DriverEntityValueType> ItemTypes { get; }

        // Applies one batch of item values.
        public abstract ConfigurationItemErrors ApplyConfiguration(IDictionary<string, DriverEntityValue?> values);
    }

    public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        private readonly Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> _apply;

        public DelegateDataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args,
            Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> applyConfigurationItemValuesFunc)
            : base(args)
        {
            _apply = applyConfigurationItemValuesFunc;
        }

        public override ConfigurationItemErrors ApplyConfiguration(IDictionary<string, DriverEntityValue?> values) =>
            _apply(ApplyConfigurationAction.ApplyConfiguration, null, values);
    }

    public class ConfigurableDriverEntity
    {
        public ConfigurableDriverEntity(string controllerId, ReflectedAttributeDriverEntity entity,
                                        DataDrivenConfigurationController configurationController)
        {
            Entity = entity;
            ConfigurationController = configurationController;
        }

        public ReflectedAttributeDriverEntity Entity { get; }
        public DataDrivenConfigurationController ConfigurationController { get; }
    }

    // What the host calls on a loaded driver.
    public abstract class DriverController : IDisposable
    {
        public abstract IReadOnlyDictionary<string, DriverEntityValueType> ConfigurationItemTypes { get; }
        public abstract ConfigurationItemErrors ApplyConfiguration(IDictionary<string, DriverEntityValue?> values);
        // Runs a command of the root entity; an unknown id gives an error result.
        public abstract DriverEntityCommandResult ExecuteCommand(string commandId, IDictionary<string, DriverEntityValue> args);
        // Null where the root entity has no such property.
        public abstract DriverEntityValue? GetPropertyValue(string propertyId);
        public abstract IEnumerable<string> UiPropertyIds { get; }
        // The events and commands that Programs lists: id -> friendly name.
        public abstract IEnumerable<KeyValuePair<string, string>> ProgrammableEvents { get; }
        public abstract IEnumerable<KeyValuePair<string, string>> ProgrammableCommands { get; }
        public abstract event Action<string, DriverEntityValue> PropertyChanged;
        // An event's id and friendly name.
        public abstract event Action<string, string> EventRaised;
        public abstract event Action DefinitionChanged;
        // Removes the driver.
        public abstract void Dispose();
    }

    // A controller whose calls go to one configurable root entity.
    public class DispatchingDeviceController : DriverController
    {
        private readonly ReflectedAttributeDriverEntity _entity;
        private readonly DataDrivenConfigurationController _configuration;

        public DispatchingDeviceController(ConfigurableDriverEntity configurableEntity, DriverControllerCreationArgs args)
        {
            _entity = configurableEntity.Entity;
            _configuration = configurableEntity.ConfigurationController;
        }

        public override IReadOnlyDictionary<string, DriverEntityValueType> ConfigurationItemTypes => _configuration.ItemTypes;

        public override ConfigurationItemErrors ApplyConfiguration(IDictionary<string, DriverEntityValue?> values) =>
            _configuration.ApplyConfiguration(values);

        public override DriverEntityCommandResult ExecuteCommand(string commandId, IDictionary<string, DriverEntityValue> args)
        {
            var command = _entity.GetCommand(commandId);
            if (command == null) return new DriverEntityCommandResult(true, "unknown command '" + commandId + "'");
            DriverEntityCommandResult result = null;
            command(args, commandResult => result = commandResult);
            return result;
        }

        public override DriverEntityValue? GetPropertyValue(string propertyId) => _entity.ReadProperty(propertyId);

        public override IEnumerable<string> UiPropertyIds =>
            _entity.Properties.Where(property => property.Value.Instance.Metadata.ExtensionUiProperty).Select(property => property.Key);

        public override IEnumerable<KeyValuePair<string, string>> ProgrammableEvents =>
            _entity.Events.Where(entityEvent => entityEvent.Value.Metadata.VisualizerVisible)
                   .Select(entityEvent => KeyValuePair.Create(entityEvent.Key, entityEvent.Value.Definition.FriendlyName.Text));

        public override IEnumerable<KeyValuePair<string, string>> ProgrammableCommands =>
            _entity.Commands.Where(command => command.Value.Instance.Metadata?.VisualizerVisible == true)
                   .Select(command => KeyValuePair.Create(command.Key, command.Value.Instance.Definition.FriendlyName.Text));

        public override event Action<string, DriverEntityValue> PropertyChanged
        {
            add => _entity.PropertyChanged += value;
            remove => _entity.PropertyChanged -= value;
        }

        public override event Action<string, string> EventRaised
        {
            add => _entity.EventRaised += value;
            remove => _entity.EventRaised -= value;
        }

        public override event Action DefinitionChanged
        {
            add => _entity.DefinitionChanged += value;
            remove => _entity.DefinitionChanged -= value;
        }

        public override void Dispose() => _entity.Dispose();
    }
}
