/*
 * Exercises the plug-in end to end. World loads it once with TestFakeDeaths on, and each test
 * resets the game, drives game methods such as Hurt, PlayerHurt or a level start, and checks the
 * lines DeathLog ends up with. Multiplayer tests swap the local player to act as another client,
 * and an event arrives only when NetworkingClient.Service runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace HowTheyDied.Tests
{
    // One test a job in shared/JOBS.md, through Plugin and the game as the program joins them.
    public class JobTests
    {
        /// <summary>
        /// xUnit builds a fresh instance for each test, so every test starts from a new
        /// single-player run with an empty log.
        /// </summary>
        public JobTests()
        {
            World.Reset();
        }

        [Fact]
        public void LoadBindsTheConfigPatchesTheGameAndRegistersOnce()
        {
            Assert.True(Plugin.TestFakeDeaths.Value);
            // Expects exactly seven distinct game methods to carry the plug-in's Harmony patches
            // once loading is done.
            Assert.Equal(7, Harmony.GetAllPatchedMethods().Count());
            World.StartLevel();
            // Acting as actor 2 and sending to All, the one raised record must arrive once. A
            // handler registered twice would log it twice.
            PhotonNetwork.NetworkingClient.LocalPlayer = new Player { ActorNumber = 2 };
            PhotonNetwork.RaiseEvent(171, new DeathRecord { Text = "x" }.Pack(),
                new RaiseEventOptions { Receivers = ReceiverGroup.All }, default);
            PhotonNetwork.NetworkingClient.Service();
            Assert.Single(DeathLog.Records);
        }

        [Fact]
        public void EnemyIndexNamesTheEnemyOrFallsThrough()
        {
            // Index 0 names the Huntsman from EnemyParent.enemyName, not from the object name.
            // Index 1 has an empty name, which the test expects to read as "something". Index 5 is
            // past the list, so EnemyGetFromIndex gives null and the cause falls through to
            // Unknown.
            SemiFunc.enemiesSpawned.Add(World.Enemy("Enemy - Hunter(Clone)", "Huntsman"));
            SemiFunc.enemiesSpawned.Add(World.Enemy("Enemy - Blob", ""));
            PlayerAvatar ann = World.Spawn("Ann");
            PlayerAvatar ben = World.Spawn("Ben");
            PlayerAvatar cid = World.Spawn("Cid");

            ann.playerHealth.Hurt(100, 0);
            ben.playerHealth.Hurt(100, 1);
            cid.playerHealth.Hurt(100, 5);

            Assert.Equal(new[] { "Ann was killed by Huntsman, in one hit.", "Ben was killed by something, in one hit.",
                World.Line("Cid", Cause.Unknown) }, DeathLog.Records.Select(r => r.Text));
        }

        [Fact]
        public void TeammatesExplosionThroughPlayerHurt()
        {
            PlayerAvatar ann = World.Spawn("Ann");
            GameObject blast = new GameObject("Explosion");
            blast.AddComponent<ParticlePrefabExplosion>();
            HurtCollider hurt = blast.AddComponent<HurtCollider>();
            hurt.playerCausingHurt = World.Spawn("Ben");

            // HurtCollider and ParticlePrefabExplosion sit on the same object and Ben is the
            // causer, so the line blames Ben. The hurt source must also be cleared once PlayerHurt
            // returns.
            hurt.PlayerHurt(ann);
            Assert.Equal("Ann was blown up by Ben, in one hit.", World.LastLine);
            Assert.Null(CauseTracker.Current);
        }

        [Fact]
        public void ThrownObjectThroughTheImpactDetector()
        {
            PlayerAvatar ann = World.Spawn("Ann");
            GameObject vase = new GameObject("Valuable Big Vase(Clone)");
            vase.AddComponent<PhysGrabObject>().lastPlayerGrabbing = World.Spawn("Ben");

            // The object name "Valuable Big Vase(Clone)" is expected to read as "Big Vase", and
            // the last grabber, Ben, is named as the thrower.
            vase.AddComponent<PhysGrabObjectImpactDetector>().OnCollisionStay(new Collision { gameObject = ann.gameObject });
            Assert.Equal("Ann was crushed by the Big Vase from Ben, in one hit.", World.LastLine);
        }

        [Theory]
        [InlineData("LostCause", "GaveUp")]
        [InlineData("Imposter", "Imposter")]
        [InlineData("FogMod", "Tentacle")]
        [InlineData("Betrayal", "LeftBehind")]
        [InlineData("SelfDestruct", "SelfDestruct")]
        [InlineData("MenuPageEsc", "SelfDestruct")]
        [InlineData("HitEnemy", "TumbledIntoEnemy")]
        [InlineData("Land", "Impact")]
        [InlineData("SemiAffectExploding", "Explosion")]
        [InlineData("Arena", "Arena")]
        [InlineData("HealthDrainer", "Drain")]
        [InlineData("", "Unknown")]
        public void KnownGameMethodOnTheStackNamesTheCause(string caller, string cause)
        {
            PlayerAvatar ann = World.Spawn("Ann");
            Action kill = () => World.Kill(ann);
            // Each case kills from inside a method whose class and name match a game or mod
            // method, so only the call stack tells the causes apart. The empty caller kills
            // directly and expects Unknown.
            switch (caller)
            {
                case "LostCause": Run.LostCause(kill); break;
                case "Imposter": TaxmansOrders.Imposter.Reveal(kill); break;
                case "FogMod": FogMod.Tentacle.Squeeze(kill); break;
                case "Betrayal": Run.Betrayal(kill); break;
                case "SelfDestruct": Run.SelfDestruct(kill); break;
                case "MenuPageEsc": MenuPageEsc.Quit(kill); break;
                case "HitEnemy": PlayerTumble.HitEnemy(kill); break;
                case "Land": PlayerTumble.Land(kill); break;
                case "SemiAffectExploding": SemiAffectExploding.Explode(kill); break;
                case "Arena": Arena.Crush(kill); break;
                case "HealthDrainer": HealthDrainer.Drain(kill); break;
                default: kill(); break;
            }
            Assert.Equal(World.Line("Ann", Enum.Parse<Cause>(cause)), World.LastLine);
        }

        [Fact]
        public void FogTentacleHoldingTheVictimWinsOverAnEnemy()
        {
            SemiFunc.enemiesSpawned.Add(World.Enemy("Enemy - Hunter", "Huntsman"));
            PlayerAvatar ann = World.Spawn("Ann");
            // A FogMod tentacle in Grab with Ann as its victim must win even though enemy index 0
            // is valid. Once the tentacle is Idle, the same index names the enemy again.
            FogMod.Tentacle.instance = new FogMod.Tentacle { state = FogMod.Tentacle.State.Grab, victim = ann };
            try
            {
                ann.playerHealth.Hurt(100, 0);
                Assert.Equal(World.Line("Ann", Cause.Tentacle), World.LastLine);
                FogMod.Tentacle.instance.state = FogMod.Tentacle.State.Idle;
                World.Spawn("Ben").playerHealth.Hurt(100, 0);
                Assert.Equal("Ben was killed by Huntsman, in one hit.", World.LastLine);
            }
            finally
            {
                FogMod.Tentacle.instance = null;
            }
        }

        [Fact]
        public void OneShotOnlyFromFullHealthWithinHalfASecond()
        {
            PlayerAvatar ann = World.Spawn("Ann");
            // Ann loses 20 first, so her death is not from full health and ends with a full stop.
            ann.playerHealth.Hurt(20, -1);
            World.Kill(ann);
            Assert.Equal(World.Line("Ann", Cause.Unknown, false), World.LastLine);

            PlayerAvatar ben = World.Spawn("Ben");
            // Ben is still at full health after the zero hit, but PlayerDeath comes 600 ms later,
            // past the half-second window.
            ben.playerHealth.Hurt(0, -1);
            Thread.Sleep(600);
            ben.PlayerDeath(-1);
            Assert.Equal(World.Line("Ben", Cause.Unknown, false), World.LastLine);
        }

        [Fact]
        public void LethalHitOnAnotherClientsPlayerReachesOnlyItsOwnerForTwoSeconds()
        {
            World.Reset(multiplayer: true);
            PlayerAvatar dan = World.Spawn("Dan", actor: 2);
            PlayerAvatar eve = World.Spawn("Eve", actor: 3);
            HurtCollider pit = new GameObject("Pit").AddComponent<HurtCollider>();
            pit.deathPit = true;
            // 99 damage leaves one health, so a hit on another client's player that does not kill
            // raises nothing.
            pit.playerDamage = 99;
            pit.PlayerHurt(dan);
            Assert.Empty(PhotonNetwork.Raised);
            pit.playerDamage = 100;
            pit.PlayerHurt(dan);
            pit.PlayerHurt(eve);
            // Only the owner of the hit player, actor 2, is targeted by the first event.
            Assert.Equal(new[] { 2 }, PhotonNetwork.Raised[0].Options.TargetActors);

            // Acting as Dan's client, the first Service takes in the pit cause and the second
            // delivers Dan's own record, so the line says DeathPit.
            PhotonNetwork.NetworkingClient.LocalPlayer = dan.photonView.Owner;
            PhotonNetwork.NetworkingClient.Service();
            World.Kill(dan);
            PhotonNetwork.NetworkingClient.Service();
            Assert.Equal(World.Line("Dan", Cause.DeathPit), World.LastLine);

            PhotonNetwork.NetworkingClient.LocalPlayer = eve.photonView.Owner;
            PhotonNetwork.NetworkingClient.Service();
            // Eve's cause was received but is 2.1 s old at her death, past the two-second limit,
            // so her line falls back to Unknown.
            Thread.Sleep(2100);
            World.Kill(eve);
            PhotonNetwork.NetworkingClient.Service();
            Assert.Equal(World.Line("Eve", Cause.Unknown), World.LastLine);
        }

        [Fact]
        public void VictimsRecordReachesEveryLogOnceAndMalformedEventsAreDropped()
        {
            PlayerAvatar ann = World.Spawn("Ann");
            World.Kill(ann);
            Assert.Single(DeathLog.Records);

            // In multiplayer the victim's client raises its record instead of logging it directly,
            // so the log stays empty until Service runs.
            World.Reset(multiplayer: true);
            World.Kill(World.Spawn("Ben"));
            Assert.Empty(DeathLog.Records);
            RaiseEventOptions all = new RaiseEventOptions { Receivers = ReceiverGroup.All };
            // A bare string, a two-element array and an array with a long third element are sent
            // on both codes 170 and 171. None of them may add a record or throw.
            foreach (object bad in new object[] { "x", new object[] { "x", 1 }, new object[] { "x", 1, 2L } })
            {
                PhotonNetwork.RaiseEvent(171, bad, all, default);
                PhotonNetwork.RaiseEvent(170, bad, all, default);
            }
            PhotonNetwork.NetworkingClient.Service();
            Assert.Equal(World.Line("Ben", Cause.Unknown), World.LastLine);
            Assert.Single(DeathLog.Records);
        }

        [Fact]
        public void RecordHoldsTheLevelAndTheSecondsSinceItStarted()
        {
            RunManager.instance.levelsCompleted = 2;
            // Level is levelsCompleted + 1, so 2 gives L3. The clock started at Reset's level
            // start, so 1.1 s shows as 00:01.
            Thread.Sleep(1100);
            World.Kill(World.Spawn("Ann"));
            World.StartLevel();
            World.Kill(World.Spawn("Ben"));

            Assert.Equal(new[] { "[L3 00:01]", "[L3 00:00]" },
                DeathLog.Records.Select(r => r.Format().Substring(15, 10)));
        }

        [Fact]
        public void NewRunClearsTheLogAndANewLevelKeepsIt()
        {
            World.Kill(World.Spawn("Ann"));
            World.StartLevel();
            Assert.Single(DeathLog.Records);
            RunManager.instance.ResetProgress();
            Assert.Empty(DeathLog.Records);
        }

        [Fact]
        public void TestDeathsFromTheConfigFileFillARealLevel()
        {
            // Reset had turned runIsLevel off. With it on, and TestFakeDeaths set by World's
            // config file, a level start adds seven made-up records.
            SemiFunc.runIsLevel = true;
            World.StartLevel();
            Assert.Equal(7, DeathLog.Records.Count);
        }

        [Fact]
        public void MapKeyShowsEveryRecord()
        {
            World.Kill(World.Spawn("Ann"));
            World.Kill(World.Spawn("Ben"));
            StringWriter screen = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(screen);
            try
            {
                World.Manager.SendMessage("OnGUI");
                Assert.Equal("", screen.ToString());
                SemiFunc.keysHeld.Add(InputKey.Map);
                World.Manager.SendMessage("OnGUI");
            }
            finally
            {
                Console.SetOut(console);
            }
            // The assertion relies on the test host's GUI.Label writing its text and a newline to
            // Console.Out.
            Assert.Equal(string.Join("\n", DeathLog.Records.Select(r => r.Format())) + Environment.NewLine,
                screen.ToString());
        }
    }
}
