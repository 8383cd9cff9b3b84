/*
 * Sorts the trial a TrialController has chosen into Abyss, another trial or unresolved, by reading
 * the QuestStarter targets wired into the chosen variant's persistent UnityEvent listeners. An
 * option that excludes Abyss passes only for a resolved non-Abyss trial.
 */
using RoR2;
using UnityEngine.Events;

namespace WinnowingTrialPrep
{
    internal static class TrialVariantFilter
    {
        /// <summary>
        /// Unresolved is the default whenever the data cannot identify a chosen trial.
        /// </summary>
        private enum Variant { Unresolved, Other, Abyss }

        // A preparation choice is allowed unless the same resolved variant decision
        // rejects it. If Winnowing's event data cannot identify a chosen trial, a
        // prepared item could bypass Abyss; no such choice is allowed for that trial.
        internal static bool AllowsPreparation(TrialController controller, bool excludeAbyss) =>
            !excludeAbyss || Classify(controller) == Variant.Other;

        internal static bool IsResolved(TrialController controller) => Classify(controller) != Variant.Unresolved;

        private static Variant Classify(TrialController controller)
        {
            if (!controller || controller.trialVariants == null) return Variant.Unresolved;
            int index = controller.NetworkvariantIndex;
            // An index outside the variant array, or a variant that is not marked chosen, leaves
            // the trial unresolved.
            if (index < 0 || index >= controller.trialVariants.Length) return Variant.Unresolved;
            TrialVariantEventRelay variant = controller.trialVariants[index];
            if (!variant || !variant.chosen) return Variant.Unresolved;

            Variant begin = ClassifyEvent(variant.onVariantBegin);
            Variant scene = ClassifyEvent(variant.prepareSceneForVariant);
            // Abyss found in either event outweighs everything else; otherwise either event
            // showing another trial quest is enough to resolve it as Other.
            if (begin == Variant.Abyss || scene == Variant.Abyss) return Variant.Abyss;
            return begin == Variant.Other || scene == Variant.Other ? Variant.Other : Variant.Unresolved;
        }

        private static Variant ClassifyEvent(UnityEventBase events)
        {
            if (events == null) return Variant.Unresolved;
            Variant result = Variant.Unresolved;
            for (int i = 0; i < events.GetPersistentEventCount(); i++)
            {
                // Listeners switched off are skipped, since they would not start their quest.
                if (events.GetPersistentListenerState(i) == UnityEventCallState.Off) continue;
                if (!(events.GetPersistentTarget(i) is QuestStarter starter) || !starter) continue;
                System.Type questType = (System.Type)starter.quest;
                if (questType == null) continue;
                // The Abyss quest is checked first and returns at once; other trial quests only
                // set Other, so an Abyss listener later in the list still wins.
                if (typeof(RoR2.Quests.TrialQuests.TrialQuestSurvivorMonstersOffMap)
                    .IsAssignableFrom(questType)) return Variant.Abyss;
                if (typeof(RoR2.Quests.TrialQuests.BaseTrialQuest).IsAssignableFrom(questType))
                    result = Variant.Other;
            }
            return result;
        }
    }
}
