/*
 * Sets every food item's duration to a configurable number of minutes chosen by the furthest
 * defeated boss, and can turn off potency decay. Update polls once per real second and reads the
 * boss global keys through CurrentMinutes. When the ObjectDB, the duration or the AffectPlatters
 * setting has changed, Apply rewrites m_foodBurnTime on each food's shared item data and records
 * each value it first saw so platters can be put back. Update and Apply fill CurrentSeconds and
 * PlatterNames, which the EatFood prefix reads. A transpiler swaps the constant decay exponent in
 * UpdateFood for a call that reads DisableFoodDecay.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Utils;
using System.Collections.Generic;
using System.Reflection.Emit;
using UnityEngine;

namespace BossProgressFoodDuration
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.ClientMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.bossprogressfoodduration";
        public const string PluginName = "BossProgressFoodDuration";
        public const string PluginVersion = "1.0.0";

        internal static ConfigEntry<bool> DisableFoodDecay;
        internal static ConfigEntry<bool> AffectPlatters;
        private bool _appliedAffectPlatters;
        private ConfigEntry<float> _baseMinutes;
        private readonly List<ConfigEntry<float>> _bossMinutes = new List<ConfigEntry<float>>();
        internal static float CurrentSeconds;
        private ObjectDB _appliedDb;
        /// <summary>
        /// Starts at -1, which no computed duration can equal, since the configured range gives at
        /// least 60 seconds.
        /// </summary>
        private float _appliedSeconds = -1;
        /// <summary>
        /// Unscaled time at which Update may poll again.
        /// </summary>
        private float _nextCheck;

        private static readonly string[] BossKeys = { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass",
            "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader" };
        private static readonly string[] BossNames = { "Eikthyr", "Elder", "Bonemass", "Moder", "Yagluth", "Queen", "Fader" };

        // Platter prefabs keep their vanilla duration unless AffectPlatters is on
        internal static readonly HashSet<string> PlatterNames = new HashSet<string>();
        private static readonly HashSet<string> PlatterPrefabs = new HashSet<string>
        {
            "FeastMeadows", "FeastBlackforest", "FeastSwamps", "FeastMountains", "FeastPlains",
            "FeastOceans", "FeastMistlands", "FeastAshlands", "FeastDeepNorth"
        };
        /// <summary>
        /// Keyed by the shared data instance and filled only the first time Apply sees it, before
        /// overwriting it. This lets platters get their first-seen duration back after
        /// AffectPlatters is switched off again.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, float> OriginalSeconds = new Dictionary<ItemDrop.ItemData.SharedData, float>();

        private void Awake()
        {
            _baseMinutes = Bind("BaseMinutes", 20f, "Food duration (minutes) before any Forsaken has been defeated.", 100);
            // Each boss adds 5 minutes to the previous default, capped at 50: 25, 30, 35, 40, 45,
            // 50, and 50 again for Fader. The order values 99 down to 93 place these settings
            // after BaseMinutes (100).
            float minutes = 20f;
            for (int i = 0; i < BossNames.Length; i++)
            {
                minutes = Mathf.Min(minutes + 5f, 50f);
                _bossMinutes.Add(Bind("After" + BossNames[i], minutes, "Food duration (minutes) once " + BossNames[i] + " has been defeated. If several bosses are defeated, the furthest one in progression order decides.", 99 - i));
            }
            DisableFoodDecay = Config.Bind("FoodDecay", "DisableFoodDecay", false, new ConfigDescription(
                "Off = vanilla: eaten food loses potency (your max health/stamina shrink) as its time runs down.\nOn = no decay: food gives its full bonus until its time runs out, then disappears.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true, Order = 110 }));
            AffectPlatters = Config.Bind("FoodDuration", "AffectPlatters", false, new ConfigDescription(
                "Off = vanilla: platters (Whole Roasted Meadow Boar, Black Forest Buffet Platter, ...) keep their own long duration.\nOn = platters are set to the same duration as every other food.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true, Order = 92 }));
            new Harmony(PluginGUID).PatchAll();
            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded");
        }

        private ConfigEntry<float> Bind(string key, float value, string description, int order)
        {
            return Config.Bind("FoodDuration", key, value, new ConfigDescription(
                description, new AcceptableValueRange<float>(1f, 600f),
                new ConfigurationManagerAttributes { IsAdminOnly = true, Order = order }));
        }

        private void Update()
        {
            // Unscaled time keeps the one-second poll running while game time is paused or slowed.
            if (Time.unscaledTime < _nextCheck)
            {
                return;
            }
            _nextCheck = Time.unscaledTime + 1f;
            ObjectDB db = ObjectDB.instance;
            // Waits until the item database is filled and the zone system exists, because
            // CurrentMinutes reads global keys from it.
            if (db == null || db.m_items.Count == 0 || ZoneSystem.instance == null)
            {
                return;
            }
            float seconds = CurrentMinutes() * 60f;
            CurrentSeconds = seconds;
            // Comparing the ObjectDB reference catches a reloaded database, whose fresh items
            // would otherwise keep their own durations.
            if (db == _appliedDb && Mathf.Approximately(seconds, _appliedSeconds) && AffectPlatters.Value == _appliedAffectPlatters)
            {
                return;
            }
            int changed = Apply(db, seconds);
            _appliedDb = db;
            _appliedSeconds = seconds;
            _appliedAffectPlatters = AffectPlatters.Value;
            Logger.LogInfo("Set " + changed + " food items to " + (seconds / 60f).ToString("0.#") + " minutes");
        }

        private float CurrentMinutes()
        {
            // A later index overrides an earlier one, so the furthest boss in BossKeys order wins
            // whatever order the kills happened in. For example, with Eikthyr and Bonemass
            // defeated the result is AfterBonemass, 35 by default.
            float result = _baseMinutes.Value;
            for (int i = 0; i < BossKeys.Length; i++)
            {
                if (ZoneSystem.instance.GetGlobalKey(BossKeys[i]))
                {
                    result = _bossMinutes[i].Value;
                }
            }
            return result;
        }

        internal static bool IsFood(ItemDrop.ItemData.SharedData shared)
        {
            // An item counts as food only if it gives health, stamina or eitr and also has a
            // positive burn time.
            return (shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f)
                && shared.m_foodBurnTime > 0f;
        }

        private int Apply(ObjectDB db, float seconds)
        {
            int changed = 0;
            List<string> leftAlone = new List<string>();
            foreach (GameObject go in db.m_items)
            {
                ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    continue;
                }
                ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                if (!IsFood(shared))
                {
                    continue;
                }
                // Later calls find the stored value, so a duration this plugin already overwrote
                // is never mistaken for the original.
                if (!OriginalSeconds.TryGetValue(shared, out float original))
                {
                    original = shared.m_foodBurnTime;
                    OriginalSeconds[shared] = original;
                }
                // Platters are matched by prefab name, but their shared m_name is recorded because
                // the EatFood prefix only has the item data.
                if (PlatterPrefabs.Contains(go.name))
                {
                    PlatterNames.Add(shared.m_name);
                    if (!AffectPlatters.Value)
                    {
                        // Restoring the original also undoes a duration set while AffectPlatters
                        // was on.
                        shared.m_foodBurnTime = original;
                        leftAlone.Add(go.name + " (" + (original / 60f).ToString("0.#") + " min)");
                        continue;
                    }
                }
                shared.m_foodBurnTime = seconds;
                // Counts only items set to the new duration; platters left alone are logged
                // separately.
                changed++;
            }
            if (leftAlone.Count > 0)
            {
                Logger.LogInfo("Left platters at vanilla duration: " + string.Join(", ", leftAlone));
            }
            return changed;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.EatFood))]
    internal static class Player_EatFood_Patch
    {
        /// <summary>
        /// Runs before the game handles eating and stamps the current duration on the eaten item's
        /// shared data. CurrentSeconds stays 0 until Update has computed a duration, so nothing
        /// changes before then. Platters are skipped by their recorded m_name unless AffectPlatters
        /// is on.
        /// </summary>
        private static void Prefix(ItemDrop.ItemData item)
        {
            if (Plugin.CurrentSeconds > 0f && item != null && item.m_shared != null && Plugin.IsFood(item.m_shared)
                && (Plugin.AffectPlatters.Value || !Plugin.PlatterNames.Contains(item.m_shared.m_name)))
            {
                item.m_shared.m_foodBurnTime = Plugin.CurrentSeconds;
            }
        }
    }

    // Replaces the 0.3 food decay exponent in UpdateFood with DecayExponent(),
    // which returns 0 when DisableFoodDecay is on so potency never decays
    [HarmonyPatch(typeof(Player), nameof(Player.UpdateFood))]
    internal static class Player_UpdateFood_Patch
    {
        internal static float DecayExponent()
        {
            return Plugin.DisableFoodDecay.Value ? 0f : 0.3f;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            bool replaced = false;
            foreach (CodeInstruction instruction in instructions)
            {
                // The literal is compared approximately because it is a float. Every matching
                // ldc.r4 in the method is replaced, not only the first. The call pushes one float
                // just as the constant did, so the IL stack stays balanced.
                if (instruction.opcode == OpCodes.Ldc_R4 && instruction.operand is float value
                    && Mathf.Approximately(value, 0.3f))
                {
                    replaced = true;
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Player_UpdateFood_Patch), nameof(DecayExponent)));
                    continue;
                }
                yield return instruction;
            }
            if (!replaced)
            {
                Debug.LogWarning("[" + Plugin.PluginName + "] Could not find the food decay exponent; DisableFoodDecay will have no effect.");
            }
        }
    }
}
