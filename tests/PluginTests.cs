/*
 * Tests the plugin's settings and options menu outside the game, through the Host base class. Each
 * test calls Load to start the plugin and Unload to stop it, then reads the BepInEx config file,
 * the log text and the pages in ModSettingsManager. Plugin.Settings and ModSettingsManager.Pages
 * are static, and the log keeps growing across loads within one test, so later assertions in a
 * test can see earlier output. The menu files beside the assembly exist only while WithMenuFiles
 * runs its action. Step is called wherever greyed states or linked values must catch up before
 * they are read.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.Components.Options;
using Xunit;

namespace WinnowingTrialPrep.Tests
{
    public class PluginTests : Host
    {
        /// <summary>
        /// Base64 image data written as options-icon.png where a test needs an icon that loads; the
        /// menu test expects the resulting texture width to be 1.
        /// </summary>
        const string OnePixelPng = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==";
        /// <summary>
        /// The folder holding the Plugin assembly, which is where the menu test expects the plugin
        /// to find mod-options.json and options-icon.png.
        /// </summary>
        static readonly string besideAssembly = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);

        /// <summary>Writes the optional menu files beside the plugin's assembly (null: none) for one action.</summary>
        static void WithMenuFiles(string json, byte[] icon, Action action)
        {
            string jsonPath = Path.Combine(besideAssembly, "mod-options.json"), iconPath = Path.Combine(besideAssembly, "options-icon.png");
            // The finally block deletes both files even when the action throws, so a failed
            // assertion cannot leave menu files for later tests; File.Delete does not throw when a
            // file is absent, which covers the null cases.
            try
            {
                if (json != null) File.WriteAllText(jsonPath, json);
                if (icon != null) File.WriteAllBytes(iconPath, icon);
                action();
            }
            finally { File.Delete(jsonPath); File.Delete(iconPath); }
        }

        [Fact]
        public void Load_binds_the_settings_into_the_cfg_and_reads_edits_back()
        {
            Load();
            string saved = File.ReadAllText(configFile);
            // Ten "# Default value: " headers mean ten bound settings; exactly two of them carry
            // the 0 to 100 range, which are the two percentages.
            Assert.Equal(10, Regex.Matches(saved, "# Default value: ").Count);
            Assert.Equal(2, Regex.Matches(saved, "# Acceptable value range: From 0 to 100").Count);
            // Matches one entry verbatim, with its description, type and default lines in order
            // and "\n" line endings, so a change to the text or line endings fails here.
            Assert.Contains("## Start each Winnowing trial at full HP in Eclipse. Excludes Acolyte.\n# Setting type: Boolean\n# Default value: true\nFull health (excluding Acolyte) = true", saved);
            Assert.Contains("Winnowing Quickstart 1.0.0 loaded.", Log);

            // The file is edited while the plugin is unloaded, so the false read back on the next
            // Load can only come from the file.
            Unload();
            File.WriteAllText(configFile, saved.Replace("Full health (excluding Acolyte) = true", "Full health (excluding Acolyte) = false"));
            Load();
            Assert.False(Plugin.Settings.FullHealth.Value);
        }

        [Fact]
        public void A_saved_percent_is_normalised_and_the_toggle_follows_it()
        {
            // Writing the cfg before the first Load makes the plugin read these values instead of
            // the defaults.
            Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
            // Both sections hold a toggle that disagrees with its percent: Faraday says 100%
            // charge with 49.5, and the helmet says not maximum with NaN.
            File.WriteAllText(configFile, "[03 Faraday Spur]\n100% charge = true\nStarting charge (%) = 49.5\n" +
                                          "[04 Ritual Helmet]\nMaximum sprint speed (100%) = false\nStarting speed ramp (%) = NaN\n");
            Load();
            var faraday = Plugin.Settings.Faraday;
            var helmet = Plugin.Settings.Helmet;
            // The percent wins over the saved toggle: 49.5 rounds up to 50, so Faraday's Maximum
            // becomes false; NaN reads as 100, so the helmet's Maximum becomes true.
            Assert.Equal((50f, false), (faraday.Percent.Value, faraday.Maximum.Value));
            Assert.Equal((100f, true), (helmet.Percent.Value, helmet.Maximum.Value));

            // Turning Maximum on sets the percent to 100; turning it off restores 50, the last
            // value below 100.
            faraday.Maximum.Value = true;
            Assert.Equal(100f, faraday.Percent.Value);
            faraday.Maximum.Value = false;
            Assert.Equal(50f, faraday.Percent.Value);
            helmet.Maximum.Value = false;
            Assert.Equal(50f, helmet.Percent.Value);
            Assert.Contains("Starting speed ramp (%) = 50", File.ReadAllText(configFile));
        }

        [Fact]
        public void PercentMath_clamps_rounds_halves_up_and_reads_NaN_as_full()
        {
            // Normalize maps NaN to 100, clamps to 0..100 and rounds halves up, so -5 gives 0, 250
            // gives 100 and 49.5 gives 50.
            Assert.Equal(100f, PercentMath.Normalize(float.NaN));
            Assert.Equal(0f, PercentMath.Normalize(-5f));
            Assert.Equal(100f, PercentMath.Normalize(250f));
            Assert.Equal(50f, PercentMath.Normalize(49.5f));
            // Stacks takes a percent of a stack count: 25 % of 6 is 1.5, which rounds up to 2;
            // zero stacks give 0 even at 100 %.
            Assert.Equal(2, PercentMath.Stacks(25f, 6));
            Assert.Equal(0, PercentMath.Stacks(100f, 0));
        }

        [Fact]
        public void LinkedPercentage_normalises_later_changes_and_restores_the_last_value_below_100()
        {
            // A separate cfg file keeps this test's entries apart from the plugin's own.
            var config = new ConfigFile(Path.Combine(BepInEx.Paths.ConfigPath, "linked.cfg"), false);
            // Maximum is bound as true but Percent as 30, and the constructor makes Maximum follow
            // Percent, so it reads false.
            var linked = new LinkedPercentage(config.Bind("S", "Maximum", true, ""), config.Bind("S", "Percent", 30f, ""));
            Assert.False(linked.Maximum.Value);
            // Later writes are normalised as well: 72.4 is stored as 72, and 72 is remembered as
            // the last value below 100.
            linked.Percent.Value = 72.4f;
            Assert.Equal(72f, linked.Percent.Value);
            linked.Percent.Value = 100f;
            Assert.True(linked.Maximum.Value);
            // Switching Maximum off after the percent reached 100 brings back that remembered 72.
            linked.Maximum.Value = false;
            Assert.Equal(72f, linked.Percent.Value);
        }

        [Fact]
        public void The_menu_name_description_and_icon_come_from_the_files_beside_the_assembly()
        {
            // A whitespace-only name and a missing description fall back to Plugin.Name and
            // Plugin.DefaultMenuDescription, while the valid icon loads with width 1.
            WithMenuFiles("{\"name\": \"  \"}", Convert.FromBase64String(OnePixelPng), Load);
            var page = ModSettingsManager.Pages[Plugin.Guid];
            Assert.Equal((Plugin.Name, Plugin.DefaultMenuDescription, 1), (page.name, page.description, page.icon.texture.width));

            // Clearing the pages makes the page read next the one that this Load registers.
            ModSettingsManager.Pages.Clear();
            // The name is trimmed from " Quick " to "Quick"; the three bytes do not decode as an
            // image, so the icon is null and a warning is logged.
            WithMenuFiles("{\"name\": \" Quick \", \"description\": \"Mine\"}", new byte[] { 1, 2, 3 }, Load);
            page = ModSettingsManager.Pages[Plugin.Guid];
            Assert.Equal(("Quick", "Mine", null), (page.name, page.description, page.icon));
            Assert.Contains("Could not load options-icon.png", Log);

            ModSettingsManager.Pages.Clear();
            // Truncated JSON is not an error that stops loading: both texts fall back to defaults
            // and a read warning is logged.
            WithMenuFiles("{\"name\": ", null, Load);
            page = ModSettingsManager.Pages[Plugin.Guid];
            Assert.Equal((Plugin.Name, Plugin.DefaultMenuDescription), (page.name, page.description));
            Assert.Contains("Could not read mod-options.json", Log);
            // No icon file was written this time, so the icon warning from the previous load stays
            // the only one in the accumulated log.
            Assert.Single(Regex.Matches(Log, "Could not load options-icon.png"));
        }

        [Fact]
        public void The_menu_shows_ten_options_greys_dependents_and_redraws_linked_values()
        {
            Load();
            var settings = Plugin.Settings;
            // OpenMenu returns the page's controls in display order; Control finds one by its
            // "Category/Name" path.
            var controls = ModSettingsManager.OpenMenu(Plugin.Guid);
            ModSetting Control(string path) => controls.Single(control => control.Category + "/" + control.Name == path);
            ConfigEntryBase[] order = { settings.FullHealth, settings.Seeker, settings.FaradayEnabled, settings.FaradayExcludeAbyss, settings.Faraday.Maximum,
                                        settings.Faraday.Percent, settings.HelmetEnabled, settings.HelmetExcludeAbyss, settings.Helmet.Maximum, settings.Helmet.Percent };
            // Section names carry a numeric prefix that the menu drops, so "03 Faraday Spur" shows
            // as the category "Faraday Spur" after Substring(3).
            Assert.Equal(order.Select(entry => entry.Definition.Section.Substring(3) + "/" + entry.Definition.Key), controls.Select(control => control.Category + "/" + control.Name));

            var enable = (ModSettingsBool)Control("Faraday Spur/Enable Faraday preparation");
            // Disabling Faraday preparation greys its three dependents (exclude Abyss, 100%
            // charge, starting charge) once a frame step has run; the other seven controls stay
            // active.
            enable.Click();
            Step(1);
            Assert.Equal(new[] { false, false, false, true, true, true, false, false, false, false }, controls.Select(control => control.Greyed));
            // The second click and step re-enable Faraday so the slider checks below start from an
            // active section.
            enable.Click();
            Step(1);

            var maximum = (ModSettingsBool)Control("Faraday Spur/100% charge");
            var slider = (ModSettingsStepSlider)Control("Faraday Spur/Starting charge (%)");
            // The click changes the linked percent at once, but the slider keeps showing its old
            // "100" until a frame step redraws it as "50".
            maximum.Click();
            Assert.Equal("100", slider.ShownValue);
            Step(1);
            Assert.Equal("50", slider.ShownValue);

            maximum.Click();
            Step(1);
            // Entering 37.6 shows "38" at once, since the value is normalised on entry; the 100%
            // charge toggle shows "false" only after the next step, and the cfg already holds 38.
            slider.Enter(37.6f);
            Assert.Equal("38", slider.ShownValue);
            Step(1);
            Assert.Equal("false", maximum.ShownValue);
            Assert.Contains("Starting charge (%) = 38", File.ReadAllText(configFile));
        }

        [Fact]
        public void Unload_unhooks_closes_open_trials_unlinks_settings_and_frees_the_icon()
        {
            // Only the icon is written, so the page uses default texts but has a sprite whose
            // destruction can be checked after Unload.
            WithMenuFiles(null, Convert.FromBase64String(OnePixelPng), Load);
            var icon = ModSettingsManager.Pages[Plugin.Guid].icon;
            // The player and the trial with its TrialPreparation exist before Unload, to check
            // what Unload does to objects already in play.
            var player = Player();
            var helper = Trial(Regular).GetComponent<TrialPreparation>();
            Unload();

            Assert.False(helper.enabled);
            // A destroyed UnityEngine.Object counts as false, so this requires both the sprite and
            // its texture to be destroyed.
            Assert.False(icon || icon.texture);
            // With the settings unlinked, switching Maximum off no longer changes the percent,
            // which stays at 100.
            Plugin.Settings.Faraday.Maximum.Value = false;
            Assert.Equal(100f, Plugin.Settings.Faraday.Percent.Value);
            // A trial created after Unload gets no TrialPreparation, and its BeginTrial leaves the
            // player at the unprepared 40 health.
            var later = Trial(Regular);
            later.BeginTrial();
            Assert.True(later.hasTrialStarted);
            Assert.Null(later.GetComponent<TrialPreparation>());
            Assert.Equal(40f, player.healthComponent.health);
        }
    }
}
