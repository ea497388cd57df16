using System;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BossProgressFoodDuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Utils;
using UnityEngine;
using Xunit;
using SharedData = ItemDrop.ItemData.SharedData;

// One plug-in, loaded as the start loads it, is shared by all tests, which run one after another.
public class PluginTests
{
    /// <summary>
    /// Static fields initialise in textual order, so Log and Host exist before LoadLog calls Load;
    /// moving LoadLog above them would make Load use null.
    /// </summary>
    private static readonly StringWriter Log = new StringWriter();
    private static readonly GameObject Host = new GameObject("BepInEx_Manager");
    private static readonly string LoadLog = Load();

    private static string Load()
    {
        // This redirects every later Console write for the whole process, including the stub
        // loggers, so Pass and LoadLog can read what the plug-in printed.
        Console.SetOut(Log);
        Host.AddComponent<Plugin>();
        return Log.ToString();
    }

    /// <summary>
    /// Bind returns the entry the plug-in already bound under that section and key, so tests read
    /// and set its live value; a misspelt key would instead get a new entry with default(T) and no
    /// description.
    /// </summary>
    private static ConfigEntry<T> Setting<T>(string section, string key) =>
        Host.GetComponent<Plugin>().Config.Bind(section, key, default(T), null);

    // A new item database and world; each item is (prefab, health, stamina, eitr, seconds).
    private static SharedData[] World(params (string, float, float, float, float)[] items)
    {
        // The Awake methods replace ObjectDB.instance and ZoneSystem.instance, so global keys and
        // items from earlier tests no longer count.
        ObjectDB db = new GameObject("_GameMain").AddComponent<ObjectDB>();
        new GameObject("_ZoneCtrl").AddComponent<ZoneSystem>();
        SharedData[] shared = new SharedData[items.Length];
        for (int i = 0; i < items.Length; i++)
        {
            GameObject go = new GameObject(items[i].Item1);
            shared[i] = go.AddComponent<ItemDrop>().m_itemData.m_shared;
            (shared[i].m_name, shared[i].m_food, shared[i].m_foodStamina, shared[i].m_foodEitr, shared[i].m_foodBurnTime) = items[i];
            db.m_items.Add(go);
        }
        return shared;
    }

    // Waits out the plug-in's once-a-second check, then runs a frame; gives what the frame logged.
    private static string Pass()
    {
        // The 50 ms margin is needed because the stub's Time.unscaledTime is a real stopwatch and
        // only real waiting advances it.
        Thread.Sleep(1050);
        // Clearing the log keeps earlier output out of the result, so a frame that logs nothing
        // returns "".
        Log.GetStringBuilder().Clear();
        Host.SendMessage("Update");
        return Log.ToString();
    }

    private static void AssertAdminOnly(ConfigDescription description, int order)
    {
        // The first tag must be ConfigurationManagerAttributes, or the cast throws.
        ConfigurationManagerAttributes attributes = (ConfigurationManagerAttributes)description.Tags[0];
        Assert.Equal((true, order), (attributes.IsAdminOnly, attributes.Order));
    }

    [Fact]
    public void LoadBindsSettingsAndPatchesTheGame()
    {
        Assert.Contains("BossProgressFoodDuration 1.0.0 loaded", LoadLog);
        string[] keys = { "BaseMinutes", "AfterEikthyr", "AfterElder", "AfterBonemass", "AfterModer", "AfterYagluth", "AfterQueen", "AfterFader" };
        // The orders asserted below run from 100 for BaseMinutes down to 93 for AfterFader;
        // AffectPlatters follows at 92 and DisableFoodDecay has 110.
        float[] minutes = { 20, 25, 30, 35, 40, 45, 50, 50 };
        for (int i = 0; i < keys.Length; i++)
        {
            ConfigEntry<float> entry = Setting<float>("FoodDuration", keys[i]);
            Assert.Equal(minutes[i], entry.Value);
            AcceptableValueRange<float> range = (AcceptableValueRange<float>)entry.Description.AcceptableValues;
            Assert.Equal((1f, 600f), (range.MinValue, range.MaxValue));
            AssertAdminOnly(entry.Description, 100 - i);
        }
        ConfigEntry<bool> affectPlatters = Setting<bool>("FoodDuration", "AffectPlatters"), disableFoodDecay = Setting<bool>("FoodDecay", "DisableFoodDecay");
        Assert.False(affectPlatters.Value || disableFoodDecay.Value);
        AssertAdminOnly(affectPlatters.Description, 92);
        AssertAdminOnly(disableFoodDecay.Description, 110);
        // Each patched method must carry exactly one patch of the named kind.
        Assert.Single(Harmony.GetPatchInfo(typeof(Player).GetMethod("EatFood")).Prefixes);
        Assert.Single(Harmony.GetPatchInfo(typeof(Player).GetMethod("UpdateFood")).Transpilers);
    }

    [Fact]
    public void DeclaresTheClientVersionCheckToJotunn()
    {
        NetworkCompatibilityAttribute compatibility = typeof(Plugin).GetCustomAttribute<NetworkCompatibilityAttribute>();
        Assert.Equal((CompatibilityLevel.ClientMustHaveMod, VersionStrictness.Minor), (compatibility.EnforceModOnClients, compatibility.EnforceSameVersion));
        Assert.Equal(Jotunn.Main.ModGuid, typeof(Plugin).GetCustomAttribute<BepInDependency>().DependencyGUID);
    }

    [Fact]
    public void FoodDurationFollowsTheFurthestBossDefeated()
    {
        // With no boss key set, BaseMinutes (20) applies, so 1200 s becomes 20 × 60 = 1200 s;
        // Wood, with no bonus and no burn time, is not counted.
        SharedData[] items = World(("CookedMeat", 30, 10, 0, 1200), ("Wood", 0, 0, 0, 0));
        Assert.Contains("Set 1 food items to 20 minutes", Pass());
        Assert.Equal(20 * 60, items[0].m_foodBurnTime);
        ZoneSystem.instance.SetGlobalKey("defeated_bonemass");
        Assert.Contains("Set 1 food items to 35 minutes", Pass());
        Assert.Equal(35 * 60, items[0].m_foodBurnTime);
        Assert.Equal(0, items[1].m_foodBurnTime);
        // A further pass with nothing changed must log nothing at all.
        Assert.Equal("", Pass());
    }

    [Fact]
    public void FurthestBossWinsAndChangedMinutesApplyOnTheNextPass()
    {
        SharedData[] items = World(("CookedMeat", 30, 10, 0, 1200));
        // Keys are set out of order, yet the queen's key must win and give AfterQueen's 50
        // minutes, which is 3000 s.
        ZoneSystem.instance.SetGlobalKey("defeated_queen");
        ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
        ZoneSystem.instance.SetGlobalKey("defeated_gdking");
        Pass();
        Assert.Equal(50 * 60, items[0].m_foodBurnTime);
        ConfigEntry<float> afterQueen = Setting<float>("FoodDuration", "AfterQueen");
        afterQueen.Value = 10;
        Pass();
        // The setting is restored before the assertion, so a failing check cannot leave 10 minutes
        // in place for later tests.
        afterQueen.Value = 50;
        Assert.Equal(10 * 60, items[0].m_foodBurnTime);
    }

    [Fact]
    public void OnlyItemsWithABonusAndABurnTimeAreFood()
    {
        // A bonus of any one kind (stamina for Raspberry, eitr for Sap) plus a burn time makes
        // food, so 600 s becomes 1200 s; Stone has no bonus and Resin no burn time, so both keep
        // their values.
        SharedData[] items = World(("Raspberry", 0, 20, 0, 600), ("Sap", 0, 0, 30, 600), ("Stone", 0, 0, 0, 600), ("Resin", 10, 0, 0, 0));
        Assert.Contains("Set 2 food items to 20 minutes", Pass());
        Assert.Equal(new[] { 1200f, 1200f, 600f, 0f }, Array.ConvertAll(items, s => s.m_foodBurnTime));
    }

    [Fact]
    public void PlattersKeepTheirOwnDurationUnlessAffectPlatters()
    {
        SharedData[] items = World(("FeastMeadows", 35, 35, 0, 3000));
        // The 3000 s platter is reported as 50 min and left unchanged.
        Assert.Contains("Left platters at vanilla duration: FeastMeadows (50 min)", Pass());
        Assert.Equal(3000, items[0].m_foodBurnTime);
        ConfigEntry<bool> affectPlatters = Setting<bool>("FoodDuration", "AffectPlatters");
        affectPlatters.Value = true;
        Pass();
        Assert.Equal(1200, items[0].m_foodBurnTime);
        affectPlatters.Value = false;
        // Turning the setting off must bring back the platter's own 3000 s, not keep the 1200 s it
        // was just set to.
        Pass();
        Assert.Equal(3000, items[0].m_foodBurnTime);
    }

    [Fact]
    public void EatenFoodGetsTheCurrentDurationAndPlattersTheirOwn()
    {
        World(("FeastMeadows", 35, 35, 0, 3000));
        Pass();
        Player player = new GameObject("Player").AddComponent<Player>();
        // This item is not in the database and says 1500 s, yet eating it must give the current
        // 1200 s; the platter keeps 3000 s.
        ItemDrop.ItemData meat = new ItemDrop.ItemData { m_shared = { m_name = "CookedMeat", m_food = 30, m_foodBurnTime = 1500 } };
        ItemDrop.ItemData feast = new ItemDrop.ItemData { m_shared = { m_name = "FeastMeadows", m_food = 35, m_foodBurnTime = 3000 } };
        player.EatFood(meat);
        player.EatFood(feast);
        Assert.Equal(1200, player.m_foods[0].m_time);
        Assert.Equal(3000, player.m_foods[1].m_time);
    }

    [Fact]
    public void DisableFoodDecayKeepsTheFullBonus()
    {
        World(("CookedMeat", 30, 10, 0, 1200));
        Pass();
        Player player = new GameObject("Player").AddComponent<Player>();
        ConfigEntry<bool> disableFoodDecay = Setting<bool>("FoodDecay", "DisableFoodDecay");
        disableFoodDecay.Value = true;
        // This database item already had its burn time set to 1200 s by the Pass above.
        player.EatFood(ObjectDB.instance.m_items[0].GetComponent<ItemDrop>().m_itemData);
        player.UpdateFood(600);
        Assert.Equal(30, player.m_foods[0].m_health);
        disableFoodDecay.Value = false;
        player.UpdateFood(0);
        // With decay back on, 600 of 1200 s remain, so health is 30 × 0.5^0.3 ≈ 24.37, compared to
        // three decimals.
        Assert.Equal(30 * MathF.Pow(0.5f, 0.3f), player.m_foods[0].m_health, 3);
    }
}
