// Stand-in for the game (RoR2, its entity states and its generated On.RoR2 hook assembly): plain
// classes with the members the plugin calls and the few rules it relies on. Not the game.
using System;
using System.Collections.Generic;
using EntityStates;
using UnityEngine;
using UnityEngine.Events;

namespace RoR2
{
    public enum DifficultyIndex { Easy, Normal, Hard, Eclipse1, Eclipse2, Eclipse3, Eclipse4, Eclipse5, Eclipse6, Eclipse7, Eclipse8 }
    public enum ItemIndex { None = -1 }
    public enum BuffIndex { None = -1 }
    public enum BodyIndex { None = -1 }

    public class ItemDef : ScriptableObject { public ItemIndex itemIndex; }
    public class BuffDef : ScriptableObject { public BuffIndex buffIndex; }
    public class SkillDef : ScriptableObject { }
    public class GenericSkill : MonoBehaviour { public SkillDef baseSkill; }

    public class Run : MonoBehaviour
    {
        public static Run instance;
        public DifficultyIndex selectedDifficulty;
        void OnEnable() => instance = this;
        void OnDisable() { if (instance == this) instance = null; }
    }

    public static class DLC2Content
    {
        public static class Buffs
        {
            public static readonly BuffDef ChakraBuff = new BuffDef { buffIndex = (BuffIndex)0 };
            public static readonly BuffDef RevitalizeBuff = new BuffDef { buffIndex = (BuffIndex)1 };
        }
    }

    public static class DLC3Content
    {
        public static class Items { public static readonly ItemDef JumpDamageStrike = new ItemDef { itemIndex = (ItemIndex)0 }; }
        public static class Buffs { public static readonly BuffDef JumpDamageStrikeCharge = new BuffDef { buffIndex = (BuffIndex)2 }; }
    }

    public static class DLC4Content
    {
        public static class Items { public static readonly ItemDef SprintDamage = new ItemDef { itemIndex = (ItemIndex)1 }; }
        public static class Buffs
        {
            public static readonly BuffDef SprintDamageCooldown = new BuffDef { buffIndex = (BuffIndex)3 };
            public static readonly BuffDef SprintDamageSpeed = new BuffDef { buffIndex = (BuffIndex)4 };
        }
        public static class BodyPrefabs
        {
            public static readonly CharacterBody AcolyteBody = Prefab((BodyIndex)0);
            /// <summary>A prefab is no live body, so it is disabled at once.</summary>
            static CharacterBody Prefab(BodyIndex index)
            {
                var body = new GameObject("AcolyteBody").AddComponent<CharacterBody>();
                body.enabled = false;
                body.bodyIndex = index;
                return body;
            }
        }
    }

    public class CharacterMaster : MonoBehaviour { public GameObject bodyPrefab; }
    public class AcolyteFormController : MonoBehaviour { }
    public class AcolyteBodySwapController : MonoBehaviour { }
    public class InventorySafekeepController : MonoBehaviour { public bool hasSafekeptInventories; }
    public class EntityStateMachine : MonoBehaviour { public EntityState state; }

    public class HealthComponent : MonoBehaviour
    {
        public float fullHealth, health;
        public bool alive => health > 0f;
        public float Networkhealth { get => health; set => health = value; }
    }

    public class Inventory : MonoBehaviour
    {
        readonly Dictionary<ItemIndex, (int effective, int rented)> counts = new Dictionary<ItemIndex, (int, int)>();
        /// <summary>For hosts and tests.</summary>
        public void SetItemCount(ItemIndex item, int effective, int rented) => counts[item] = (effective, rented);
        public int GetItemCountEffective(ItemIndex item) => counts.TryGetValue(item, out var count) ? count.effective : 0;
        public int GetItemCountRented(ItemIndex item) => counts.TryGetValue(item, out var count) ? count.rented : 0;
        public int GetItemCountEffective(ItemDef item) => item ? GetItemCountEffective(item.itemIndex) : 0;
        public int GetItemCountRented(ItemDef item) => item ? GetItemCountRented(item.itemIndex) : 0;
    }

    public class CharacterBody : MonoBehaviour
    {
        /// <summary>
        /// readOnlyInstancesList hands out a new array copy on each read. In the game it is a live
        /// read-only view of this list, so bodies added or removed show up in it.
        /// </summary>
        static readonly List<CharacterBody> instances = new List<CharacterBody>();
        /// <summary>The live bodies; a copy, so a body that appears during a walk does not break it.</summary>
        public static IReadOnlyList<CharacterBody> readOnlyInstancesList => instances.ToArray();

        readonly Dictionary<BuffIndex, int> buffs = new Dictionary<BuffIndex, int>();
        public bool isPlayerControlled;
        public CharacterMaster master;
        public BodyIndex bodyIndex = BodyIndex.None;
        public float baseMaxHealth = 100f;
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public Inventory inventory => master ? master.GetComponent<Inventory>() : null;

        void OnEnable() => instances.Add(this);
        void OnDisable() => instances.Remove(this);

        public int GetBuffCount(BuffDef buff) => buff && buffs.TryGetValue(buff.buffIndex, out var count) ? count : 0;
        public bool HasBuff(BuffDef buff) => GetBuffCount(buff) > 0;
        /// <summary>
        /// This only stores the count, floored at zero; in the game, setting a buff count also
        /// marks the body's stats for recalculation. RecalculateStats below sets full health to
        /// base health alone, where the game also adds level and item bonuses.
        /// </summary>
        public void SetBuffCount(BuffIndex buff, int count) => buffs[buff] = Math.Max(0, count);
        /// <summary>Full health comes from the body's own base health.</summary>
        public void RecalculateStats() { if (healthComponent) healthComponent.fullHealth = baseMaxHealth; }
    }

    public class SeekerController : MonoBehaviour
    {
        public GenericSkill specialSkillSlot;
        public SkillDef meditateSkillDef;

        /// <summary>One gate more on its body: Tranquility up to 6, then Saving Grace. Virtual so a
        /// host can stand in for a mod that changes it.</summary>
        public virtual void CmdIncrementChakraGate()
        {
            var body = GetComponent<CharacterBody>();
            int tranquility = body.GetBuffCount(DLC2Content.Buffs.ChakraBuff);
            if (tranquility < 6) body.SetBuffCount(DLC2Content.Buffs.ChakraBuff.buffIndex, tranquility + 1);
            else body.SetBuffCount(DLC2Content.Buffs.RevitalizeBuff.buffIndex, 1);
        }
    }

    public class QuestStarter : MonoBehaviour { public Type quest; }

    public class TrialVariantEventRelay : MonoBehaviour
    {
        public bool chosen;
        public UnityEvent onVariantBegin = new UnityEvent(), prepareSceneForVariant = new UnityEvent();
    }

    public class TrialController : MonoBehaviour
    {
        public enum TrialControllerState { Pregame, Active, Finished }

        /// <summary>Raised when a controller is enabled, and when it is disabled or destroyed.</summary>
        public static event Action<TrialController> onInstanceDiscovered, onInstanceLost;

        public bool hasTrialStarted;
        public TrialControllerState trialControllerState;
        public InventorySafekeepController inventorySafekeepController;
        public TrialVariantEventRelay[] trialVariants;
        public int NetworkvariantIndex;

        void OnEnable() => onInstanceDiscovered?.Invoke(this);
        void OnDisable() => onInstanceLost?.Invoke(this);

        /// <summary>Runs the On.RoR2.TrialController.BeginTrial hooks around its own body.</summary>
        public void BeginTrial() => On.RoR2.TrialController.Run(this, self =>
        {
            self.hasTrialStarted = true;
            self.trialControllerState = TrialControllerState.Active;
        });
    }
}

namespace RoR2.Quests.TrialQuests
{
    public class BaseTrialQuest { }
    /// <summary>The Trial of the Abyss quest.</summary>
    public class TrialQuestSurvivorMonstersOffMap : BaseTrialQuest { }
}

namespace RoR2.Items
{
    public class JumpDamageStrikeBodyBehavior : MonoBehaviour { public bool auraDirty, displaysDirty; }
    public class SprintDamageBodyBehavior : MonoBehaviour { public GameObject attachmentInstance; }
}

namespace EntityStates
{
    public class EntityState { public RoR2.CharacterBody characterBody; }
}

namespace EntityStates.SprintDamage
{
    using RoR2;

    /// <summary>The helmet while not sprinting: distance moved turns into charges.</summary>
    public class Inactive : EntityState
    {
        public static int maxCharges = 3;
        public float maxDistancePerCharge = 10f;
        public float distanceMoved;

        /// <summary>One charge stack for each full distance step, up to maxCharges.</summary>
        public void UpdateChargeServer()
        {
            int charges = characterBody.GetBuffCount(DLC4Content.Buffs.SprintDamageCooldown);
            if (charges >= maxCharges || distanceMoved < maxDistancePerCharge) return;
            distanceMoved -= maxDistancePerCharge;
            characterBody.SetBuffCount(DLC4Content.Buffs.SprintDamageCooldown.buffIndex, charges + 1);
        }
    }

    /// <summary>The helmet while sprinting.</summary>
    public class Active : EntityState
    {
        public static int speedBuffsPerHelmet = 5;
        public int GetMaxSpeedBuffs() => speedBuffsPerHelmet * characterBody.inventory.GetItemCountEffective(DLC4Content.Items.SprintDamage);
    }
}

namespace On.RoR2
{
    public static class TrialController
    {
        public delegate void orig_BeginTrial(global::RoR2.TrialController self);
        public delegate void hook_BeginTrial(orig_BeginTrial orig, global::RoR2.TrialController self);

        static readonly List<hook_BeginTrial> hooks = new List<hook_BeginTrial>();
        public static event hook_BeginTrial BeginTrial { add => hooks.Add(value); remove => hooks.Remove(value); }

        /// <summary>The hook added last runs first; each gets the next as orig.</summary>
        internal static void Run(global::RoR2.TrialController self, orig_BeginTrial body)
        {
            foreach (var hook in hooks.ToArray()) { var next = body; body = target => hook(next, target); }
            body(self);
        }
    }
}
