/*
 * Registers the settings as checkbox and slider options in the RiskOfOptions menu, greying out
 * dependent options while their enabling checkbox is off. The wrapped option types attach a
 * LinkedControlRefresh component to each created control. That component polls the entry every
 * frame, so a value changed outside the menu, such as by LinkedPercentage, is redrawn in the open
 * menu.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.Components.Options;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using UnityEngine;

namespace WinnowingTrialPrep
{
    internal static class OptionsUi
    {
        public static void Register(Settings settings)
        {
            AddCheck(settings.FullHealth);
            AddCheck(settings.Seeker);
            AddCheck(settings.FaradayEnabled);
            AddCheck(settings.FaradayExcludeAbyss, () => !settings.FaradayEnabled.Value);
            AddCheck(settings.Faraday.Maximum, () => !settings.FaradayEnabled.Value);
            AddSlider(settings.Faraday.Percent, () => !settings.FaradayEnabled.Value);
            AddCheck(settings.HelmetEnabled);
            AddCheck(settings.HelmetExcludeAbyss, () => !settings.HelmetEnabled.Value);
            AddCheck(settings.Helmet.Maximum, () => !settings.HelmetEnabled.Value);
            AddSlider(settings.Helmet.Percent, () => !settings.HelmetEnabled.Value);
        }

        static void AddCheck(ConfigEntry<bool> entry, Func<bool> disabled = null)
        {
            // Substring(3) drops the two-digit prefix and its space, so a section of "03 Faraday
            // Spur" becomes the menu category "Faraday Spur".
            ModSettingsManager.AddOption(new LiveCheckBox(entry, new CheckBoxConfig
            {
                category = entry.Definition.Section.Substring(3),
                checkIfDisabled = disabled == null ? null : () => disabled()
            }), Plugin.Guid, Plugin.MenuName);
        }

        /// <summary>
        /// The slider runs from 0 to 100 in steps of 1 and shows no decimals;
        /// remapManualInputToStep snaps typed values to that step.
        /// </summary>
        static void AddSlider(ConfigEntry<float> entry, Func<bool> disabled)
        {
            ModSettingsManager.AddOption(new LiveSlider(entry, new StepSliderConfig
            {
                category = entry.Definition.Section.Substring(3),
                min = 0f, max = 100f, increment = 1f, FormatString = "{0:0}",
                remapManualInputToStep = true, checkIfDisabled = () => disabled()
            }), Plugin.Guid, Plugin.MenuName);
        }

        sealed class LiveCheckBox : CheckBoxOption
        {
            readonly ConfigEntry<bool> entry;
            public LiveCheckBox(ConfigEntry<bool> entry, CheckBoxConfig config) : base(entry, config) { this.entry = entry; }
            /// <summary>
            /// After the base class builds the control, a refresh component is added that reads the
            /// config entry directly. This lets the checkbox follow changes made outside the menu.
            /// </summary>
            public override GameObject CreateOptionGameObject(GameObject prefab, Transform parent)
            {
                var result = base.CreateOptionGameObject(prefab, parent);
                result.AddComponent<LinkedControlRefresh>().Initialize(
                    result.GetComponentInChildren<ModSettingsBool>(), () => entry.Value);
                return result;
            }
        }

        sealed class LiveSlider : StepSliderOption
        {
            readonly ConfigEntry<float> entry;
            public LiveSlider(ConfigEntry<float> entry, StepSliderConfig config) : base(entry, config) { this.entry = entry; }
            public override GameObject CreateOptionGameObject(GameObject prefab, Transform parent)
            {
                var result = base.CreateOptionGameObject(prefab, parent);
                result.AddComponent<LinkedControlRefresh>().Initialize(
                    result.GetComponentInChildren<ModSettingsStepSlider>(), () => entry.Value);
                return result;
            }
        }
    }

    /// <summary>
    /// Each LateUpdate re-evaluates the disabled state, then compares the entry's current value
    /// with the last one seen, using Equals. Only when the value changes does it call the control's
    /// non-public UpdateControls method through reflection. If that method was not found, the first
    /// change disables this component, so the control gets no further live updates.
    /// </summary>
    public sealed class LinkedControlRefresh : MonoBehaviour
    {
        ModSetting control;
        Func<object> read;
        object previous;
        MethodInfo refresh;
        internal void Initialize(ModSetting target, Func<object> readValue)
        {
            control = target; read = readValue;
            if (!control) return;
            refresh = control.GetType().GetMethod("UpdateControls",
                BindingFlags.Instance | BindingFlags.NonPublic);
        }

        void LateUpdate()
        {
            if (!control || read == null) return;
            control.CheckIfDisabled();

            var current = read();
            // previous starts as null, so the first read of a boxed value always differs from it
            // and triggers one refresh.
            if (Equals(current, previous)) return;
            previous = current;
            if (refresh != null) refresh.Invoke(control, null);
            else enabled = false;
        }
    }
}
