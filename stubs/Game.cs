// Stand-in for the game's own classes (a host, not served): item database, status effects and a player's food caps.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    // Kept out of line so that the plugin's patches always run.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        public class SharedData
        {
            public string m_description = "";
            public StatusEffect m_consumeStatusEffect;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
        }
    }
}

public class StatusEffect : ScriptableObject
{
    public float m_ttl;
    public string m_tooltip = "";
    public float m_time;

    public int NameHash()
    {
        return name.GetHashCode();
    }

    public float GetRemaningTime()
    {
        return m_ttl - m_time;
    }
}

public class SE_Stats : StatusEffect
{
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
}

public class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public StatusEffect GetStatusEffect(int nameHash)
    {
        return m_statusEffects.Find(se => se.NameHash() == nameHash);
    }

    public void AddStatusEffect(StatusEffect se)
    {
        se.m_time = 0f;
        m_statusEffects.Add(se);
    }

    // Effects leave once their time is up.
    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects)
            se.m_time += dt;
        m_statusEffects.RemoveAll(se => se.m_ttl > 0f && se.m_time > se.m_ttl);
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    public float m_baseHP = 25f;
    public float m_baseStamina = 75f;

    private readonly SEMan m_seman = new SEMan();
    private readonly List<Food> m_foods = new List<Food>();
    private float m_maxHealth;
    private float m_maxStamina;
    private float m_maxEitr;

    public class Food
    {
        public ItemDrop.ItemData m_item;
        public float m_health;
        public float m_stamina;
        public float m_eitr;
    }

    public SEMan GetSEMan()
    {
        return m_seman;
    }

    public List<Food> GetFoods()
    {
        return m_foods;
    }

    public float GetMaxHealth()
    {
        return m_maxHealth;
    }

    public void SetMaxHealth(float health, bool flashBar)
    {
        m_maxHealth = health;
    }

    public float GetMaxStamina()
    {
        return m_maxStamina;
    }

    public void SetMaxStamina(float stamina, bool flashBar)
    {
        m_maxStamina = stamina;
    }

    public float GetMaxEitr()
    {
        return m_maxEitr;
    }

    private void SetMaxEitr(float eitr, bool flashBar)
    {
        m_maxEitr = eitr;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP;
        stamina = m_baseStamina;
        eitr = 0f;
        foreach (Food food in m_foods)
        {
            hp += food.m_health;
            stamina += food.m_stamina;
            eitr += food.m_eitr;
        }
    }

    // The caps are set from the food totals only when forced, as when a food was just eaten.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFood(float dt, bool forceUpdate)
    {
        // Here an unforced call does nothing; the game's UpdateFood also runs a one-second tick
        // that burns down each food and recomputes its values.
        if (!forceUpdate) return;
        GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        SetMaxHealth(hp, true);
        SetMaxStamina(stamina, true);
        SetMaxEitr(eitr, true);
    }
}
