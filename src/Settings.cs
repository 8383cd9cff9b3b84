/*
 * Binds every config entry under sections with numeric prefixes, which OptionsUi strips when
 * naming menu categories. Each of the two item groups has an enable switch, an abyss exclusion and
 * a LinkedPercentage that pairs a maximum checkbox with a 0–100 percentage. The LinkedPercentage
 * constructors normalize the stored values at bind time, and Dispose must run to detach the
 * handlers of those pairs.
 */
using System;
using BepInEx.Configuration;

namespace WinnowingTrialPrep
{
    internal sealed class Settings : IDisposable
    {
        public ConfigEntry<bool> FullHealth { get; }
        public ConfigEntry<bool> Seeker { get; }
        public ConfigEntry<bool> FaradayEnabled { get; }
        public ConfigEntry<bool> FaradayExcludeAbyss { get; }
        public LinkedPercentage Faraday { get; }
        public ConfigEntry<bool> HelmetEnabled { get; }
        public ConfigEntry<bool> HelmetExcludeAbyss { get; }
        public LinkedPercentage Helmet { get; }

        public Settings(ConfigFile config)
        {
            FullHealth = config.Bind("01 Health", "Full health (excluding Acolyte)", true,
                "Start each Winnowing trial at full HP in Eclipse. Excludes Acolyte.");
            Seeker = config.Bind("02 Seeker", "Prepare Seeker (Meditate only)", true,
                "Start each trial with 6 Tranquility + 1 Saving Grace. Requires Meditate in your loadout.");
            FaradayEnabled = config.Bind("03 Faraday Spur", "Enable Faraday preparation", true,
                 "Faraday Spur starts with the selected charge. Adjust the starting percentage with the slider. Supports all Quality tiers.");
            FaradayExcludeAbyss = config.Bind(
                "03 Faraday Spur", "Exclude Trial of the Abyss", true,
                "Skip automatic Faraday charging for the Trial of the Abyss.");
            // The two entries of a pair share one section so they appear together in the menu. The
            // constructor immediately rewrites the percentage to a whole number and sets the
            // checkbox to match it, so a saved checkbox value that disagrees with the percentage
            // is overwritten.
            Faraday = new LinkedPercentage(
                config.Bind("03 Faraday Spur", "100% charge", true,
                    "Faraday Spur starts at full charge. Adjust the exact starting percentage with the slider."),
                Percent(config, "03 Faraday Spur", "Starting charge (%)",
                        "Minimum starting charge, from 0–100%. Normal movement can build more."));
            
            HelmetEnabled = config.Bind("04 Ritual Helmet", "Enable Ritual Helmet preparation", true,
                "Prepare Ritual Helmet’s sprint charges and speed ramp. Adjust the starting speed percentage with the slider.");
            HelmetExcludeAbyss = config.Bind(
                "04 Ritual Helmet", "Exclude Trial of the Abyss", true,
                "Skip automatic Ritual Helmet preparation for the Trial of the Abyss.");
            Helmet = new LinkedPercentage(
                config.Bind("04 Ritual Helmet", "Maximum sprint speed (100%)", true,
                    "Ritual Helmet starts at its maximum speed ramp. Adjust the exact starting percentage with the slider."),
                Percent(config, "04 Ritual Helmet", "Starting speed ramp (%)",
                    "Percentage of the normal maximum speed ramp for your helmet count. 0% disables preparation."));
        }

        /// <summary>
        /// The entry defaults to 100 and declares a 0–100 AcceptableValueRange, which BepInEx uses
        /// to clamp values; rounding to whole numbers is left to LinkedPercentage.
        /// </summary>
        static ConfigEntry<float> Percent(ConfigFile config, string section, string name, string description)
        {
            return config.Bind(section, name, 100f,
                new ConfigDescription(description, new AcceptableValueRange<float>(0f, 100f)));
        }

        /// <summary>
        /// Only the linked pairs hold event subscriptions, so the plain entries need no cleanup.
        /// </summary>
        public void Dispose() { Faraday.Dispose(); Helmet.Dispose(); }
    }
}
