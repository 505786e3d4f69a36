// Stands in for the entity part of the Crestron driver SDK, which no registry serves: a driver
// entity with its properties, commands and events, and the instances that the driver adds to it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Logging;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    // Runs an entity command with its arguments; the result goes to the callback.
    public delegate void EntityCommandRunner(IDictionary<string, DriverEntityValue> args, Action<DriverEntityCommandResult> resultCallback);

    // An entity whose [EntityProperty] properties and [EntityCommand] methods are found by reflection.
    // Each member is kept with the owner that it is read or run on.
    public abstract class ReflectedAttributeDriverEntity : IDisposable
    {
        internal readonly Dictionary<string, (object Owner, DriverEntityPropertyInstance Instance)> Properties =
            new Dictionary<string, (object, DriverEntityPropertyInstance)>();
        internal readonly Dictionary<string, (object Owner, DriverEntityCommandInstance Instance)> Commands =
            new Dictionary<string, (object, DriverEntityCommandInstance)>();
        internal readonly Dictionary<string, ManuallyRaisedEventInstance> Events = new Dictionary<string, ManuallyRaisedEventInstance>();

        protected ReflectedAttributeDriverEntity(string id)
        {
            ControllerId = id;
            PropertyChangeTracker = new PropertyChangeTracker((propertyId, value) => PropertyChanged?.Invoke(propertyId, value));
            foreach (var property in GetType().GetProperties())
            {
                var attribute = property.GetCustomAttribute<EntityPropertyAttribute>();
                var metadata = property.GetCustomAttribute<EntityPropertyMetadataAttribute>();
                if (attribute != null)
                    AddProperty(this, attribute.Id, new ReflectedPropertyInstance(property, metadata != null && metadata.ExtensionUiProperty));
            }
            foreach (var method in GetType().GetMethods())
            {
                var attribute = method.GetCustomAttribute<EntityCommandAttribute>();
                if (attribute == null) continue;
                AddCommand(this, attribute.Id, new DelegateCommandInstance(attribute.Id, null, null,
                    (commandId, instance, args, typeLookup, resultCallback) =>
                    {
                        method.Invoke(instance, null);
                        resultCallback(new DriverEntityCommandResult(false, null));
                    }, new string[0]));
            }
        }

        public string ControllerId { get; }

        public PropertyChangeTracker PropertyChangeTracker { get; }

        public event Action<string, DriverEntityValue> PropertyChanged;
        public event Action<string, string> EventRaised;
        public event Action DefinitionChanged;

        // A duplicate id throws, as in the runtime.
        protected void AddProperty(object owner, string id, DriverEntityPropertyInstance property) => Properties.Add(id, (owner, property));
        protected void AddCommand(object owner, string id, DriverEntityCommandInstance command) => Commands.Add(id, (owner, command));
        protected void AddEvent(object owner, string id, ManuallyRaisedEventInstance entityEvent) => Events.Add(id, entityEvent);
        protected void RemoveCommand(string id) => Commands.Remove(id);
        protected void RemoveEvent(string id) => Events.Remove(id);

        // The command with that id, or null.
        public EntityCommandRunner GetCommand(string id)
        {
            if (!Commands.TryGetValue(id, out var command)) return null;
            return (args, resultCallback) => command.Instance.Execute(id, command.Owner, args, resultCallback);
        }

        internal DriverEntityValue? ReadProperty(string id) =>
            Properties.TryGetValue(id, out var property) ? property.Instance.GetValue(property.Owner, null) : null;

        protected void NotifyPropertyChanged(string id, DriverEntityValue value) => PropertyChangeTracker.Notify(id, value);

        // Tells the host of a registered event, by its id and friendly name; an unknown id throws.
        protected void RaiseEntityEvent(DriverEntityEvent entityEvent) =>
            EventRaised?.Invoke(entityEvent.Id, Events[entityEvent.Id].Definition.FriendlyName.Text);

        protected void RaiseDefinitionChangedEvent() => DefinitionChanged?.Invoke();

        public virtual void Dispose() { }

        private sealed class ReflectedPropertyInstance : DriverEntityPropertyInstance
        {
            private readonly PropertyInfo _property;

            public ReflectedPropertyInstance(PropertyInfo property, bool extensionUiProperty)
                : base(new DriverEntityPropertyDefinition(new DriverEntityTypeDefinition(DriverEntityValueType.String)),
                       new DriverEntityPropertyMetadata(extensionUiProperty))
            {
                _property = property;
            }

            public override DriverEntityValue? GetValue(object instance, object typeLookup) =>
                new DriverEntityValue((string)_property.GetValue(instance));
        }
    }

    // Batches nest: the changes of the outermost batch are published once, when it ends, the last
    // value per id. Outside a batch a change is published at once.
    public class PropertyChangeTracker
    {
        private readonly object _lock = new object();
        private readonly Action<string, DriverEntityValue> _publish;
        private readonly OrderedDictionary<string, DriverEntityValue> _pending = new OrderedDictionary<string, DriverEntityValue>();
        private int _depth;

        internal PropertyChangeTracker(Action<string, DriverEntityValue> publish)
        {
            _publish = publish;
        }

        public IDisposable StartBatchedUpdate()
        {
            lock (_lock) _depth++;
            return new Batch(this);
        }

        internal void Notify(string id, DriverEntityValue value)
        {
            lock (_lock)
            {
                if (_depth > 0) { _pending[id] = value; return; }
            }
            _publish(id, value);
        }

        private void EndBatch()
        {
            List<KeyValuePair<string, DriverEntityValue>> changes;
            lock (_lock)
            {
                if (--_depth > 0) return;
                changes = _pending.ToList();
                _pending.Clear();
            }
            foreach (var change in changes) _publish(change.Key, change.Value);
        }

        private sealed class Batch : IDisposable
        {
            private readonly PropertyChangeTracker _tracker;
            public Batch(PropertyChangeTracker tracker) { _tracker = tracker; }
            public void Dispose() => _tracker.EndBatch();
        }
    }

    public abstract class DriverEntityPropertyInstance
    {
        protected DriverEntityPropertyInstance(DriverEntityPropertyDefinition definition, DriverEntityPropertyMetadata metadata)
        {
            Definition = definition;
            Metadata = metadata;
        }

        public DriverEntityPropertyDefinition Definition { get; }
        public DriverEntityPropertyMetadata Metadata { get; }

        public abstract DriverEntityValue? GetValue(object instance, object typeLookup);
    }

    public class CachedPropertyInstance : DriverEntityPropertyInstance
    {
        public CachedPropertyInstance(DriverEntityPropertyDefinition definition, DriverEntityPropertyMetadata metadata)
            : base(definition, metadata) { }

        public DriverEntityValue? Value { get; set; }

        public override DriverEntityValue? GetValue(object instance, object typeLookup) => Value;
    }

    // The tile's UI definition, UiDefinition.xml in the driver's data folder.
    public class UiDefinitionProperty : DriverEntityPropertyInstance
    {
        private readonly string _xml;

        private UiDefinitionProperty(string xml)
            : base(new DriverEntityPropertyDefinition(new DriverEntityTypeDefinition(DriverEntityValueType.String)),
                   new DriverEntityPropertyMetadata(false))
        {
            _xml = xml;
        }

        // Null where the folder holds no UiDefinition.xml.
        public static UiDefinitionProperty LoadFromDirectoryIfExists(string directory, Logger logger)
        {
            string path = directory == null ? null : Path.Combine(directory, "UiDefinition.xml");
            if (path == null || !File.Exists(path)) return null;
            logger.Log("UI definition loaded from " + path);
            return new UiDefinitionProperty(File.ReadAllText(path));
        }

        public override DriverEntityValue? GetValue(object instance, object typeLookup) => new DriverEntityValue(_xml);
    }

    public abstract class DriverEntityCommandInstance
    {
        public DriverEntityCommandDefinition Definition { get; protected set; }
        public DriverEntityCommandMetadata Metadata { get; protected set; }

        public abstract void Execute(string commandId, object instance, IDictionary<string, DriverEntityValue> args,
                                     Action<DriverEntityCommandResult> resultCallback);
    }

    // A command that runs a delegate once its required parameters are given.
    public class DelegateCommandInstance : DriverEntityCommandInstance
    {
        public delegate void ExecuteMethod(string commandId, object instance, IDictionary<string, DriverEntityValue> args,
                                           object typeLookup, Action<DriverEntityCommandResult> resultCallback);

        private readonly ExecuteMethod _execute;
        private readonly string[] _requiredParameters;

        public DelegateCommandInstance(string id, DriverEntityCommandDefinition definition, DriverEntityCommandMetadata metadata,
                                       ExecuteMethod execute, string[] requiredParameters)
        {
            Definition = definition;
            Metadata = metadata;
            _execute = execute;
            _requiredParameters = requiredParameters;
        }

        public override void Execute(string commandId, object instance, IDictionary<string, DriverEntityValue> args,
                                     Action<DriverEntityCommandResult> resultCallback)
        {
            string missing = _requiredParameters.FirstOrDefault(name => args == null || !args.ContainsKey(name));
            if (missing != null)
                resultCallback(new DriverEntityCommandResult(true, "missing required parameter '" + missing + "'"));
            else
                _execute(commandId, instance, args, null, resultCallback);
        }
    }

    // Runs the entity command that an argument names; an unknown name gives an error result.
    public abstract class ExtensionCommandExecutor : DriverEntityCommandInstance
    {
        private readonly Func<string, EntityCommandRunner> _getCommand;
        private readonly Logger _logger;

        protected ExtensionCommandExecutor(Func<string, EntityCommandRunner> getCommand, Logger logger)
        {
            _getCommand = getCommand;
            _logger = logger;
        }

        protected void Run(IDictionary<string, DriverEntityValue> args, string nameArgument,
                           IDictionary<string, DriverEntityValue> commandArgs, Action<DriverEntityCommandResult> resultCallback)
        {
            string name = args != null && args.TryGetValue(nameArgument, out var value) ? value.GetValue<string>() : null;
            var command = name == null ? null : _getCommand(name);
            if (command != null)
            {
                command(commandArgs, resultCallback);
                return;
            }
            _logger.Log("unknown command '" + name + "'");
            resultCallback(new DriverEntityCommandResult(true, "unknown command '" + name + "'"));
        }
    }

    // extension:doCommand: its argument "command" names the command to run.
    public class ExtensionDoCommandExecutor : ExtensionCommandExecutor
    {
        public ExtensionDoCommandExecutor(Func<string, EntityCommandRunner> getCommand, Logger logger) : base(getCommand, logger) { }

        public override void Execute(string commandId, object instance, IDictionary<string, DriverEntityValue> args,
                                     Action<DriverEntityCommandResult> resultCallback) =>
            Run(args, "command", new Dictionary<string, DriverEntityValue>(), resultCallback);
    }

    // extension:setPropertyValue: runs the command named by "property" with the argument "value".
    public class ExtensionSetPropertyValueExecutor : ExtensionCommandExecutor
    {
        public ExtensionSetPropertyValueExecutor(Func<string, EntityCommandRunner> getCommand, Logger logger) : base(getCommand, logger) { }

        public override void Execute(string commandId, object instance, IDictionary<string, DriverEntityValue> args,
                                     Action<DriverEntityCommandResult> resultCallback) =>
            Run(args, "property", args.Where(arg => arg.Key == "value").ToDictionary(arg => arg.Key, arg => arg.Value), resultCallback);
    }

    public class ManuallyRaisedEventInstance
    {
        public ManuallyRaisedEventInstance(string id, DriverEntityEventDefinition definition, DriverEntityEventMetadata metadata)
        {
            Definition = definition;
            Metadata = metadata;
        }

        public DriverEntityEventDefinition Definition { get; }
        public DriverEntityEventMetadata Metadata { get; }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class EntityPropertyAttribute : Attribute
    {
        public string Id { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class EntityPropertyMetadataAttribute : Attribute
    {
        public bool ExtensionUiProperty { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class EntityCommandAttribute : Attribute
    {
        public string Id { get; set; }
    }
}
