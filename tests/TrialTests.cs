/*
 * Exercises trial preparation end to end through the Host base class, which builds players,
 * Winnowing trials of a chosen quest type (Regular, Abyss, or null for one that cannot be
 * identified) and frame steps. Each test checks health, buff counts or log lines after pregame
 * steps or BeginTrial; an unprepared player reads 40 health, so 100 shows that full health was
 * applied. Plugin.Settings, NetworkServer.active and the log are shared within a test. Tests rely
 * on this by changing settings between trials and by counting log lines with Assert.Single to
 * prove that a warning appears only once.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using EntityStates.SprintDamage;
using ItemQualities;
using RoR2;
using RoR2.Items;
using UnityEngine.Events;
using UnityEngine.Networking;
using Xunit;

namespace WinnowingTrialPrep.Tests
{
    public class TrialTests : Host
    {
        /// <summary>
        /// The gate command does nothing here, so gate buffs never rise and the plugin has to
        /// notice that no progress was made.
        /// </summary>
        sealed class StuckSeeker : SeekerController { public override void CmdIncrementChakraGate() { } }
        /// <summary>
        /// A gate command that throws, used to show that a Seeker failure is contained and the
        /// other features still run.
        /// </summary>
        sealed class BrokenSeeker : SeekerController { public override void CmdIncrementChakraGate() => throw new InvalidOperationException("broken"); }

        static readonly ItemDef Spur = DLC3Content.Items.JumpDamageStrike;
        static float Health(CharacterBody body) => body.healthComponent.health;
        static int Charge(CharacterBody body) => body.GetBuffCount(DLC3Content.Buffs.JumpDamageStrikeCharge);
        /// <summary>
        /// Gives the pair the Seeker tests compare: first the ChakraBuff count, then the
        /// RevitalizeBuff count.
        /// </summary>
        static (int, int) Gates(CharacterBody body) => (body.GetBuffCount(DLC2Content.Buffs.ChakraBuff), body.GetBuffCount(DLC2Content.Buffs.RevitalizeBuff));

        /// <summary>
        /// Adds a Seeker controller and a special skill slot. With meditate true, the slot's base
        /// skill is the very SkillDef held as meditateSkillDef; with false it is a different
        /// SkillDef, so only the first body counts as using Meditate.
        /// </summary>
        static CharacterBody Seeker<T>(CharacterBody body, bool meditate = true) where T : SeekerController
        {
            var seeker = body.gameObject.AddComponent<T>();
            seeker.meditateSkillDef = new SkillDef();
            seeker.specialSkillSlot = body.gameObject.AddComponent<GenericSkill>();
            seeker.specialSkillSlot.baseSkill = meditate ? seeker.meditateSkillDef : new SkillDef();
            return body;
        }

        /// <summary>
        /// Gives the body a Spur with a final argument of 1; bodies given it with 0, as "Owned"
        /// below, stay uncharged, so the tests treat the first form as rented.
        /// </summary>
        CharacterBody Renter(string name)
        {
            var body = Player(name);
            body.inventory.SetItemCount(Spur.itemIndex, 1, 1);
            return body;
        }

        [Fact]
        public void A_trial_is_prepared_in_pregame_and_finished_by_BeginTrial_on_the_host_only()
        {
            Load();
            var early = Player("Early");
            var trial = Trial(Regular);
            // The pregame wait depends on the safekeep controller: while it has not safekept
            // inventories, 20 steps leave the player at 40.
            trial.inventorySafekeepController = Make("Safekeep").AddComponent<InventorySafekeepController>();
            Step(20);
            Assert.Equal(40f, Health(early));
            // Once inventories are safekept, the next steps prepare the early player to full
            // health.
            trial.inventorySafekeepController.hasSafekeptInventories = true;
            Step(20);
            Assert.Equal(100f, Health(early));

            var late = Player("Late");
            // Five steps after joining leave the late player at 40, so here it is BeginTrial that
            // completes that player's preparation.
            Step(5);
            Assert.Equal(40f, Health(late));
            trial.BeginTrial();
            Assert.Equal(100f, Health(late));
            Assert.True(trial.hasTrialStarted);
            // After the trial starts its helper is disabled, so no further preparation happens for
            // it.
            Assert.False(trial.GetComponent<TrialPreparation>().enabled);

            var lost = Trial(Regular);
            // Disabling the trial itself also disables its helper.
            lost.enabled = false;
            Assert.False(lost.GetComponent<TrialPreparation>().enabled);
            var running = Trial(Regular);
            // A trial already in the Active state, like the disabled and started ones before it,
            // gives no preparation to a player who joins afterwards.
            running.trialControllerState = TrialController.TrialControllerState.Active;
            var newcomer = Player("Newcomer");
            Step(20);
            Assert.Equal(40f, Health(newcomer));

            // With NetworkServer.active false, no helper is added, BeginTrial still starts the
            // trial and health is left alone.
            NetworkServer.active = false;
            var client = Trial(Regular);
            var remote = Player("Remote");
            client.BeginTrial();
            Assert.True(client.hasTrialStarted);
            Assert.Null(client.GetComponent<TrialPreparation>());
            Assert.Equal(40f, Health(remote));
        }

        [Fact]
        public void Eclipse_gives_full_health_once_per_trial_but_not_to_Acolyte_or_below_Eclipse()
        {
            Load();
            var survivor = Player();
            var acolyte = Player("Acolyte");
            acolyte.gameObject.AddComponent<AcolyteFormController>();
            var fromPrefab = Player("AcolyteFromPrefab");
            // Acolyte is recognised either by an AcolyteFormController on the body or by the
            // master's body prefab, and neither form is healed.
            fromPrefab.master.bodyPrefab = DLC4Content.BodyPrefabs.AcolyteBody.gameObject;
            var trial = Trial(Regular);
            Step(20);
            Assert.Equal((100f, 40f, 40f), (Health(survivor), Health(acolyte), Health(fromPrefab)));
            // Lowering health after pregame preparation and then calling BeginTrial shows that
            // full health is given only once per trial.
            survivor.healthComponent.health = 60f;
            trial.BeginTrial();
            Assert.Equal(60f, Health(survivor));

            // Below Eclipse, at Hard, a new trial heals no one, so 60 stays 60.
            run.selectedDifficulty = DifficultyIndex.Hard;
            Trial(Regular).BeginTrial();
            Assert.Equal(60f, Health(survivor));
        }

        [Fact]
        public void A_Meditate_Seeker_reaches_six_Tranquility_and_Saving_Grace()
        {
            Load();
            var meditating = Seeker<SeekerController>(Player());
            var other = Seeker<SeekerController>(Player("Other"), meditate: false);
            Trial(Regular).BeginTrial();
            // Only the body whose special slot holds the Meditate skill gets gates: 6 ChakraBuff
            // and 1 RevitalizeBuff, while the other Seeker keeps none.
            Assert.Equal((6, 1), Gates(meditating));
            Assert.Equal((0, 0), Gates(other));
        }

        [Fact]
        public void A_gate_command_without_progress_warns_once_and_a_failing_one_spares_the_other_features()
        {
            Load();
            var stuck = Seeker<StuckSeeker>(Player("Stuck"));
            var broken = Seeker<BrokenSeeker>(Player("Broken"));
            var trial = Trial(Regular);
            // Preparation runs both during the 20 pregame steps and at BeginTrial, yet each Seeker
            // message below appears only once.
            Step(20);
            trial.BeginTrial();
            Assert.Equal((0, 0), Gates(stuck));
            Assert.Single(Regex.Matches(Log, "Seeker's Meditate gate command made no progress"));
            Assert.Single(Regex.Matches(Log, "Seeker preparation failed; other options remain active"));
            // Both Seekers still reach full health, so neither the stuck nor the throwing gate
            // command stops the other features.
            Assert.Equal((100f, 100f), (Health(stuck), Health(broken)));
        }

        [Fact]
        public void A_setup_failure_stops_the_trial_once_and_the_trial_still_begins()
        {
            Load();
            var trial = Trial(Regular);
            // Clearing Settings makes preparation fail during setup, to show that the failure ends
            // preparation for this trial without blocking its start.
            Plugin.Settings = null;
            trial.BeginTrial();
            Assert.True(trial.hasTrialStarted);
            Assert.False(trial.GetComponent<TrialPreparation>().enabled);
            // A further Prepare call after the failure adds no second log line, because
            // preparation is stopped for this trial.
            trial.GetComponent<TrialPreparation>().Prepare(true);
            Assert.Single(Regex.Matches(Log, "Trial preparation stopped for this trial after a setup failure"));
        }

        [Fact]
        public void PreparationWindow_closes_for_good_once_the_trial_starts_or_pregame_ends()
        {
            var window = new PreparationWindow();
            // The window opens while the first argument is false and the second true; once the
            // second turns false it stays closed, even when a later call passes true again.
            Assert.True(window.Observe(false, true));
            Assert.False(window.Observe(false, false));
            Assert.False(window.Observe(false, true));
            // A true first argument closes a new window from the outset.
            Assert.False(new PreparationWindow().Observe(true, true));
        }

        [Fact]
        public void A_rented_Faraday_Spur_or_quality_variant_starts_at_the_slider_percent_never_lowered()
        {
            // The ItemQualities plugin object is created before Load, so quality variants of the
            // Spur count as a rental.
            Make("ItemQualities").AddComponent<ItemQualitiesPlugin>();
            Load();
            // At 40 % a rented Spur gets 40 charge buffs; the Regular trial in the Abyss test
            // gives 100 at the default setting.
            Plugin.Settings.Faraday.Percent.Value = 40f;
            var rented = Renter("Rented");
            var behavior = rented.gameObject.AddComponent<JumpDamageStrikeBodyBehavior>();
            var quality = Player("Quality");
            quality.inventory.SetItemCount(Spur.itemIndex, 1, 0);
            // This body holds the base Spur with a final argument of 0 and a Legendary variant
            // with 1, and is charged like a rented base Spur.
            quality.inventory.SetItemCount(QualityCatalog.GetItemIndexOfQuality(Spur.itemIndex, QualityTier.Legendary), 1, 1);
            var owned = Player("Owned");
            owned.inventory.SetItemCount(Spur.itemIndex, 1, 0);
            var charged = Renter("Charged");
            // A body already holding 70 charge keeps 70 rather than dropping to 40, since the
            // charge is never lowered.
            charged.SetBuffCount(DLC3Content.Buffs.JumpDamageStrikeCharge.buffIndex, 70);
            Trial(Regular).BeginTrial();
            Assert.Equal(new[] { 40, 40, 0, 70 }, new[] { rented, quality, owned, charged }.Select(Charge));
            // Both dirty flags are set, so the Spur behaviour refreshes its aura and displays
            // after the charge changes.
            Assert.True(behavior.auraDirty && behavior.displaysDirty);
        }

        [Fact]
        public void QualitySupport_counts_variants_only_through_the_loaded_plugin_and_only_when_held()
        {
            Load();
            var inventory = Player().inventory;
            var epic = QualityCatalog.GetItemIndexOfQuality(Spur.itemIndex, QualityTier.Epic);
            inventory.SetItemCount(Spur.itemIndex, 1, 0);
            inventory.SetItemCount(epic, 1, 1);
            // Without ItemQualitiesPlugin present, the Epic variant does not count, even though
            // the inventory holds it with a final argument of 1.
            Assert.False(QualitySupport.HasEffectiveRental(inventory, Spur));

            // Only after ForgetQualityFamilies, and with the plugin's component on an object, does
            // the Epic variant count as an effective rental.
            ForgetQualityFamilies();
            Make("ItemQualities").AddComponent<ItemQualitiesPlugin>();
            Assert.True(QualitySupport.HasEffectiveRental(inventory, Spur));
            // A zero count of the variant, and then a zero count of the base item as well, both
            // give false, so a variant counts only while it is held.
            inventory.SetItemCount(epic, 0, 1);
            Assert.False(QualitySupport.HasEffectiveRental(inventory, Spur));
            inventory.SetItemCount(Spur.itemIndex, 0, 1);
            Assert.False(QualitySupport.HasEffectiveRental(inventory, Spur));
        }

        [Fact]
        public void A_rented_Ritual_Helmet_gets_its_charges_or_its_speed_ramp_and_0_percent_turns_it_off()
        {
            Load();
            // At 50 %, the walking body in the Inactive state ends with Inactive.maxCharges
            // cooldown buffs, and the sprinting body in the Active state ends with 3 speed buffs.
            Plugin.Settings.Helmet.Percent.Value = 50f;
            var walker = Player("Walker");
            var sprinter = Player("Sprinter");
            var idle = Player("Idle");
            foreach (var body in new[] { walker, sprinter, idle }) body.inventory.SetItemCount(DLC4Content.Items.SprintDamage.itemIndex, 1, 1);
            Helmet(walker, new Inactive());
            Helmet(sprinter, new Active());
            Trial(Regular).BeginTrial();
            Assert.Equal(Inactive.maxCharges, walker.GetBuffCount(DLC4Content.Buffs.SprintDamageCooldown));
            Assert.Equal(3, sprinter.GetBuffCount(DLC4Content.Buffs.SprintDamageSpeed));

            // Setting the helmet percent to 0 turns the feature off, so the idle body gains no
            // cooldown buffs.
            Plugin.Settings.Helmet.Percent.Value = 0f;
            Helmet(idle, new Inactive());
            Trial(Regular).BeginTrial();
            Assert.Equal(0, idle.GetBuffCount(DLC4Content.Buffs.SprintDamageCooldown));
        }

        [Fact]
        public void Items_are_left_alone_in_the_Trial_of_the_Abyss_and_unidentified_trials_while_excluded()
        {
            Load();
            (int charge, float health) Play(Type quest)
            {
                // Play creates a fresh renter for each trial and destroys it afterwards, so every
                // result comes from a single body and a single trial.
                var body = Renter("Renter");
                Trial(quest).BeginTrial();
                var result = (Charge(body), Health(body));
                UnityEngine.Object.Destroy(body.gameObject);
                return result;
            }
            // In the Abyss trial the Spur charge is skipped while full health still applies, as
            // shown by 0 charge and 100 health.
            Assert.Equal((0, 100f), Play(Abyss));
            Assert.Equal((100, 100f), Play(Regular));
            Assert.DoesNotContain("Could not identify the chosen trial", Log);
            // A trial whose quest cannot be identified is treated like the Abyss while the
            // exclusions are on, and this logs a warning.
            Assert.Equal((0, 100f), Play(null));
            Assert.Contains("Could not identify the chosen trial", Log);

            // With both exclusions off, Abyss and unidentified trials are charged too, and the
            // warning is not logged again because the trial's identity no longer matters.
            Plugin.Settings.FaradayExcludeAbyss.Value = false;
            Plugin.Settings.HelmetExcludeAbyss.Value = false;
            Assert.Equal(100, Play(Abyss).charge);
            Assert.Equal(100, Play(null).charge);
            Assert.Single(Regex.Matches(Log, "Could not identify the chosen trial"));
        }

        [Fact]
        public void TrialVariantFilter_finds_Abyss_in_either_event_and_ignores_listeners_switched_off()
        {
            var trial = Trial(Regular);
            var variant = trial.trialVariants[0];
            Assert.True(TrialVariantFilter.AllowsPreparation(trial, true));
            // A persistent listener on prepareSceneForVariant that targets an Abyss starter marks
            // the trial as Abyss, which blocks preparation only when exclusion is requested by the
            // true argument.
            variant.prepareSceneForVariant.AddPersistentListener(Starter(Abyss));
            Assert.False(TrialVariantFilter.AllowsPreparation(trial, true));
            Assert.True(TrialVariantFilter.AllowsPreparation(trial, false));

            var unresolved = Trial(null);
            var events = unresolved.trialVariants[0].onVariantBegin;
            // A listener in the Off state, a starter of an unrelated type and a target that is not
            // a starter all fail to identify the trial, so it stays unresolved and blocked.
            events.AddPersistentListener(Starter(Abyss), UnityEventCallState.Off);
            events.AddPersistentListener(Starter(typeof(string)));
            events.AddPersistentListener(Make("NotAStarter").AddComponent<InventorySafekeepController>());
            Assert.False(TrialVariantFilter.IsResolved(unresolved));
            Assert.False(TrialVariantFilter.AllowsPreparation(unresolved, true));

            // The trial also counts as unresolved when NetworkvariantIndex points past the single
            // variant, or when the variant is not marked chosen.
            trial.NetworkvariantIndex = 1;
            Assert.False(TrialVariantFilter.IsResolved(trial));
            trial.NetworkvariantIndex = 0;
            variant.chosen = false;
            Assert.False(TrialVariantFilter.IsResolved(trial));
        }
    }
}
