// Stand-in for the game's own classes (Valheim), in the global namespace as the game has them: the item
// database, the world's global keys, items and the player's food, with only what the plug-in and the start call.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake()
    {
        instance = this;
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private readonly HashSet<string> _globalKeys = new HashSet<string>();

    private void Awake()
    {
        instance = this;
    }

    public bool GetGlobalKey(string name) => _globalKeys.Contains(name);

    public void SetGlobalKey(string name) => _globalKeys.Add(name);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        public class SharedData
        {
            public string m_name;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
        }
    }
}

public class Player : MonoBehaviour
{
    public List<Food> m_foods = new List<Food>();

    public class Food
    {
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
    }

    // Not inlined, so that a caller compiled before the plug-in's patches still reaches them.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EatFood(ItemDrop.ItemData item)
    {
        m_foods.Add(new Food { m_item = item, m_time = item.m_shared.m_foodBurnTime, m_health = item.m_shared.m_food, m_stamina = item.m_shared.m_foodStamina });
    }

    // A food's bonus shrinks with the time it has left, by the power 0.3; it is gone when its time runs out.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFood(float dt)
    {
        m_foods.RemoveAll(food => (food.m_time -= dt) <= 0f);
        foreach (Food food in m_foods)
        {
            float potency = Mathf.Pow(food.m_time / food.m_item.m_shared.m_foodBurnTime, 0.3f);
            food.m_health = food.m_item.m_shared.m_food * potency;
            food.m_stamina = food.m_item.m_shared.m_foodStamina * potency;
        }
    }
}
