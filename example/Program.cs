// The start: plays the mod loader's and the game's part through the stand-ins in stubs/.
using System;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using TaldaVik;
using UnityEngine;

// The loader adds the plugin, whose Awake binds the settings and patches.
var plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();

// The game's scene fills its item database before its Awake, and a second database copies it.
var effect = new SE_Stats
{
    name = "Potion_tasty", m_ttl = 300f,
    m_healthRegenMultiplier = 1.5f, m_staminaRegenMultiplier = 1.5f, m_eitrRegenMultiplier = 1.25f
};
var mead = new GameObject("MeadTasty");
mead.AddComponent<ItemDrop>().m_itemData.m_shared.m_consumeStatusEffect = effect;
var scene = new GameObject("_GameMain");
scene.SetActive(false);
var loaded = scene.AddComponent<ObjectDB>();
loaded.m_items.Add(mead);
loaded.m_StatusEffects.Add(effect);
scene.SetActive(true);
new GameObject("ObjectDB").AddComponent<ObjectDB>().CopyOtherDB(loaded);

Console.WriteLine("Description: " + mead.GetComponent<ItemDrop>().m_itemData.m_shared.m_description);
Console.WriteLine("Duration: " + effect.m_ttl + "s. Tooltip: " + effect.m_tooltip);
Console.WriteLine("Regen multipliers: health " + effect.m_healthRegenMultiplier + ", stamina " +
                  effect.m_staminaRegenMultiplier + ", Eitr " + effect.m_eitrRegenMultiplier);

// Each argument changes a setting as the config menu does.
foreach (string arg in args)
{
    string[] pair = arg.Split('=', 2);
    if (pair[0] == "ApplyToEitr")
        plugin.Config.Bind("General", pair[0], true).Value = bool.Parse(pair[1]);
    else
        plugin.Config.Bind("General", pair[0], 0f).Value = float.Parse(pair[1], CultureInfo.InvariantCulture);
}

// A local player who ate three foods a while ago.
var player = Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
Eat(40f, 15f, 0f, 0.5f);
Eat(20f, 40f, 0f, 0.75f);
Eat(15f, 20f, 60f, 0.6f);
player.UpdateFood(0f, true);
Print("Before the mead:");

player.GetSEMan().AddStatusEffect(effect);
float step = effect.m_ttl / 4f;
for (int i = 0; i <= 5; i++)
{
    if (i > 0) player.GetSEMan().Update(step);
    player.UpdateFood(step, false);
    StatusEffect active = player.GetSEMan().GetStatusEffect(effect.NameHash());
    Print("Time left " + (active != null ? active.GetRemaningTime() + "s:" : "none:"));
}

// The game quits.
UnityEngine.Object.Destroy(plugin);
// Lib.Harmony keeps an emptied entry for each method it once patched, so only those with an owner count.
Console.WriteLine("Methods still patched: " +
                  Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Count > 0));

void Eat(float health, float stamina, float eitr, float left)
{
    var item = new ItemDrop.ItemData();
    item.m_shared.m_food = health;
    item.m_shared.m_foodStamina = stamina;
    item.m_shared.m_foodEitr = eitr;
    player.GetFoods().Add(new Player.Food
        { m_item = item, m_health = health * left, m_stamina = stamina * left, m_eitr = eitr * left });
}

void Print(string label)
{
    Console.WriteLine(label + " max health " + player.GetMaxHealth() + ", stamina " + player.GetMaxStamina() +
                      ", Eitr " + player.GetMaxEitr());
}
