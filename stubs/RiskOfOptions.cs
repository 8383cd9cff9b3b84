// Stand-in for the RiskOfOptions library: keeps each mod's description, icon and options, and builds
// plain controls (no rendering) that show, grey and take input as the in-game options menu does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using RiskOfOptions.Components.Options;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using UnityEngine;

namespace RiskOfOptions
{
    public static class ModSettingsManager
    {
        public sealed class ModPage
        {
            public string name, description;
            public Sprite icon;
            public readonly List<BaseOption> options = new List<BaseOption>();
        }

        /// <summary>Keyed by the mod's GUID.</summary>
        public static Dictionary<string, ModPage> Pages { get; } = new Dictionary<string, ModPage>();

        static ModPage Page(string modGuid, string modName)
        {
            if (!Pages.TryGetValue(modGuid, out var page)) Pages[modGuid] = page = new ModPage();
            page.name = modName;
            return page;
        }

        public static void SetModDescription(string description, string modGuid, string modName) => Page(modGuid, modName).description = description;
        public static void SetModIcon(Sprite iconSprite, string modGuid, string modName) => Page(modGuid, modName).icon = iconSprite;
        public static void AddOption(BaseOption option, string modGuid, string modName) => Page(modGuid, modName).options.Add(option);

        /// <summary>For hosts and tests: opens the mod's page, building every option's control in the order added.</summary>
        public static List<ModSetting> OpenMenu(string modGuid) =>
            Pages[modGuid].options.Select(option => option.CreateOptionGameObject(null, null).GetComponent<ModSetting>()).ToList();
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public class BaseOptionConfig
    {
        public delegate bool IsDisabledDelegate();
        public string category;
        public IsDisabledDelegate checkIfDisabled;
    }

    public class CheckBoxConfig : BaseOptionConfig { }

    public class StepSliderConfig : BaseOptionConfig
    {
        public float min, max = 100f, increment = 1f;
        public string FormatString = "{0}";
        public bool remapManualInputToStep;
    }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        public abstract GameObject CreateOptionGameObject(GameObject prefab, Transform parent);
    }

    public class CheckBoxOption : BaseOption
    {
        readonly ConfigEntry<bool> entry;
        readonly CheckBoxConfig config;
        public CheckBoxOption(ConfigEntry<bool> configEntry, CheckBoxConfig config) { entry = configEntry; this.config = config; }

        public override GameObject CreateOptionGameObject(GameObject prefab, Transform parent)
        {
            // The prefab and parent arguments are ignored in this stub, which makes a bare
            // GameObject. RiskOfOptions instantiates the control from the prefab under the given
            // parent.
            var control = new GameObject(entry.Definition.Key);
            control.AddComponent<ModSettingsBool>().Bind(entry, config);
            return control;
        }
    }

    public class StepSliderOption : BaseOption
    {
        readonly ConfigEntry<float> entry;
        readonly StepSliderConfig config;
        public StepSliderOption(ConfigEntry<float> configEntry, StepSliderConfig config) { entry = configEntry; this.config = config; }

        public override GameObject CreateOptionGameObject(GameObject prefab, Transform parent)
        {
            var control = new GameObject(entry.Definition.Key);
            control.AddComponent<ModSettingsStepSlider>().Bind(entry, config);
            return control;
        }
    }
}

namespace RiskOfOptions.Components.Options
{
    /// <summary>A control on the options page: what it shows, and whether it is greyed.</summary>
    public abstract class ModSetting : MonoBehaviour
    {
        BaseOptionConfig config;
        public string Category => config.category;
        public string Name { get; private set; }
        public string ShownValue { get; protected set; }
        public bool Greyed { get; private set; }

        protected void Bind(ConfigEntryBase entry, BaseOptionConfig optionConfig)
        {
            Name = entry.Definition.Key;
            config = optionConfig;
            CheckIfDisabled();
        }

        public void CheckIfDisabled() => Greyed = config.checkIfDisabled != null && config.checkIfDisabled();
    }

    public sealed class ModSettingsBool : ModSetting
    {
        ConfigEntry<bool> entry;

        internal void Bind(ConfigEntry<bool> configEntry, CheckBoxConfig config) { entry = configEntry; Bind(configEntry, (BaseOptionConfig)config); UpdateControls(); }
        void UpdateControls() => ShownValue = entry.Value ? "true" : "false";

        /// <summary>For hosts and tests: a click on the box. Refused while greyed.</summary>
        public bool Click()
        {
            if (Greyed) return false;
            entry.Value = !entry.Value;
            UpdateControls();
            return true;
        }
    }

    public sealed class ModSettingsStepSlider : ModSetting
    {
        ConfigEntry<float> entry;
        StepSliderConfig config;

        internal void Bind(ConfigEntry<float> configEntry, StepSliderConfig sliderConfig) { entry = configEntry; config = sliderConfig; Bind(configEntry, (BaseOptionConfig)sliderConfig); UpdateControls(); }
        void UpdateControls() => ShownValue = string.Format(CultureInfo.InvariantCulture, config.FormatString, entry.Value);

        /// <summary>For hosts and tests: a value typed into the box. Refused while greyed.</summary>
        public bool Enter(float value)
        {
            if (Greyed) return false;
            if (config.remapManualInputToStep)
                value = config.min + (float)Math.Round((value - config.min) / config.increment, MidpointRounding.AwayFromZero) * config.increment;
            entry.Value = Math.Max(config.min, Math.Min(config.max, value));
            UpdateControls();
            return true;
        }
    }
}
