// Stand-in for the host game's own classes: the game-mode configuration fields (Ravenfield.Configuration and
// Ravenfield.Mutator.Configuration) that a game mode lists in its GameModeConfiguration.

namespace Ravenfield.Configuration
{
    public abstract class SortableConfigurationField
    {
        public string id;
        public string displayName;
        public int orderPriority;

        public abstract GameModeConfigurationField.FieldType GetFieldType();
    }

    // A field with no value of its own: the mode's section headers.
    public class GameModeConfigurationField : SortableConfigurationField
    {
        public enum FieldType { ButtonSection = 0, Integer = 1, Float = 2, String = 3, Bool = 4, Range = 5, Dropdown = 6 }

        public FieldType type = FieldType.ButtonSection;

        public override FieldType GetFieldType() => type;
    }
}

namespace Ravenfield.Mutator.Configuration
{
    using Ravenfield.Configuration;

    public abstract class ConfigurationFieldGeneric<T> : SortableConfigurationField
    {
        public T value;
    }

    public class IntegerConfigurationField : ConfigurationFieldGeneric<int>
    {
        public override GameModeConfigurationField.FieldType GetFieldType() => GameModeConfigurationField.FieldType.Integer;
    }

    public class FloatConfigurationField : ConfigurationFieldGeneric<float>
    {
        public override GameModeConfigurationField.FieldType GetFieldType() => GameModeConfigurationField.FieldType.Float;
    }

    public class StringConfigurationField : ConfigurationFieldGeneric<string>
    {
        public override GameModeConfigurationField.FieldType GetFieldType() => GameModeConfigurationField.FieldType.String;
    }

    public class BoolConfigurationField : ConfigurationFieldGeneric<bool>
    {
        public override GameModeConfigurationField.FieldType GetFieldType() => GameModeConfigurationField.FieldType.Bool;
    }

    public class RangeConfigurationField : ConfigurationFieldGeneric<RangeConfigurationField.FieldData>
    {
        public class FieldData
        {
            public float min;
            public float max;
            public float value;
            public bool wholeNumbers;
        }

        public override GameModeConfigurationField.FieldType GetFieldType() => GameModeConfigurationField.FieldType.Range;
    }

    public class DropdownConfigurationField : ConfigurationFieldGeneric<DropdownConfigurationField.FieldData>
    {
        public class FieldData
        {
            public int index;
            public string[] labels;
        }

        public override GameModeConfigurationField.FieldType GetFieldType() => GameModeConfigurationField.FieldType.Dropdown;
    }
}
