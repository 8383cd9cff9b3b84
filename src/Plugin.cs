/*
 * Builds the settings, menu entries and trial hooks on load, then tracks one TrialPreparation per
 * TrialController on the server. A controller is added when it is discovered or just before its
 * trial begins, and removed when it is lost. The BeginTrial hook runs a final Prepare(true) and
 * closes the helper before calling the game's original method, so a failure there is logged and
 * does not stop the trial from starting. OnDestroy unsubscribes every hook, closes the remaining
 * helpers and releases the settings handlers and the menu icon.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using RiskOfOptions;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace WinnowingTrialPrep
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("com.rune580.riskofoptions", "2.8.6")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.winnowingtrialprep";
        public const string Name = "Winnowing Quickstart";
        public const string Version = "1.0.0";

        internal const string DefaultMenuDescription = "Skip preparation time in Winnowing trials. Uses host settings. Automatic preparation ends when you leave the starting circle and the trial timer begins.";

        internal static ManualLogSource Log;
        internal static Settings Settings;
        internal static string MenuName { get; private set; } = Name;
        Texture2D menuIconTexture;
        Sprite menuIcon;
        /// <summary>
        /// Entries are only added while NetworkServer.active, so clients never prepare trials
        /// themselves and depend on the host's settings.
        /// </summary>
        readonly Dictionary<TrialController, TrialPreparation> trials = new Dictionary<TrialController, TrialPreparation>();

        [Serializable]
        sealed class MenuPresentationData
        {
            public string name = Name, description = DefaultMenuDescription;
        }

        /// <summary>
        /// Reads the optional mod-options.json and options-icon.png files from the plugin
        /// assembly's folder. If the JSON cannot be read or parsed, the defaults are used. Fields
        /// missing from the JSON keep their defaults, because FromJsonOverwrite only writes the
        /// fields that are present, and a blank name falls back to Name.
        /// </summary>
        void LoadMenuPresentation()
        {
            string folder = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
            var data = new MenuPresentationData();
            try
            {
                string path = Path.Combine(folder, "mod-options.json");
                if (File.Exists(path)) JsonUtility.FromJsonOverwrite(File.ReadAllText(path), data);
            }
            catch (Exception exception) { data = new MenuPresentationData(); Logger.LogWarning("Could not read mod-options.json; using the default menu name and description. " + exception.Message); }
            MenuName = string.IsNullOrWhiteSpace(data.name) ? Name : data.name.Trim();
            ModSettingsManager.SetModDescription(data.description ?? DefaultMenuDescription, Guid, MenuName);

            try
            {
                string path = Path.Combine(folder, "options-icon.png");
                // When the icon file is absent, the menu keeps its default icon and nothing is
                // allocated.
                if (!File.Exists(path)) return;
                // LoadImage replaces the 2x2 placeholder size with the image's real size. If any
                // later step throws, the catch destroys both the texture and the sprite, so no
                // half-built icon is kept.
                menuIconTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(menuIconTexture, File.ReadAllBytes(path), true)) throw new InvalidDataException("options-icon.png is not a supported image.");
                menuIcon = Sprite.Create(menuIconTexture, new Rect(0f, 0f, menuIconTexture.width, menuIconTexture.height), new Vector2(.5f, .5f));
                ModSettingsManager.SetModIcon(menuIcon, Guid, MenuName);
            }
            catch (Exception exception) { DestroyMenuIcon(); Logger.LogWarning("Could not load options-icon.png; gameplay settings are still available. " + exception.Message); }
        }

        void DestroyMenuIcon()
        {
            if (menuIcon) UnityEngine.Object.Destroy(menuIcon);
            if (menuIconTexture) UnityEngine.Object.Destroy(menuIconTexture);
            menuIcon = null; menuIconTexture = null;
        }

        void Awake()
        {
            Log = Logger;
            Settings = new Settings(Config);
            LoadMenuPresentation();
            OptionsUi.Register(Settings);
            TrialController.onInstanceDiscovered += Discovered;
            TrialController.onInstanceLost += Lost;
            On.RoR2.TrialController.BeginTrial += BeginTrial;
            Logger.LogInfo($"{Name} {Version} loaded. Gameplay preparation uses host settings.");
        }

        void Discovered(TrialController controller)
        {
            // Skips clients, null controllers and controllers already tracked, and reuses a
            // TrialPreparation already on the object before adding a new one.
            if (!controller || !NetworkServer.active || trials.ContainsKey(controller)) return;
            var helper = controller.gameObject.GetComponent<TrialPreparation>();
            if (!helper) helper = controller.gameObject.AddComponent<TrialPreparation>();
            helper.Initialize(controller);
            trials[controller] = helper;
        }

        void Lost(TrialController controller)
        {
            if (controller == null) return;
            if (trials.TryGetValue(controller, out var helper) && helper) helper.Close();
            trials.Remove(controller);
        }

        void BeginTrial(On.RoR2.TrialController.orig_BeginTrial original, TrialController controller)
        {
            if (NetworkServer.active && controller)
            {
                // Discovered runs here as well in case the discovery event was missed, so a trial
                // beginning on the server still gets its final preparation.
                Discovered(controller);
                if (trials.TryGetValue(controller, out var helper) && helper)
                {
                    try { helper.Prepare(true); } catch (Exception exception) { Logger.LogError("Final trial preparation failed: " + exception); }
                    finally { helper.Close(); }
                }
            }
            original(controller);
        }

        void OnDestroy()
        {
            TrialController.onInstanceDiscovered -= Discovered;
            TrialController.onInstanceLost -= Lost;
            On.RoR2.TrialController.BeginTrial -= BeginTrial;
            foreach (var helper in trials.Values) if (helper) helper.Close();
            trials.Clear();
            Settings?.Dispose();
            DestroyMenuIcon();
        }
    }
}
