/*
 * Models the firmware settings as one abstract base with per-kind subclasses. The base holds the
 * attributes every setting shares. Each subclass adds the fields for its own value and reports a
 * fixed Type, so callers can switch on Type instead of testing the runtime class. The enumeration
 * and ordered-list kinds have the same members and differ only in the Type they report.
 */
using System.Collections.Generic;

namespace com.hp.dfm.bioswmi.Models
{
    public enum BiosSettingType
    {
        Unknown,
        String,
        Enumeration,
        Password,
        List,
        Integer
    }

    public enum BiosSettingAccessModeType
    {
        ReadOnly,
        ReadWrite,
        WriteOnly
    }

    public enum BiosSettingVisibilityType
    {
        Visible,
        Hidden
    }

    /// <summary>
    /// One firmware setting as BiosConfiguration reads it; each kind reports its own Type.
    /// </summary>
    public abstract class BiosSetting
    {
        public string Name { get; set; }
        public bool Active { get; set; }
        public BiosSettingVisibilityType Visibility { get; set; }
        public uint Sequence { get; set; }
        public bool RequiresPhysicalPresence { get; set; }
        public string Category { get; set; }
        public BiosSettingAccessModeType Access { get; set; }
        /// <summary>
        /// Null when the setting has no bound. Being unsigned, neither bound can hold a negative
        /// number.
        /// </summary>
        public uint? Min { get; set; }
        public uint? Max { get; set; }
        public abstract BiosSettingType Type { get; }
    }

    public class BiosEnumerationSetting : BiosSetting
    {
        /// <summary>
        /// Get-only and created empty, so the list is never null and is filled with Add.
        /// </summary>
        public List<string> PossibleValues { get; } = new List<string>();
        public string CurrentValueFormatted { get; set; }
        public override BiosSettingType Type { get { return BiosSettingType.Enumeration; } }
    }

    public class BiosOrderedListSetting : BiosSetting
    {
        public List<string> PossibleValues { get; } = new List<string>();
        public string CurrentValueFormatted { get; set; }
        public override BiosSettingType Type { get { return BiosSettingType.List; } }
    }

    public class BiosStringSetting : BiosSetting
    {
        public string Value { get; set; }
        public override BiosSettingType Type { get { return BiosSettingType.String; } }
    }

    public class BiosNumericSetting : BiosSetting
    {
        /// <summary>
        /// Unsigned, so a numeric setting holds only values from 0 up to uint.MaxValue.
        /// </summary>
        public uint Value { get; set; }
        public override BiosSettingType Type { get { return BiosSettingType.Integer; } }
    }

    public class BiosPasswordSetting : BiosSetting
    {
        public List<string> Encodings { get; } = new List<string>();
        /// <summary>
        /// A password setting carries no value, only whether one is set and its accepted encodings.
        /// </summary>
        public bool IsSet { get; set; }
        public override BiosSettingType Type { get { return BiosSettingType.Password; } }
    }
}
