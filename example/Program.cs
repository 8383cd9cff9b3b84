// The host's part: does what the game and the mod loader do around the plugin, through the stand-ins.
// Usage: dotnet run --project example [DifficultyIndex] ["Category/Option=value" ...]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using EntityStates;
using EntityStates.SprintDamage;
using ItemQualities;
using RiskOfOptions;
using RiskOfOptions.Components.Options;
using RoR2;
using RoR2.Items;
using RoR2.Quests.TrialQuests;
using UnityEngine;
using UnityEngine.Networking;
using WinnowingTrialPrep;

// Drives the plugin the way a game host would. It sets up a run at the difficulty given on the
// command line, adds ItemQualitiesPlugin and then Plugin to GameObjects, and opens the plugin's
// options page, feeding each "Category/Option=value" argument to the matching control. It then
// plays two trials, printing each player's health and buff counts, and finally destroys the loader
// object. The Run and ItemQualitiesPlugin exist before Plugin is added, and the page keyed by
// Plugin.Guid is read only afterwards; that dictionary lookup throws KeyNotFoundException if no
// page was registered under the key.
var difficulty = DifficultyIndex.Eclipse1;
var changes = new List<string>();
foreach (var argument in args)
{
    // Any argument holding '=' is an option change. Any other argument must parse as a
    // DifficultyIndex, with case ignored; numeric strings such as "3" also parse. When several are
    // given, the last one wins.
    if (argument.Contains('=')) changes.Add(argument);
    else if (!Enum.TryParse(argument, true, out difficulty))
    {
        Console.Error.WriteLine($"Unknown difficulty '{argument}'; one of: {string.Join(", ", Enum.GetNames<DifficultyIndex>())}");
        return 1;
    }
}

// 1. Host a run, then load the plugins as the mod loader does.
NetworkServer.active = true;
new GameObject("Run").AddComponent<Run>().selectedDifficulty = difficulty;
new GameObject("ItemQualities").AddComponent<ItemQualitiesPlugin>();
var loader = new GameObject("BepInEx_Manager");
loader.AddComponent<Plugin>();
Console.WriteLine($"Run at {difficulty}; settings in {Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg")}");

// 2. Open the options menu and apply the changes as the menu would.
var page = ModSettingsManager.Pages[Plugin.Guid];
Console.WriteLine($"\nOptions menu: {page.name}{(page.icon ? $" (icon {page.icon.texture.width}x{page.icon.texture.height})" : "")}\n  {page.description}");
var controls = ModSettingsManager.OpenMenu(Plugin.Guid);
foreach (var change in changes)
{
    // The split is at the first '=', so "A/B=1=2" gives path "A/B" and value "1=2". The path must
    // equal a control's Category/Name exactly, and if two controls share it, the first one is
    // used.
    string path = change.Substring(0, change.IndexOf('=')), value = change.Substring(change.IndexOf('=') + 1);
    var control = controls.FirstOrDefault(shown => $"{shown.Category}/{shown.Name}" == path);
    // A checkbox is clicked only when its shown value differs from the wanted one, so asking for
    // the value it already shows reports "applied" even while it is greyed. Slider text is read
    // with the invariant culture, so "0.5" parses and "0,5" does not; Enter then clamps the number
    // and may round it to a step. A value of the wrong type, such as "yes" for a checkbox, falls
    // to the last arm.
    string result = control switch
    {
        ModSettingsBool box when bool.TryParse(value, out var ticked) => box.ShownValue == (ticked ? "true" : "false") || box.Click() ? "applied" : "refused (greyed)",
        ModSettingsStepSlider slider when float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) => slider.Enter(number) ? "applied" : "refused (greyed)",
        null => "no such option",
        _ => "not a value for this option",
    };
    Console.WriteLine($"  {change}: {result}");
}
Time.StepFrame();
foreach (var control in controls)
    Console.WriteLine($"  {control.Category,-15} {control.Name,-36} {control.ShownValue,-6}{(control.Greyed ? " greyed" : "")}");

// 3. Two trials, each with players below full health.
PlayTrial("Regular trial", typeof(BaseTrialQuest));
PlayTrial("Trial of the Abyss", typeof(TrialQuestSurvivorMonstersOffMap));

// 4. Unload.
UnityEngine.Object.Destroy(loader);
Console.WriteLine("\nPlugin unloaded.");
return 0;

// Builds a throwaway scene of five players and starts a trial whose only variant starts the given
// quest type. It prints each player's state and then destroys every object made through Make; the
// shared AcolyteBody prefab is not among them and stays.
static void PlayTrial(string title, Type quest)
{
    var scene = new List<GameObject>();
    GameObject Make(string name) { var made = new GameObject(name); scene.Add(made); return made; }
    CharacterBody Player(string name, float baseHealth)
    {
        var body = Make(name).AddComponent<CharacterBody>();
        body.isPlayerControlled = true;
        body.baseMaxHealth = baseHealth;
        body.master = Make(name + "Master").AddComponent<CharacterMaster>();
        body.master.gameObject.AddComponent<Inventory>();
        var health = body.gameObject.AddComponent<HealthComponent>();
        health.fullHealth = baseHealth;
        // Every player starts at a third of full health, which leaves room to see any healing: 120
        // base health prints as "40/120" and 110 as "36.7/110".
        health.health = baseHealth / 3f;
        return body;
    }
    // The helmet's state machine lives on its own attachment object. The state points back at the
    // body, and SprintDamageBodyBehavior on the body holds the attachment.
    void Helmet(CharacterBody body, EntityState state)
    {
        var attachment = Make(body.gameObject.name + "Helmet");
        attachment.AddComponent<EntityStateMachine>().state = state;
        state.characterBody = body;
        body.gameObject.AddComponent<SprintDamageBodyBehavior>().attachmentInstance = attachment;
    }

    var meditate = new SkillDef();
    var seekerBody = Player("Seeker", 110f);
    var seeker = seekerBody.gameObject.AddComponent<SeekerController>();
    seeker.meditateSkillDef = meditate;
    seeker.specialSkillSlot = seekerBody.gameObject.AddComponent<GenericSkill>();
    seeker.specialSkillSlot.baseSkill = meditate;

    var rare = QualityCatalog.GetItemIndexOfQuality(DLC3Content.Items.JumpDamageStrike.itemIndex, QualityTier.Rare);
    var renter = Player("Renter", 140f);
    // Counts are (effective, rented). The renter owns one plain JumpDamageStrike outright but
    // rents its Rare-quality copy and its helmet. The sprinter below rents both of its helmets,
    // and the owner rents nothing.
    renter.inventory.SetItemCount(DLC3Content.Items.JumpDamageStrike.itemIndex, 1, 0);
    renter.inventory.SetItemCount(rare, 1, 1);
    renter.inventory.SetItemCount(DLC4Content.Items.SprintDamage.itemIndex, 1, 1);
    renter.gameObject.AddComponent<JumpDamageStrikeBodyBehavior>();
    Helmet(renter, new Inactive());

    var sprinter = Player("Sprinter", 120f);
    sprinter.inventory.SetItemCount(DLC4Content.Items.SprintDamage.itemIndex, 2, 2);
    Helmet(sprinter, new Active());

    var owner = Player("Owner", 130f);
    owner.inventory.SetItemCount(DLC3Content.Items.JumpDamageStrike.itemIndex, 1, 0);
    owner.inventory.SetItemCount(DLC4Content.Items.SprintDamage.itemIndex, 1, 0);
    Helmet(owner, new Inactive());

    var acolyte = Player("Acolyte", 100f);
    acolyte.bodyIndex = DLC4Content.BodyPrefabs.AcolyteBody.bodyIndex;
    acolyte.master.bodyPrefab = DLC4Content.BodyPrefabs.AcolyteBody.gameObject;

    var variant = Make("Variant").AddComponent<TrialVariantEventRelay>();
    variant.chosen = true;
    var starter = Make("Quest").AddComponent<QuestStarter>();
    starter.quest = quest;
    variant.onVariantBegin.AddPersistentListener(starter);
    var controller = Make("TrialController").AddComponent<TrialController>();
    controller.trialVariants = new[] { variant };

    // A third of a second in the starting circle, then the players leave it.
    for (int frame = 0; frame < 15; frame++) Time.StepFrame();
    // BeginTrial runs every registered BeginTrial hook before marking the trial started, so
    // whatever the hooks do to the players is in place before the printout.
    controller.BeginTrial();

    Console.WriteLine($"\n{title}:");
    foreach (var body in new[] { seekerBody, renter, sprinter, owner, acolyte })
        Console.WriteLine($"  {body.gameObject.name,-9} health {body.healthComponent.health,5:0.#}/{body.healthComponent.fullHealth:0.#}" +
                          $"  gates {body.GetBuffCount(DLC2Content.Buffs.ChakraBuff)}+{body.GetBuffCount(DLC2Content.Buffs.RevitalizeBuff)}" +
                          $"  Faraday {body.GetBuffCount(DLC3Content.Buffs.JumpDamageStrikeCharge),3}" +
                          $"  helmet charges {body.GetBuffCount(DLC4Content.Buffs.SprintDamageCooldown)}" +
                          $"  speed {body.GetBuffCount(DLC4Content.Buffs.SprintDamageSpeed)}");
    foreach (var made in scene) UnityEngine.Object.Destroy(made);
}
