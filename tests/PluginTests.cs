/*
 * Runs the plugin against the game classes with xUnit. Each test builds a scene whose ObjectDB
 * holds the mead item and its status effect. It then activates the scene or copies its database,
 * so the patched load methods tune the effect. Finally it checks the effect's fields, the item
 * text, the log, or a player's health, stamina and eitr caps. The constructor creates the plugin
 * first and captures console output after that; Dispose destroys the plugin after each test.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using TaldaVik;
using UnityEngine;
using Xunit;

// The patches and the plugin's state are process-wide, so all tests are in this one class and run one at a time.
public class PluginTests : IDisposable
{
    // Loaded as the loader does, before the log is captured.
    private readonly Plugin m_plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    /// <summary>
    /// Receives every log line written after the constructor; it starts empty, which
    /// ApplyWithoutTheMeadChangesNothing relies on.
    /// </summary>
    private readonly StringWriter m_log = new StringWriter();
    /// <summary>
    /// Starts with a 300-second life and doubled regeneration, so tuning shows: the tests expect a
    /// 120-second life and all three multipliers at 1.
    /// </summary>
    private readonly SE_Stats m_effect = new SE_Stats
    {
        name = TastyEffect.EffectName, m_ttl = 300f,
        m_healthRegenMultiplier = 2f, m_staminaRegenMultiplier = 2f, m_eitrRegenMultiplier = 2f
    };

    public PluginTests()
    {
        Console.SetOut(m_log);
    }

    public void Dispose()
    {
        // UnloadingLeavesNoMethodPatched expects this to remove every patch the plugin made.
        UnityEngine.Object.Destroy(m_plugin);
    }

    // An inactive scene whose database holds one item, so its Awake has not run yet.
    private static GameObject Scene(string itemName, StatusEffect itemEffect, StatusEffect listed)
    {
        var item = new GameObject(itemName);
        item.AddComponent<ItemDrop>().m_itemData.m_shared.m_consumeStatusEffect = itemEffect;
        var scene = new GameObject("_GameMain");
        scene.SetActive(false);
        ObjectDB db = scene.AddComponent<ObjectDB>();
        db.m_items.Add(item);
        db.m_StatusEffects.Add(listed);
        return scene;
    }

    // A local player with base 25 health and 75 stamina and one food (full 60/40/30, now 30/20/15) drinks the mead.
    private Player Drink()
    {
        Scene(TastyEffect.ItemName, m_effect, m_effect).SetActive(true);
        Player player = Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        var item = new ItemDrop.ItemData();
        item.m_shared.m_food = 60f;
        item.m_shared.m_foodStamina = 40f;
        item.m_shared.m_foodEitr = 30f;
        player.GetFoods().Add(new Player.Food { m_item = item, m_health = 30f, m_stamina = 20f, m_eitr = 15f });
        // A forced update sets the real caps: 25+30=55 health, 75+20=95 stamina and 15 eitr.
        player.UpdateFood(0f, true);
        player.GetSEMan().AddStatusEffect(m_effect);
        // The game's unforced update leaves the caps alone, so any change after this call comes
        // from the plugin's UpdateFood patch.
        player.UpdateFood(0f, false);
        return player;
    }

    private static void AssertCaps(Player player, float hp, float stamina, float eitr)
    {
        Assert.Equal(hp, player.GetMaxHealth(), 3);
        Assert.Equal(stamina, player.GetMaxStamina(), 3);
        Assert.Equal(eitr, player.GetMaxEitr(), 3);
    }

    [Fact]
    public void LoadingBindsTheDefaultsAndPatchesFourMethods()
    {
        Assert.Equal(120f, Plugin.DurationSeconds.Value);
        Assert.Equal(0.5f, Plugin.FadePower.Value);
        Assert.True(Plugin.ApplyToEitr.Value);
        Assert.Equal(new[] { "Awake", "CopyOtherDB", "GetTotalFoodValue", "UpdateFood" },
            new Harmony(Plugin.PluginGuid).GetPatchedMethods().Select(m => m.Name).OrderBy(n => n));
    }

    [Theory, InlineData(false), InlineData(true)]
    public void LoadingTheDatabaseTunesTheMead(bool copy)
    {
        GameObject scene = Scene(TastyEffect.ItemName, m_effect, m_effect);
        ObjectDB loaded = scene.GetComponent<ObjectDB>();
        // The new ObjectDB is active but empty, and CopyOtherDB then copies the lists, not the
        // objects in them, so the shared effect and item show what the patch did.
        if (copy)
            new GameObject("ObjectDB").AddComponent<ObjectDB>().CopyOtherDB(loaded);
        else
            scene.SetActive(true);

        Assert.Equal(120f, m_effect.m_ttl);
        Assert.Equal(TastyEffect.Tooltip, m_effect.m_tooltip);
        Assert.Equal(new[] { 1f, 1f, 1f }, new[]
            { m_effect.m_healthRegenMultiplier, m_effect.m_staminaRegenMultiplier, m_effect.m_eitrRegenMultiplier });
        Assert.Equal(TastyEffect.Description,
            loaded.m_items[0].GetComponent<ItemDrop>().m_itemData.m_shared.m_description);
    }

    [Fact]
    public void ChangingASettingRetunesAtOnce()
    {
        Scene(TastyEffect.ItemName, m_effect, m_effect).SetActive(true);
        // Bind on the already bound key returns the plugin's own entry, so setting it raises
        // SettingChanged and is expected to retune at once.
        m_plugin.Config.Bind("General", "DurationSeconds", 0f).Value = 45f;
        Assert.Equal(45f, m_effect.m_ttl);
    }

    [Fact]
    public void TheBoostLiftsTheCapsAndFades()
    {
        Player player = Drink();
        // A fresh boost lifts the caps to the full food values: 25+60=85, 75+40=115 and eitr 30.
        AssertCaps(player, 85f, 115f, 30f);

        player.GetSEMan().Update(30f);
        player.UpdateFood(0f, false);
        // After 30 of 120 seconds, 90 remain, so the weight is (90/120)^0.5, about 0.866, and
        // health is 55 + 30*0.866, about 81.
        float w = MathF.Pow(90f / 120f, 0.5f);
        AssertCaps(player, 55f + 30f * w, 95f + 20f * w, 15f + 15f * w);
        player.GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        Assert.Equal(new[] { player.GetMaxHealth(), player.GetMaxStamina(), player.GetMaxEitr() },
            new[] { hp, stamina, eitr });
    }

    [Fact]
    public void TheCapsGoBackWhenTheBoostEnds()
    {
        Player player = Drink();
        // 121 seconds passes the 120-second life, so the effect is removed and the caps fall back
        // to 55/95/15.
        player.GetSEMan().Update(121f);
        player.UpdateFood(0f, false);
        AssertCaps(player, 55f, 95f, 15f);
    }

    [Fact]
    public void WithoutApplyToEitrEitrKeepsItsRealValue()
    {
        Plugin.ApplyToEitr.Value = false;
        // Only eitr is expected to keep its real 15; health and stamina still rise to 85 and 115.
        AssertCaps(Drink(), 85f, 115f, 15f);
    }

    [Fact]
    public void UnloadingLeavesNoMethodPatched()
    {
        UnityEngine.Object.Destroy(m_plugin);
        Assert.Empty(new Harmony(Plugin.PluginGuid).GetPatchedMethods());
    }

    [Fact]
    public void APlayerOtherThanTheLocalOneKeepsTheGamesValues()
    {
        Player player = Drink();
        // With no local player, this player's totals are expected to stay at the real 55/95/15
        // while the effect is still active.
        Player.m_localPlayer = null;
        player.GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        Assert.Equal(new[] { 55f, 95f, 15f }, new[] { hp, stamina, eitr });
    }

    [Theory]
    [InlineData(5f, 0f, 0f)]
    [InlineData(0f, 10f, 0f)]
    [InlineData(20f, 10f, 1f)]
    public void WeightHandlesZeroDurationAndEmptyOrOverfullTime(float remaining, float duration, float expected)
    {
        // Zero duration and zero remaining time both give weight 0; 20 seconds left of 10 is
        // capped at 1.
        Assert.Equal(expected, BoostMath.Weight(remaining, duration, 0.5f));
    }

    [Theory]
    [InlineData(50f, 40f, 0.5f, 50f)]
    [InlineData(40f, 60f, -0.5f, 40f)]
    [InlineData(40f, 60f, 1.5f, 60f)]
    public void BlendStaysBetweenRealAndFull(float real, float full, float weight, float expected)
    {
        // Weight is expected to act as clamped to 0..1, and a real value above the full one stays:
        // 50 against 40 at half weight gives 50, not 45.
        Assert.Equal(expected, BoostMath.Blend(real, full, weight));
    }

    [Fact]
    public void ApplyWithoutTheMeadChangesNothing()
    {
        TastyEffect.Apply(new GameObject("_GameMain").AddComponent<ObjectDB>());
        Assert.Equal("", m_log.ToString());

        // The item is not the mead and the list holds only null, so a warning is expected while
        // the effect's 300-second life and the item text stay unchanged.
        GameObject scene = Scene("Mushroom", m_effect, null);
        TastyEffect.Apply(scene.GetComponent<ObjectDB>());
        Assert.Contains("not found in the item database", m_log.ToString());
        Assert.Equal(300f, m_effect.m_ttl);
        Assert.Equal("", scene.GetComponent<ObjectDB>().m_items[0].GetComponent<ItemDrop>().m_itemData.m_shared.m_description);
    }

    [Fact]
    public void AnEffectThatIsNotSEStatsIsTunedOnceWhenItemAndListShareIt()
    {
        var effect = new StatusEffect { name = TastyEffect.EffectName, m_ttl = 300f };
        TastyEffect.Apply(Scene(TastyEffect.ItemName, effect, effect).GetComponent<ObjectDB>());
        Assert.Equal(120f, effect.m_ttl);
        // Item and list share one object, so the warning must appear on exactly one line even
        // though the effect is reached twice.
        Assert.Single(m_log.ToString().Split('\n'), line => line.Contains("is not an SE_Stats"));
    }
}
