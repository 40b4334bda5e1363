/*
 * Retunes the mead's status effect and, while that effect runs on the local player, raises the max
 * health, stamina and optionally Eitr caps toward the full values the current foods give when
 * freshly eaten, fading back along a power curve. Database load, database copy and any config
 * change all call TastyEffect.Apply, which tunes the effect and caches it in TastyEffect.Effect.
 * The food patches then call TastyBoost.ActiveWeight, recompute totals with Compute and push caps
 * with ApplyCaps. WasBoosting lets the caps be restored once after the effect ends.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace TaldaVik
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so UnpatchSelf removes only the patches made under this id.
        /// </summary>
        public const string PluginGuid = "DallaNo.TaldaVik";
        public const string PluginName = "Mapleton's Useful Tasty Mead";
        public const string PluginVersion = "0.1.0";

        /// <summary>
        /// Set in Awake; the static helpers below log through it and assume Awake has already run.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// These entries are read each time a value is needed, so config changes take effect
        /// without a restart.
        /// </summary>
        internal static ConfigEntry<float> DurationSeconds;
        internal static ConfigEntry<float> FadePower;
        internal static ConfigEntry<bool> ApplyToEitr;

        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;

            DurationSeconds = Config.Bind("General", "DurationSeconds", 120f,
                new ConfigDescription(
                    "How long the Tasty Mead boost lasts, in seconds. This is also the time shown on the status icon.",
                    new AcceptableValueRange<float>(5f, 600f)));

            // Example: with 60 of 120 seconds left, k is 0.5 and a power of 0.5 gives a weight of
            // about 0.707.
            FadePower = Config.Bind("General", "FadePower", 0.5f,
                new ConfigDescription(
                    "Shape of the fade. The boost strength is (time left / duration) raised to this power. Food itself uses 0.3. Higher means it drops sooner, lower means it holds longer and then crashes at the end.",
                    new AcceptableValueRange<float>(0.05f, 2f)));

            ApplyToEitr = Config.Bind("General", "ApplyToEitr", true,
                "Also boost the Eitr cap from food (health and stamina are always boosted).");

            // Re-tune live when changed in the config menu.
            Config.SettingChanged += (sender, args) => TastyEffect.Apply(ObjectDB.instance);

            _harmony = new Harmony(PluginGuid);
            // Applies every HarmonyPatch class in this assembly: the two ObjectDB patches and the
            // two Player patches.
            _harmony.PatchAll();

            foreach (var method in _harmony.GetPatchedMethods())
                Log.LogInfo("Patched: " + method.DeclaringType?.Name + "." + method.Name);

            Log.LogInfo(PluginName + " " + PluginVersion + " loaded.");
        }

        private void OnDestroy()
        {
            // Null-conditional, in case Awake stopped before the Harmony instance was created.
            _harmony?.UnpatchSelf();
        }
    }

    internal static class BoostMath
    {
        // 1 while the effect is fresh, falls to 0 as it runs out.
        internal static float Weight(float remaining, float duration, float power)
        {
            // Guards against dividing by a zero or negative duration.
            if (duration <= 0f) return 0f;
            float k = remaining / duration;
            if (k <= 0f) return 0f;
            // Clamps k, so a remaining time above the duration still gives a weight of at most 1.
            if (k >= 1f) return 1f;
            // Example: k of 0.25 with a power of 0.5 gives 0.5, so a lower power holds the boost
            // longer.
            return (float)System.Math.Pow(k, power);
        }

        // Lifts the real value toward the full value by the given weight.
        // A full value at or below the real one leaves the real value as is.
        internal static float Blend(float real, float full, float weight)
        {
            // This check means the boost can never lower a value below what the food really gives.
            if (full <= real) return real;
            if (weight <= 0f) return real;
            if (weight >= 1f) return full;
            // Example: real 30, full 60 and weight 0.5 give 30 + 30 × 0.5 = 45.
            return real + (full - real) * weight;
        }
    }

    internal static class TastyEffect
    {
        internal const string ItemName = "MeadTasty";
        internal const string EffectName = "Potion_tasty";

        /// <summary>
        /// Stays null until Apply finds the effect, and while it is null ActiveWeight turns the
        /// boost off.
        /// </summary>
        internal static StatusEffect Effect;

        internal const string Description =
            "A sweet mead that leaves you feeling full and refreshed again.";

        internal const string Tooltip =
            "Your active foods count as freshly eaten, lifting your max health, " +
            "stamina and Eitr to the full values they gave when eaten. The boost " +
            "fades back to what your food really gives. Does not heal you and " +
            "does not change food timers.";

        internal static void Apply(ObjectDB db)
        {
            // Returning here is harmless because the ObjectDB patches call Apply again on later
            // loads.
            if (db == null || db.m_items == null || db.m_items.Count == 0)
                return; // database not loaded yet, will run again later

            GameObject prefab = db.m_items.Find(
                go => go != null && go.name == ItemName);

            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;

            // The item's consume effect and the database entry may be the same object or two
            // separate ones.
            StatusEffect fromItem =
                drop != null ? drop.m_itemData.m_shared.m_consumeStatusEffect : null;
            StatusEffect fromList = db.m_StatusEffects != null
                ? db.m_StatusEffects.Find(se => se != null && se.name == EffectName)
                : null;

            if (fromItem == null && fromList == null)
            {
                Plugin.Log.LogWarning("Tasty Mead (" + ItemName + " / " + EffectName +
                                      ") not found in the item database, nothing changed.");
                return;
            }

            // The set stops one instance from being tuned twice when both lookups return it.
            var seen = new HashSet<StatusEffect>();
            foreach (StatusEffect se in new[] { fromItem, fromList })
                if (se != null && seen.Add(se))
                    Tune(se);

            // Prefers the item's consume effect, since that is the one the mead applies when
            // drunk.
            Effect = fromItem != null ? fromItem : fromList;

            if (drop != null)
                drop.m_itemData.m_shared.m_description = Description;

            string report = "Tasty Mead retuned: duration " + Plugin.DurationSeconds.Value +
                            "s, fade power " + Plugin.FadePower.Value +
                            ", Eitr " + (Plugin.ApplyToEitr.Value ? "on" : "off") + ".";
            // Apply runs on every database load, copy and setting change, so only changed settings
            // are logged.
            if (report != _lastReport)
            {
                Plugin.Log.LogInfo(report);
                _lastReport = report;
            }
        }

        private static void Tune(StatusEffect se)
        {
            // ActiveWeight later uses this ttl as the duration, so the fade spans exactly the
            // configured time.
            se.m_ttl = Plugin.DurationSeconds.Value;
            se.m_tooltip = Tooltip;

            if (se is SE_Stats stats)
            {
                // A multiplier of 1 leaves regeneration unscaled.
                stats.m_healthRegenMultiplier = 1f;
                stats.m_staminaRegenMultiplier = 1f;
                stats.m_eitrRegenMultiplier = 1f;
            }
            else
            {
                Plugin.Log.LogWarning(se.name + " is not an SE_Stats, regen values were not reset.");
            }
        }

        private static string _lastReport = "";
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDBAwakePatch
    {
        /// <summary>
        /// Runs after the database has built its lists, so the lookups in Apply can find the mead.
        /// </summary>
        private static void Postfix(ObjectDB __instance)
        {
            TastyEffect.Apply(__instance);
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class ObjectDBCopyPatch
    {
        /// <summary>
        /// Tunes the effect again after the database contents are copied from another instance.
        /// </summary>
        private static void Postfix(ObjectDB __instance)
        {
            TastyEffect.Apply(__instance);
        }
    }

    internal static class TastyBoost
    {
        /// <summary>
        /// Records whether the last UpdateFood pass applied a boost, so an expiry can be detected.
        /// </summary>
        private static bool _wasBoosting;

        internal static float ActiveWeight(Player p)
        {
            // Returns -1 as a "no boost" marker, which the patches tell apart from a real weight
            // of 0.
            if (p == null || p != Player.m_localPlayer || TastyEffect.Effect == null)
                return -1f;

            StatusEffect se = p.GetSEMan().GetStatusEffect(TastyEffect.Effect.NameHash());
            if (se == null) return -1f;

            // The effect's ttl was set by Tune, so the weight follows the configured duration and
            // fade power.
            return BoostMath.Weight(se.GetRemaningTime(), se.m_ttl, Plugin.FadePower.Value);
        }

        internal static void Compute(Player p, float weight, out float hp, out float stamina, out float eitr)
        {
            // Starts from the player's base values, adds one blended value per food, and starts
            // Eitr at 0.
            hp = p.m_baseHP;
            stamina = p.m_baseStamina;
            eitr = 0f;

            // An Eitr weight of 0 makes Blend return each food's real Eitr, which turns the Eitr
            // boost off.
            float eitrWeight = Plugin.ApplyToEitr.Value ? weight : 0f;

            foreach (var food in p.GetFoods())
            {
                var shared = food.m_item.m_shared;
                // m_health is what the food gives now, and m_food is what it gave when freshly
                // eaten.
                hp += BoostMath.Blend(food.m_health, shared.m_food, weight);
                stamina += BoostMath.Blend(food.m_stamina, shared.m_foodStamina, weight);
                eitr += BoostMath.Blend(food.m_eitr, shared.m_foodEitr, eitrWeight);
            }
        }

        internal static void ApplyCaps(Player p, float hp, float stamina, float eitr, bool flash)
        {
            // The 0.05 tolerance keeps the setters from being called every frame over tiny float
            // differences.
            if (System.Math.Abs(p.GetMaxHealth() - hp) > 0.05f)
                p.SetMaxHealth(hp, flash);

            if (System.Math.Abs(p.GetMaxStamina() - stamina) > 0.05f)
                p.SetMaxStamina(stamina, flash);

            if (System.Math.Abs(p.GetMaxEitr() - eitr) > 0.05f)
            {
                if (_setMaxEitr == null)
                {
                    // SetMaxEitr is looked up by reflection once, and the delegate is cached for
                    // later calls.
                    var m = AccessTools.Method(typeof(Player), "SetMaxEitr");
                    _setMaxEitr = (System.Action<Player, float, bool>)
                        System.Delegate.CreateDelegate(typeof(System.Action<Player, float, bool>), m);
                }
                _setMaxEitr(p, eitr, flash);
            }
        }

        private static System.Action<Player, float, bool> _setMaxEitr;

        internal static bool WasBoosting
        {
            get { return _wasBoosting; }
            set { _wasBoosting = value; }
        }
    }

    [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    internal static class GetTotalFoodValuePatch
    {
        private static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr)
        {
            float w = TastyBoost.ActiveWeight(__instance);
            if (w < 0f) return;

            // Replaces the game's totals outright, not by adding to them.
            TastyBoost.Compute(__instance, w, out hp, out stamina, out eitr);
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateFood")]
    internal static class UpdateFoodPatch
    {
        private static void Postfix(Player __instance)
        {
            // Only the local player's caps are driven, matching the check in ActiveWeight.
            if (__instance != Player.m_localPlayer)
                return;

            float w = TastyBoost.ActiveWeight(__instance);

            if (w >= 0f)
            {
                TastyBoost.Compute(__instance, w, out float hp, out float stamina, out float eitr);
                // Flash the meters the first time the boost switches on.
                TastyBoost.ApplyCaps(__instance, hp, stamina, eitr, !TastyBoost.WasBoosting);
                TastyBoost.WasBoosting = true;
            }
            else if (TastyBoost.WasBoosting)
            {
                // The effect ran out: put the caps back to the real food values.
                TastyBoost.Compute(__instance, 0f, out float hp, out float stamina, out float eitr);
                // A weight of 0 gives the real food values, and this runs once because WasBoosting
                // is then cleared.
                TastyBoost.ApplyCaps(__instance, hp, stamina, eitr, false);
                TastyBoost.WasBoosting = false;
            }
        }
    }
}
