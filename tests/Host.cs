using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using EntityStates;
using RiskOfOptions;
using RoR2;
using RoR2.Items;
using RoR2.Quests.TrialQuests;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

// The plugin keeps its settings and log in statics, as the game's single process does.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WinnowingTrialPrep.Tests
{
    /// <summary>
    /// Plays the host's part for each test in a fresh scene: a hosted run at Eclipse 1, the plugin
    /// loaded as the mod loader does, and players below full health (40 of 100).
    /// </summary>
    public abstract class Host : IDisposable
    {
        protected static readonly Type Regular = typeof(BaseTrialQuest), Abyss = typeof(TrialQuestSurvivorMonstersOffMap);
        readonly List<GameObject> scene = new List<GameObject>();
        readonly StringWriter output = new StringWriter();
        readonly TextWriter console = Console.Out;
        protected readonly string configFile;
        protected readonly Run run;
        GameObject loader;

        protected Host()
        {
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "winnowing-tests", Guid.NewGuid().ToString("N"));
            configFile = Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg");
            Chainloader.PluginInfos.Clear();
            ModSettingsManager.Pages.Clear();
            ForgetQualityFamilies();
            NetworkServer.active = true;
            Console.SetOut(output);
            run = Make("Run").AddComponent<Run>();
            run.selectedDifficulty = DifficultyIndex.Eclipse1;
        }

        protected string Log => output.ToString();

        /// <summary>QualitySupport caches each family for the process; a test that changes the loaded plugins starts over.</summary>
        protected static void ForgetQualityFamilies() =>
            ((IDictionary)typeof(QualitySupport).GetField("families", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();

        protected GameObject Make(string name)
        {
            var made = new GameObject(name);
            scene.Add(made);
            return made;
        }

        protected void Load() => (loader = Make("BepInEx_Manager")).AddComponent<Plugin>();
        protected void Unload() => UnityEngine.Object.Destroy(loader);

        protected static void Step(int frames)
        {
            for (int frame = 0; frame < frames; frame++) Time.StepFrame();
        }

        protected CharacterBody Player(string name = "Player")
        {
            var body = Make(name).AddComponent<CharacterBody>();
            body.isPlayerControlled = true;
            body.master = Make(name + "Master").AddComponent<CharacterMaster>();
            body.master.gameObject.AddComponent<Inventory>();
            body.gameObject.AddComponent<HealthComponent>().health = 40f;
            return body;
        }

        protected void Helmet(CharacterBody body, EntityState state)
        {
            var attachment = Make("Helmet");
            attachment.AddComponent<EntityStateMachine>().state = state;
            state.characterBody = body;
            body.gameObject.AddComponent<SprintDamageBodyBehavior>().attachmentInstance = attachment;
        }

        protected QuestStarter Starter(Type quest)
        {
            var starter = Make("Quest").AddComponent<QuestStarter>();
            starter.quest = quest;
            return starter;
        }

        /// <summary>A trial in pregame whose chosen variant starts the quest; with none, the trial can't be identified.</summary>
        protected TrialController Trial(Type quest)
        {
            var variant = Make("Variant").AddComponent<TrialVariantEventRelay>();
            variant.chosen = true;
            if (quest != null) variant.onVariantBegin.AddPersistentListener(Starter(quest));
            var controller = Make("Trial").AddComponent<TrialController>();
            controller.trialVariants = new[] { variant };
            return controller;
        }

        public void Dispose()
        {
            foreach (var made in scene) UnityEngine.Object.Destroy(made);
            Console.SetOut(console);
            if (Directory.Exists(Paths.ConfigPath)) Directory.Delete(Paths.ConfigPath, true);
        }
    }
}
