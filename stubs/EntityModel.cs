// Stands in for the entity model of the Crestron driver SDK, which no registry serves: values,
// events, results, definitions and the logger, as the driver and its host use them.
using System;
using System.Collections.Generic;

namespace Crestron.DeviceDrivers.EntityModel
{
    public enum DriverEntityValueType { String, Bool }

    // A string or a bool.
    public readonly struct DriverEntityValue
    {
        private readonly object _value;

        public DriverEntityValue(string value) { _value = value; }
        public DriverEntityValue(bool value) { _value = value; }

        public T GetValue<T>() => (T)_value;

        public override string ToString() => _value is bool b ? (b ? "true" : "false") : (string)_value;
    }

    public class DriverEntityEvent
    {
        public DriverEntityEvent(string id) { Id = id; }
        public string Id { get; }
    }

    public class DriverEntityCommandResult
    {
        public DriverEntityCommandResult(bool isError, string message) { IsError = isError; Message = message; }
        public bool IsError { get; }
        public string Message { get; }
    }
}

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    public class DriverEntityLocalizedString
    {
        public DriverEntityLocalizedString(string text) { Text = text; }
        public string Text { get; }
    }

    public class DriverEntityTypeDefinition
    {
        public DriverEntityTypeDefinition(DriverEntityValueType valueType) { ValueType = valueType; }
        public DriverEntityValueType ValueType { get; }
    }

    public class DriverEntityPropertyDefinition
    {
        public DriverEntityPropertyDefinition(DriverEntityTypeDefinition type) { Type = type; }
        public DriverEntityTypeDefinition Type { get; }
    }

    public class DriverEntityPropertyMetadata
    {
        public DriverEntityPropertyMetadata(bool extensionUiProperty) { ExtensionUiProperty = extensionUiProperty; }
        public bool ExtensionUiProperty { get; }
    }

    public class DriverEntityParameterDefinition
    {
        public DriverEntityParameterDefinition(DriverEntityLocalizedString friendlyName, DriverEntityLocalizedString description,
            DriverEntityTypeDefinition type, object defaultValue, object minimum, object maximum, object allowedValues,
            bool isOptional, bool isEntityReference)
        {
            Type = type;
        }

        public DriverEntityTypeDefinition Type { get; }
    }

    public class DriverEntityEventDefinition
    {
        public DriverEntityEventDefinition(IDictionary<string, DriverEntityPropertyDefinition> parameters, DriverEntityLocalizedString friendlyName)
        {
            Parameters = parameters;
            FriendlyName = friendlyName;
        }

        public IDictionary<string, DriverEntityPropertyDefinition> Parameters { get; }
        public DriverEntityLocalizedString FriendlyName { get; }
    }

    public class DriverEntityCommandDefinition
    {
        public DriverEntityCommandDefinition(IDictionary<string, DriverEntityParameterDefinition> parameters,
            DriverEntityTypeDefinition resultType, DriverEntityLocalizedString description, DriverEntityLocalizedString friendlyName)
        {
            Parameters = parameters;
            FriendlyName = friendlyName;
        }

        public IDictionary<string, DriverEntityParameterDefinition> Parameters { get; }
        public DriverEntityLocalizedString FriendlyName { get; }
    }

    // Visible events and commands are the ones that the host lists in Programs.
    public class DriverEntityEventMetadata
    {
        public DriverEntityEventMetadata(bool visualizerVisible) { VisualizerVisible = visualizerVisible; }
        public bool VisualizerVisible { get; }
    }

    public class DriverEntityCommandMetadata
    {
        public DriverEntityCommandMetadata(bool visualizerVisible, bool isDeprecated) { VisualizerVisible = visualizerVisible; }
        public bool VisualizerVisible { get; }
    }
}

namespace Crestron.DeviceDrivers.EntityModel.Logging
{
    public class Logger
    {
        private readonly string _name;

        public Logger(string name) { _name = name; }

        public void Log(string message) => Console.Error.WriteLine("[" + _name + "] " + message);
    }
}
