/*
 * Works out why a player died by wrapping the game's hurt and death methods with Harmony patches.
 * HurtColliderPatch and ImpactPatch put a closure in CauseTracker.Current for the length of the
 * patched call and clear it in a finalizer, so a death set off inside that call can read its
 * source. HurtPatch records the health before each hit. PlayerDeathPatch runs on the client that
 * owns the victim: it calls Classify, checks for a one-shot and hands the result to DeathLog.
 * HurtOtherPatch classifies a killing hit on a remote player and sends it ahead, where the
 * victim's own Classify can pick it up.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HowTheyDied
{
    // While HurtCollider.PlayerHurt or an impact runs, the hurt source is noted, and
    // PlayerDeath asks for it. In MP, HurtOther works out the cause of a killing hit on
    // another client's player and reports it to that victim before the death arrives.
    internal static class CauseTracker
    {
        // Set while PlayerHurt or an impact runs, cleared afterwards.
        internal static Func<PlayerAvatar, DeathContext> Current;

        // viewID -> cause sent by another client, delivered before the kill
        private static readonly Dictionary<int, DeathContext> remote =
            new Dictionary<int, DeathContext>();

        /// <summary>
        /// Stamps the received cause with local time so Classify can ignore it after two seconds; a
        /// later cause for the same view ID overwrites the earlier one.
        /// </summary>
        internal static void Remote(int viewID, DeathContext context)
        {
            context.Time = Time.time;
            remote[viewID] = context;
        }

        // === Was this a one-shot death? ===
        // The health before each Hurt is remembered; if the last Hurt, less than half a
        // second ago, started at full health, the player died in one hit.
        internal static void RecordHurt(PlayerHealth health)
        {
            // Overwrites any earlier entry for this health component, so only the most recent hit
            // counts.
            healthBefore[health] = new KeyValuePair<int, float>(health.health, Time.time);
        }

        internal static bool WasOneShot(PlayerHealth health)
        {
            // Example: with maxHealth 100, a hit taken at 100 health 0.2 seconds before this check
            // gives true; a hit at 80 health, or one 0.6 seconds earlier, gives false. A missing
            // entry or a null component gives false.
            return health != null && healthBefore.TryGetValue(health, out KeyValuePair<int, float> before) &&
                   Time.time - before.Value < 0.5f && before.Key >= health.maxHealth;
        }

        private static readonly Dictionary<PlayerHealth, KeyValuePair<int, float>> healthBefore =
            new Dictionary<PlayerHealth, KeyValuePair<int, float>>();

        // Order: FogMod's tentacle, the enemy index, the current hurt source, a cause
        // sent by another client, and last the call stack.
        internal static DeathContext Classify(PlayerAvatar victim, int enemyIndex)
        {
            // FogMod's tentacle holding the victim.
            if (FogTentacleHolds(victim))
            {
                return new DeathContext { Cause = Cause.Tentacle };
            }

            // An enemy index names the killer directly.
            if (enemyIndex >= 0)
            {
                Enemy enemy = SemiFunc.EnemyGetFromIndex(enemyIndex);
                // An index that resolves to no enemy falls through to the other sources instead of
                // returning.
                if (enemy != null)
                {
                    return DeathContext.FromEnemy(enemy);
                }
            }

            if (Current != null)
            {
                // Safe turns an exception from the closure into null, so a failing lookup falls
                // through to the next source instead of aborting classification.
                DeathContext context = Safe(() => Current(victim));
                if (context != null)
                {
                    return context;
                }
            }

            // Only causes received in the last two seconds count, so an old report for the same
            // view doesn't label an unrelated later death.
            if (victim.photonView != null && remote.TryGetValue(victim.photonView.ViewID, out DeathContext remoteContext) &&
                Time.time - remoteContext.Time < 2f)
            {
                return remoteContext;
            }

            // Always returns a context, with Unknown when the stack shows nothing recognisable.
            return FromStack(victim) ?? new DeathContext { Cause = Cause.Unknown };
        }

        // Same as Classify, for a killing hit on another client's player; null when
        // nothing is known.
        internal static DeathContext ForOther(PlayerAvatar victim, int enemyIndex)
        {
            // Unlike Classify, this skips the tentacle check and the remote cache; it is called
            // from HurtOtherPatch for a victim owned by another client.
            if (enemyIndex >= 0)
            {
                Enemy enemy = SemiFunc.EnemyGetFromIndex(enemyIndex);
                if (enemy != null)
                {
                    return DeathContext.FromEnemy(enemy);
                }
            }

            if (Current != null)
            {
                DeathContext context = Safe(() => Current(victim));
                if (context != null)
                {
                    return context;
                }
            }

            // Returns null rather than Unknown, so HurtOtherPatch sends nothing when no cause is
            // found.
            return FromStack(victim);
        }

        // === From HurtCollider.PlayerHurt ===
        internal static DeathContext FromHurtCollider(HurtCollider hurt, PlayerAvatar victim)
        {
            if (hurt == null)
            {
                return null;
            }
            // Checks run in priority order: death pit, enemy host, explosion, bullet, an item in
            // the parents, and finally a generic hazard named after the collider's root object.
            if (hurt.deathPit)
            {
                return new DeathContext { Cause = Cause.DeathPit };
            }
            if (hurt.enemyHost != null)
            {
                return DeathContext.FromEnemy(hurt.enemyHost);
            }

            PlayerAvatar causer =
                hurt.playerCausingHurtOverride != null ? hurt.playerCausingHurtOverride : hurt.playerCausingHurt;
            bool self = causer != null && causer == victim;
            // who is empty both when no causer is known and when the victim hurt themselves, so
            // the branches below read a non-empty who as "another player did it".
            string who = causer != null && !self ? causer.playerName : "";

            // explosions credit the player who caused them
            if (hurt.GetComponentInParent<ParticlePrefabExplosion>() != null)
            {
                // Example: another player named X as causer gives TeammateExplosive with Teammate
                // X; the victim as causer gives SelfInflicted; no causer gives Explosion.
                return new DeathContext
                {
                    Cause = who != "" ? Cause.TeammateExplosive :
                            self ? Cause.SelfInflicted : Cause.Explosion,
                    Teammate = who
                };
            }
            // gunfire credits the shooter
            if (hurt.GetComponentInParent<ItemGunBullet>() != null)
            {
                // Without another player as causer this is SelfInflicted, even when no causer is
                // known at all.
                return new DeathContext
                {
                    Cause = who != "" ? Cause.TeammateShot : Cause.SelfInflicted,
                    Teammate = who
                };
            }

            ItemAttributes attributes = hurt.GetComponentInParent<ItemAttributes>();
            if (attributes != null)
            {
                // Prefers the item's display name and falls back to the cleaned object name when
                // no item asset is attached.
                string item = attributes.item != null ? attributes.item.itemName : DeathContext.Clean(attributes.gameObject.name);
                PhysGrabObject grab = attributes.GetComponent<PhysGrabObject>();
                PlayerAvatar grabber = grab != null ? grab.lastPlayerGrabbing : null;
                // A grabber other than the victim is credited as the teammate; the victim as
                // grabber gives SelfMelee, and no grabber gives plain Melee.
                if (grabber != null && grabber != victim)
                {
                    return new DeathContext
                    {
                        Cause = Cause.TeammateMelee,
                        Item = item, Teammate = grabber.playerName
                    };
                }
                return new DeathContext
                {
                    Cause = grabber == victim ? Cause.SelfMelee : Cause.Melee,
                    Item = item
                };
            }

            // Example: a collider under a root named "Item Saw(Clone)" gives Item "Saw" after
            // Clean.
            return new DeathContext { Cause = Cause.Hazard, Item = DeathContext.Clean(hurt.transform.root.name) };
        }

        // === From PhysGrabObjectImpactDetector.OnCollisionStay ===
        // The last player to grab the object is blamed.
        internal static DeathContext FromImpact(PhysGrabObjectImpactDetector impact, PlayerAvatar victim)
        {
            if (impact == null)
            {
                return null;
            }

            // Components are looked up on the detector's own object, not its parents as in
            // FromHurtCollider.
            ItemAttributes attributes = impact.GetComponent<ItemAttributes>();
            string item = attributes != null && attributes.item != null
                ? attributes.item.itemName
                : DeathContext.Clean(impact.gameObject.name);

            PhysGrabObject grab = impact.GetComponent<PhysGrabObject>();
            PlayerAvatar grabber = grab != null ? grab.lastPlayerGrabbing : null;

            if (grabber != null && grabber == victim)
            {
                return new DeathContext { Cause = Cause.ObjectSelf, Item = item };
            }

            if (grabber != null)
            {
                return new DeathContext { Cause = Cause.TeammateObject, Item = item, Teammate = grabber.playerName };
            }

            return new DeathContext { Cause = Cause.Object, Item = item };
        }

        // === Last GAME (not mod) method on the way down ===
        private static DeathContext FromStack(PlayerAvatar victim)
        {
            StackFrame[] frames;
            try
            {
                // The trace is taken here, so frames begin inside this mod and run outward toward
                // the game code that triggered the death.
                frames = new StackTrace().GetFrames();
            }
            catch
            {
                return null;
            }
            if (frames == null)
            {
                return null;
            }

            foreach (StackFrame frame in frames)
            {
                MethodBase method = frame.GetMethod();
                Type type = method != null ? method.DeclaringType : null;
                if (type == null)
                {
                    continue;
                }

                string methodPath = (type.FullName ?? type.Name) + "." + method.Name;
                // Frames from this mod and from Harmony are skipped, and frames that match no
                // pattern are passed over too, so the innermost matching frame decides.
                if (methodPath.StartsWith("HowTheyDied.") || methodPath.StartsWith("HarmonyLib."))
                {
                    continue;
                }

                // Giving up is matched before the FogMod fallback.
                if (methodPath.Contains("LostCause"))
                {
                    return new DeathContext { Cause = Cause.GaveUp };
                }

                if (methodPath.Contains("TaxmansOrders.Imposter"))
                {
                    return new DeathContext { Cause = Cause.Imposter };
                }
                if (methodPath.Contains("FogMod"))
                {
                    return new DeathContext { Cause = Cause.Tentacle };
                }
                if (methodPath.Contains("Betrayal"))
                {
                    return new DeathContext { Cause = Cause.LeftBehind };
                }
                if (methodPath.Contains("SelfDestruct") || methodPath.StartsWith("MenuPageEsc"))
                {
                    return new DeathContext { Cause = Cause.SelfDestruct };
                }
                // HitEnemy has to be tested before the broader PlayerTumble prefix, which would
                // otherwise claim it as a plain Impact.
                if (methodPath.StartsWith("PlayerTumble.HitEnemy"))
                {
                    return new DeathContext { Cause = Cause.TumbledIntoEnemy };
                }
                if (methodPath.StartsWith("PlayerTumble"))
                {
                    return new DeathContext { Cause = Cause.Impact };
                }
                if (methodPath.StartsWith("SemiAffectExploding"))
                {
                    return new DeathContext { Cause = Cause.Explosion };
                }
                if (methodPath.StartsWith("Arena"))
                {
                    return new DeathContext { Cause = Cause.Arena };
                }
                if (methodPath.StartsWith("HealthDrainer") || methodPath.StartsWith("PunManager") ||
                    methodPath.StartsWith("PlayerHealthGrab") || methodPath.StartsWith("CosmeticWorldObject"))
                {
                    return new DeathContext { Cause = Cause.Drain };
                }
            }
            // Null when no frame matched; Classify then falls back to Unknown, and ForOther
            // reports nothing.
            return null;
        }

        // === FogMod's tentacle, looked up by reflection once ===
        private static Type tentacleType;
        /// <summary>
        /// Set on the first call even if the type isn't found, so the type search runs only once
        /// and later calls return false quickly.
        /// </summary>
        private static bool tentacleSearched;

        private static bool FogTentacleHolds(PlayerAvatar victim)
        {
            try
            {
                if (!tentacleSearched)
                {
                    tentacleSearched = true;
                    tentacleType = AccessTools.TypeByName("FogMod.Tentacle");
                }
                if (tentacleType == null)
                {
                    return false;
                }
                // Reads a static instance field, then the state and victim fields, by name; a
                // missing field becomes null through the ?. chain, and the result is false.
                object tentacle = AccessTools.Field(tentacleType, "instance")?.GetValue(null);
                if (tentacle == null)
                {
                    return false;
                }
                string state = AccessTools.Field(tentacleType, "state")?.GetValue(tentacle)?.ToString();
                PlayerAvatar target = AccessTools.Field(tentacleType, "victim")?.GetValue(tentacle) as PlayerAvatar;
                return state == "Grab" && target == victim;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Wraps a call to the Current closure so that an exception is logged as a warning and
        /// returned as null.
        /// </summary>
        private static DeathContext Safe(Func<DeathContext> get)
        {
            try
            {
                return get();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Kunde inte läsa skadekällan: " + e.Message);
                return null;
            }
        }
    }

    // Prefix writes, Finalizer erases — also when something throws in between.
    [HarmonyPatch(typeof(HurtCollider), "PlayerHurt")]
    internal static class HurtColliderPatch
    {
        /// <summary>
        /// Captures the collider in a closure; Classify supplies the victim later if a death
        /// happens during PlayerHurt.
        /// </summary>
        private static void Prefix(HurtCollider __instance)
        {
            CauseTracker.Current = victim => CauseTracker.FromHurtCollider(__instance, victim);
        }

        /// <summary>
        /// Clearing here keeps the source of one hurt call from being read by a later death that
        /// happens outside it.
        /// </summary>
        private static void Finalizer()
        {
            CauseTracker.Current = null;
        }
    }

    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "OnCollisionStay")]
    internal static class ImpactPatch
    {
        private static void Prefix(PhysGrabObjectImpactDetector __instance)
        {
            CauseTracker.Current = victim => CauseTracker.FromImpact(__instance, victim);
        }

        private static void Finalizer()
        {
            CauseTracker.Current = null;
        }
    }

    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    internal static class HurtPatch
    {
        /// <summary>
        /// As a prefix this runs before the game applies the damage, so the recorded health is the
        /// value before this hit.
        /// </summary>
        private static void Prefix(PlayerHealth __instance)
        {
            CauseTracker.RecordHurt(__instance);
        }
    }

    // A killing hit on another client's player: that client gets the cause.
    [HarmonyPatch(typeof(PlayerHealth), "HurtOther")]
    internal static class HurtOtherPatch
    {
        private static void Prefix(PlayerHealth __instance, int damage, int enemyIndex)
        {
            PlayerAvatar victim = __instance.playerAvatar;
            // Goes on only in multiplayer, for a living player owned by another client, and only
            // when the damage reaches the current health. Example: 30 damage at 25 health goes on;
            // 30 damage at 40 health returns.
            if (!SemiFunc.IsMultiplayer() || victim == null || victim.photonView == null ||
                victim.photonView.IsMine || victim.deadSet || damage < __instance.health)
            {
                return;
            }

            DeathContext context = CauseTracker.ForOther(victim, enemyIndex);
            if (context != null)
            {
                DeathNetwork.SendContext(victim, context);
            }
        }
    }

    [HarmonyPatch(typeof(PlayerAvatar), "PlayerDeath")]
    internal static class PlayerDeathPatch
    {
        private static void Prefix(PlayerAvatar __instance, int enemyIndex)
        {
            // Only the owning client classifies and reports, and an already dead player is
            // skipped, so a death is reported once; in singleplayer the ownership test doesn't
            // apply.
            if (__instance.deadSet || SemiFunc.IsMultiplayer() && !__instance.photonView.IsMine)
            {
                return;
            }

            // Exceptions are caught and logged, so a failure here does not stop the game's own
            // PlayerDeath from running.
            try
            {
                DeathContext context = CauseTracker.Classify(__instance, enemyIndex);
                bool oneShot = CauseTracker.WasOneShot(__instance.playerHealth);
                Plugin.Log.LogInfo($"{__instance.playerName} dog: {context} (one-shot {oneShot}).");
                DeathLog.Report(__instance, context, oneShot);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Dödsorsak misslyckades: " + e);
            }
        }
    }
}
