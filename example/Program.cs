// The start: does the host's part. It loads the plug-in as BepInEx would, opens a small world and runs frames.
using System;
using System.Threading;
using BossProgressFoodDuration;
using UnityEngine;

// Frames sends Update only to this object, so the plug-in must sit on it.
GameObject host = new GameObject("BepInEx_Manager");
host.AddComponent<Plugin>();

// AddComponent runs Awake, which sets ObjectDB.instance before any items are added.
ObjectDB db = new GameObject("_GameMain").AddComponent<ObjectDB>();
// Builds one item prefab, registers it in the database and returns its shared data; the name
// becomes, for example, "$item_cookedmeat".
ItemDrop.ItemData.SharedData Item(string prefab, float health, float stamina, float seconds)
{
    GameObject go = new GameObject(prefab);
    ItemDrop.ItemData.SharedData shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
    shared.m_name = "$item_" + prefab.ToLowerInvariant();
    shared.m_food = health;
    shared.m_foodStamina = stamina;
    shared.m_foodBurnTime = seconds;
    db.m_items.Add(go);
    return shared;
}
Item("CookedMeat", 30, 10, 1200);
Item("Raspberry", 0, 20, 600);
Item("FeastMeadows", 35, 35, 3000);
// Wood has no bonus and no burn time; the tests expect such an item to keep 0.
Item("Wood", 0, 0, 0);
ZoneSystem zone = new GameObject("_ZoneCtrl").AddComponent<ZoneSystem>();
Player player = new GameObject("Player").AddComponent<Player>();

// Sends Update every 50 ms until the real-time deadline; 1.2 s covers at least one once-a-second
// check.
void Frames(double seconds)
{
    DateTime end = DateTime.UtcNow.AddSeconds(seconds);
    while (DateTime.UtcNow < end)
    {
        host.SendMessage("Update");
        Thread.Sleep(50);
    }
}
void Durations()
{
    foreach (GameObject go in db.m_items)
    {
        // Burn time is in seconds, so 1200 prints as 20 min.
        Console.WriteLine("  " + go.name + ": " + go.GetComponent<ItemDrop>().m_itemData.m_shared.m_foodBurnTime / 60f + " min");
    }
}

Frames(1.2);
Durations();
Console.WriteLine("Bonemass is defeated.");
zone.SetGlobalKey("defeated_bonemass");
Frames(1.2);
Durations();

player.EatFood(db.m_items[0].GetComponent<ItemDrop>().m_itemData);
// If CookedMeat was eaten at 2100 s, 1200 s are left after 900 s, so the bonus is scaled by
// (1200/2100)^0.3 ≈ 0.85, giving health about 25.4.
player.UpdateFood(15 * 60);
Player.Food food = player.m_foods[0];
Console.WriteLine("CookedMeat eaten, 15 minutes later: " + food.m_time / 60f + " min left, health +" + food.m_health.ToString("0.#") + ", stamina +" + food.m_stamina.ToString("0.#"));
