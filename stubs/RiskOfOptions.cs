// Stand-in for RiskOfOptions (the game's options menu): the options the plugin adds, kept in a
// list the host reaches, with the menu's own way of setting a value and pressing a button.
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using UnityEngine;
using UnityEngine.Events;

namespace RiskOfOptions
{
    public static class ModSettingsManager
    {
        public static readonly List<BaseOption> Options = new List<BaseOption>();
        public static string Description { get; private set; }
        public static Sprite Icon { get; private set; }

        /// <summary>
        /// Only appends the option, while RiskOfOptions also ties it to the calling mod's GUID and
        /// name.
        /// </summary>
        public static void AddOption(BaseOption option) { Options.Add(option); }
        public static void SetModDescription(string description) { Description = description; }
        public static void SetModIcon(Sprite icon) { Icon = icon; }
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public class FloatFieldConfig
    {
        public float Min = float.MinValue;
        public float Max = float.MaxValue;
        public string FormatString = "{0}";
    }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        public string Category { get; protected set; }
        public string Name { get; protected set; }

        /// <summary>The player types or picks a value in the menu.</summary>
        public virtual void Set(string text) { }
    }

    public class ConfigOption : BaseOption
    {
        protected readonly ConfigEntryBase entry;

        protected ConfigOption(ConfigEntryBase entry)
        {
            this.entry = entry;
            Category = entry.Definition.Section;
            Name = entry.Definition.Key;
        }

        public override void Set(string text) { entry.SetSerializedValue(text); }
    }

    public class FloatFieldOption : ConfigOption
    {
        readonly FloatFieldConfig config;
        public FloatFieldOption(ConfigEntry<float> entry, FloatFieldConfig config) : base(entry) { this.config = config; }

        /// <summary>The field keeps the typed value within Min..Max.</summary>
        public override void Set(string text)
        {
            float v = float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            ((ConfigEntry<float>)entry).Value = Mathf.Clamp(v, config.Min, config.Max);
        }
    }

    public class CheckBoxOption : ConfigOption
    {
        public CheckBoxOption(ConfigEntry<bool> entry) : base(entry) { }
    }

    public class KeyBindOption : ConfigOption
    {
        public KeyBindOption(ConfigEntry<KeyboardShortcut> entry) : base(entry) { }
    }

    public class ColorOption : ConfigOption
    {
        public ColorOption(ConfigEntry<Color> entry) : base(entry) { }
    }

    public class GenericButtonOption : BaseOption
    {
        readonly UnityAction onPressed;

        /// <summary>
        /// description and buttonText are dropped here, while RiskOfOptions shows them in the menu.
        /// </summary>
        public GenericButtonOption(string name, string category, string description, string buttonText, UnityAction onButtonPressed)
        {
            Name = name;
            Category = category;
            onPressed = onButtonPressed;
        }

        public void Press() { onPressed(); }
    }
}
