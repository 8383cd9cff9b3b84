/*
 * Runs on the server while a trial controller reports its pregame window open, and gives each
 * living player-controlled body a head start: full health on Eclipse difficulties, a Meditate
 * Seeker's gates filled, and Faraday and helmet buffs raised to a configured share. FixedUpdate
 * calls Prepare about every 0.08 seconds until the window closes. Prepare can also be called with
 * finalPass to skip the per-player settle delay. Each feature runs on its own so one failure
 * leaves the others active, while a failure anywhere else closes preparation for the rest of the
 * trial. Item features ask TrialVariantFilter whether an Abyss trial must be excluded.
 */
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using EntityStates.SprintDamage;
using RoR2.Items;

namespace WinnowingTrialPrep
{
    public sealed class TrialPreparation : MonoBehaviour
    {
        /// <summary>
        /// Set by Initialize; while it is null or inactive, PrepareCore returns without doing
        /// anything.
        /// </summary>
        private TrialController controller;
        private readonly PreparationWindow window = new PreparationWindow();
        /// <summary>
        /// Maps a master's instance ID to the fixed time it was first seen alive; entries are never
        /// removed, so the settle delay applies once per master.
        /// </summary>
        private readonly Dictionary<int, float> firstSeen = new Dictionary<int, float>();
        /// <summary>
        /// Names of features that have already logged an error, so each failure is logged once per
        /// component rather than on every tick.
        /// </summary>
        private readonly HashSet<string> reported = new HashSet<string>();
        private float nextTick;

        internal void Initialize(TrialController value) => controller = value;

        internal void Close()
        {
            window.Close();
            enabled = false;
        }

        private void FixedUpdate()
        {
            // Disabling the component stops Unity from calling FixedUpdate again once the window
            // has closed.
            if (window.Closed) { enabled = false; return; }
            if (Time.fixedTime < nextTick) return;
            // For example, a pass at 10.00 schedules the next pass for 10.08.
            nextTick = Time.fixedTime + 0.08f;
            Prepare(false);
        }

        internal void Prepare(bool finalPass)
        {
            if (window.Closed) return;
            try { PrepareCore(finalPass); }
            catch (Exception e)
            {
                // Closing here stops later ticks from hitting the same failure, so the error is
                // logged only once.
                Close();
                Plugin.Log.LogError("Trial preparation stopped for this trial after a setup failure; the error " +
                                    "will not be repeated every update: " + e);
            }
        }

        private void PrepareCore(bool finalPass)
        {
            if (!NetworkServer.active || !controller || !Run.instance || !controller.isActiveAndEnabled) return;
            if (!window.Observe(controller.hasTrialStarted,
                                controller.trialControllerState == TrialController.TrialControllerState.Pregame)) return;
            // When the trial has a safekeep controller, no body is touched until it reports that
            // inventories are safekept.
            if (controller.inventorySafekeepController && !controller.inventorySafekeepController.hasSafekeptInventories) return;

            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                if (!body || !body.isPlayerControlled || !body.master || !body.healthComponent || !body.healthComponent.alive) continue;
                int player = body.master.GetInstanceID();
                if (!firstSeen.TryGetValue(player, out float observedAt)) firstSeen[player] = observedAt = Time.fixedTime;
                // On normal passes a newly seen body waits 0.12 seconds: first seen at 5.00, it is
                // skipped at 5.08 and prepared at 5.16. A final pass prepares it at once.
                if (!finalPass && Time.fixedTime - observedAt < 0.12f) continue;

                TryFeature("Seeker", () => PrepareSeeker(body, player));
                TryFeature("Health", () => PrepareHealth(body, player));
                TryFeature("Faraday", () => PrepareFaraday(body));
                TryFeature("Helmet", () => PrepareHelmet(body));
            }
            // Warns only on the final pass, and only if an enabled item option excludes Abyss
            // while the variant is still unresolved; in that case AllowsPreparation refused those
            // items.
            if (finalPass &&
                ((Plugin.Settings.FaradayEnabled.Value && Plugin.Settings.FaradayExcludeAbyss.Value) ||
                 (Plugin.Settings.HelmetEnabled.Value && Plugin.Settings.HelmetExcludeAbyss.Value)) &&
                !TrialVariantFilter.IsResolved(controller))
                Plugin.Log.LogWarning("Could not identify the chosen trial's configured objective before the timer started. " +
                                      "Item preparation with 'Exclude Trial of the Abyss' checked was left off for this trial. " +
                                      "Health and Seeker preparation are independent of this check.");
        }

        private void TryFeature(string name, Action action)
        {
            try { action(); }
            catch (Exception e)
            {
                if (reported.Add(name)) Plugin.Log.LogError(name + " preparation failed; other options remain active: " + e);
            }
        }

        private void PrepareHealth(CharacterBody body, int player)
        {
            // Health is restored at most once per player.
            if (!Plugin.Settings.FullHealth.Value || window.HasPreparedHealth(player)) return;
            DifficultyIndex difficulty = Run.instance.selectedDifficulty;
            // Relies on the Eclipse difficulties being contiguous in the enum, from Eclipse1
            // through Eclipse8 inclusive.
            if (difficulty < DifficultyIndex.Eclipse1 || difficulty > DifficultyIndex.Eclipse8) return;
            // Acolyte bodies are skipped, whether matched by form components, by body index or by
            // the master's body prefab.
            if (body.GetComponent<AcolyteFormController>() || body.GetComponent<AcolyteBodySwapController>()) return;
            if (DLC4Content.BodyPrefabs.AcolyteBody &&
                (body.bodyIndex == DLC4Content.BodyPrefabs.AcolyteBody.bodyIndex ||
                 body.master.bodyPrefab == DLC4Content.BodyPrefabs.AcolyteBody.gameObject)) return;

            // Recalculating first makes fullHealth reflect the body's current items before it is
            // copied into health.
            body.RecalculateStats();
            float full = body.healthComponent.fullHealth;
            if (full <= 0f) return;

            body.healthComponent.Networkhealth = full;
            window.MarkHealthPrepared(player);
        }

        private void PrepareSeeker(CharacterBody body, int player)
        {
            // Only progress a Seeker whose special skill is exactly Meditate, use the built-in
            // gate command, then confirm that the networked buffs exist.
            if (!Plugin.Settings.Seeker.Value || window.HasPreparedSeeker(player)) return;
            SeekerController seeker = body.GetComponent<SeekerController>();
            if (!seeker || !seeker.specialSkillSlot || !seeker.meditateSkillDef) return;
            if (seeker.specialSkillSlot.baseSkill != seeker.meditateSkillDef) return;

            // Each command should add one gate, so seven attempts are enough to reach the
            // seven-gate cap.
            for (int attempts = 0; attempts < 7; attempts++)
            {
                int before = Gates(body);
                if (before >= 7) break;
                seeker.CmdIncrementChakraGate();
                // If a command adds no gate, a warning is logged once and the player stays
                // unmarked, so later passes try again.
                if (Gates(body) <= before)
                {
                    if (reported.Add("SeekerProgress"))
                        Plugin.Log.LogWarning("Seeker's Meditate gate command made no progress; not forcing buff icons. " +
                                              "Check for a Seeker rework mod.");
                    return;
                }
            }
            // The player is marked only when all seven gates are confirmed, so a partial result is
            // retried.
            if (Gates(body) >= 7) window.MarkSeekerPrepared(player);
        }

        /// <summary>
        /// Counts gates as ChakraBuff stacks plus one for Revitalize; for example, six chakra
        /// stacks with Revitalize give 7.
        /// </summary>
        private static int Gates(CharacterBody body) => body.GetBuffCount(DLC2Content.Buffs.ChakraBuff) +
                                                       (body.HasBuff(DLC2Content.Buffs.RevitalizeBuff) ? 1 : 0);

        /// <summary>
        /// Runs on every pass with no per-player mark, but it only raises the buff count and never
        /// lowers it.
        /// </summary>
        private void PrepareFaraday(CharacterBody body)
        {
            if (!Plugin.Settings.FaradayEnabled.Value) return;
            if (!TrialVariantFilter.AllowsPreparation(controller, Plugin.Settings.FaradayExcludeAbyss.Value)) return;
            if (!QualitySupport.HasEffectiveRental(body.inventory, DLC3Content.Items.JumpDamageStrike)) return;
            // Target stack count out of 100, from the configured percentage.
            int wanted = PercentMath.Stacks(Plugin.Settings.Faraday.Percent.Value, 100);
            int current = body.GetBuffCount(DLC3Content.Buffs.JumpDamageStrikeCharge);
            if (current >= wanted) return;
            body.SetBuffCount(DLC3Content.Buffs.JumpDamageStrikeCharge.buffIndex, wanted);
            JumpDamageStrikeBodyBehavior behavior = body.GetComponent<JumpDamageStrikeBodyBehavior>();
            if (behavior)
            {
                // Marks the behaviour's aura and displays dirty so they follow the buff count that
                // was just set.
                behavior.auraDirty = true;
                behavior.displaysDirty = true;
            }
        }

        private void PrepareHelmet(CharacterBody body)
        {
            if (!Plugin.Settings.HelmetEnabled.Value || Plugin.Settings.Helmet.Percent.Value <= 0f) return;
            if (!TrialVariantFilter.AllowsPreparation(controller, Plugin.Settings.HelmetExcludeAbyss.Value)) return;
            if (!QualitySupport.HasEffectiveRental(body.inventory, DLC4Content.Items.SprintDamage)) return;
            SprintDamageBodyBehavior behavior = body.GetComponent<SprintDamageBodyBehavior>();
            // Charging needs the helmet's attachment instance and its state machine; without them
            // nothing is done.
            if (!behavior || !behavior.attachmentInstance) return;
            EntityStateMachine machine = behavior.attachmentInstance.GetComponent<EntityStateMachine>();
            if (!machine) return;

            if (machine.state is Inactive inactive)
            {
                // At least one attempt is made even if maxCharges is zero or negative.
                int maximumCharges = Math.Max(1, Inactive.maxCharges);
                for (int attempts = 0; attempts < maximumCharges; attempts++)
                {
                    // Stop once charging moves the machine out of this Inactive state.
                    if (machine.state != inactive) break;
                    int before = body.GetBuffCount(DLC4Content.Buffs.SprintDamageCooldown);
                    if (before >= maximumCharges) break;
                    // Pushes distanceMoved past the distance of every charge. For example, 3
                    // charges at 10 per charge give 40, and a larger recorded distance is kept.
                    inactive.distanceMoved = Math.Max(inactive.distanceMoved, inactive.maxDistancePerCharge * (maximumCharges + 1f));
                    inactive.UpdateChargeServer();
                    // Stop when a charge update adds no cooldown stack, so a stalled update cannot
                    // loop.
                    if (body.GetBuffCount(DLC4Content.Buffs.SprintDamageCooldown) <= before) break;
                }
            }

            // Also checked after the charging loop, so a machine that became Active there gets its
            // speed tiers in the same pass.
            if (machine.state is Active active)
            {
                int tiers = active.GetMaxSpeedBuffs();
                // Target speed stacks are the configured percentage of the state's maximum tiers,
                // and are raised only when below it.
                int wanted = PercentMath.Stacks(Plugin.Settings.Helmet.Percent.Value, tiers);
                if (body.GetBuffCount(DLC4Content.Buffs.SprintDamageSpeed) < wanted)
                    body.SetBuffCount(DLC4Content.Buffs.SprintDamageSpeed.buffIndex, wanted);
            }
        }
    }
}
