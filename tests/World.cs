/*
 * Sets up the host every test shares. A static constructor writes the plug-in's config, loads
 * Plugin once on a manager object and makes the RunManager. Reset and StartLevel then stage a new
 * run or level, and Spawn, Kill and Enemy build the players and enemies the tests hurt. The small
 * static classes after it only call the kill they are given, so a death runs with their method on
 * the call stack.
 */
using System;
using System.IO;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

// The state is static: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HowTheyDied.Tests
{
    // The loader's and the game's part: one Plugin for the whole run, as the loader makes it.
    internal static class World
    {
        internal static readonly Player Me = new Player { ActorNumber = 1 };
        internal static readonly GameObject Manager = new GameObject("BepInEx_Manager");
        /// <summary>
        /// Each Spawn takes the next id, starting at 1001, so remote causes keyed by ViewID never
        /// match an avatar from an earlier test.
        /// </summary>
        private static int viewIDs = 1000;

        static World()
        {
            Directory.CreateDirectory(Path.Combine("BepInEx", "config"));
            // The file must exist before AddComponent<Plugin>, because the plug-in's constructor
            // reads it and Awake binds TestFakeDeaths from it.
            File.WriteAllText(Path.Combine("BepInEx", "config", Plugin.Guid + ".cfg"),
                "[Testing]\nTestFakeDeaths = true\n");
            Manager.AddComponent<Plugin>();
            // Creating this component sets RunManager.instance, which Reset needs.
            new GameObject("Run Manager").AddComponent<RunManager>();
        }

        // A new run at its first level, not a real level so no test deaths are added.
        internal static void Reset(bool multiplayer = false)
        {
            SemiFunc.multiplayer = multiplayer;
            SemiFunc.runIsLevel = false;
            SemiFunc.enemiesSpawned.Clear();
            SemiFunc.keysHeld.Clear();
            PhotonNetwork.Raised.Clear();
            PhotonNetwork.NetworkingClient.LocalPlayer = Me;
            // ResetProgress is the new-run signal that empties the log, and StartLevel restarts
            // the level clock.
            RunManager.instance.ResetProgress();
            StartLevel();
        }

        internal static void StartLevel()
        {
            // Adding a RoundDirector is how the tests begin a level.
            new GameObject("Level").AddComponent<RoundDirector>();
        }

        internal static PlayerAvatar Spawn(string name, int actor = 1)
        {
            GameObject body = new GameObject("Player");
            PlayerAvatar avatar = body.AddComponent<PlayerAvatar>();
            avatar.playerName = name;
            avatar.playerHealth = body.AddComponent<PlayerHealth>();
            avatar.playerHealth.playerAvatar = avatar;
            avatar.photonView = body.AddComponent<PhotonView>();
            // Actor 1 reuses Me, the default local player, so such avatars are this client's own.
            avatar.photonView.Owner = actor == 1 ? Me : new Player { ActorNumber = actor };
            avatar.photonView.ViewID = ++viewIDs;
            return avatar;
        }

        internal static void Kill(PlayerAvatar victim)
        {
            // Dealing exactly the remaining health brings it to zero, and from full health this
            // counts as one hit.
            victim.playerHealth.Hurt(victim.playerHealth.health, -1);
        }

        internal static Enemy Enemy(string objectName, string enemyName)
        {
            GameObject body = new GameObject(objectName);
            Enemy enemy = body.AddComponent<Enemy>();
            enemy.EnemyParent = body.AddComponent<EnemyParent>();
            enemy.EnemyParent.enemyName = enemyName;
            return enemy;
        }

        /// <summary>
        /// Throws when the log is empty.
        /// </summary>
        internal static string LastLine => DeathLog.Records[DeathLog.Records.Count - 1].Text;

        internal static string Line(string name, Cause cause, bool oneShot = true)
        {
            // Only Cause is set, so causes that carry a name render with that name empty.
            return Lines.Build(name, new DeathContext { Cause = cause }, oneShot);
        }
    }
}

// Callers that the call stack shows when the game (or another mod) kills a player.
internal static class PlayerTumble
{
    internal static void HitEnemy(Action kill) => kill();
    internal static void Land(Action kill) => kill();
}

internal static class SemiAffectExploding
{
    internal static void Explode(Action kill) => kill();
}

internal static class Arena
{
    internal static void Crush(Action kill) => kill();
}

internal static class HealthDrainer
{
    internal static void Drain(Action kill) => kill();
}

internal static class MenuPageEsc
{
    internal static void Quit(Action kill) => kill();
}

internal static class Run
{
    internal static void LostCause(Action kill) => kill();
    internal static void Betrayal(Action kill) => kill();
    internal static void SelfDestruct(Action kill) => kill();
}

namespace TaxmansOrders
{
    internal static class Imposter
    {
        internal static void Reveal(Action kill) => kill();
    }
}

// FogMod, another mod, when it is loaded.
namespace FogMod
{
    internal class Tentacle
    {
        internal enum State { Idle, Grab }

        /// <summary>
        /// Read as static state: a Grab with a victim marks that player's death as Tentacle.
        /// </summary>
        internal static Tentacle instance;
        internal State state;
        internal PlayerAvatar victim;

        internal static void Squeeze(Action kill) => kill();
    }
}
