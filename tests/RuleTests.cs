/*
 * Pins down the rules behind the log lines: the order in which CauseTracker.Classify tries its
 * sources, how a hurt collider or an impact becomes a cause, how a DeathContext is packed, how
 * names are cleaned, and how a record is formatted. Each test calls those members directly.
 */
using System;
using UnityEngine;
using Xunit;

namespace HowTheyDied.Tests
{
    // The rules that the jobs rest on.
    public class RuleTests
    {
        public RuleTests()
        {
            World.Reset();
        }

        [Fact]
        public void ClassifyTakesEnemyIndexThenHurtSourceThenRemoteThenStack()
        {
            PlayerAvatar ann = World.Spawn("Ann");
            SemiFunc.enemiesSpawned.Add(World.Enemy("Enemy - Hunter", "Huntsman"));
            CauseTracker.Remote(ann.photonView.ViewID, new DeathContext { Cause = Cause.Arena });
            // A hurt source in Current and a remote cause for Ann's view are both present, so each
            // assertion shows which source wins.
            CauseTracker.Current = victim => new DeathContext { Cause = Cause.DeathPit };
            try
            {
                // A valid enemy index beats every other source, and index -1 falls to the Current
                // hurt source.
                Assert.Equal(Cause.Enemy, CauseTracker.Classify(ann, 0).Cause);
                Assert.Equal(Cause.DeathPit, CauseTracker.Classify(ann, -1).Cause);
                // A Current that throws is expected to be skipped rather than fail the death, so
                // index 7, which is out of range, reaches the remote cause.
                CauseTracker.Current = victim => throw new MissingFieldException();
                Assert.Equal(Cause.Arena, CauseTracker.Classify(ann, 7).Cause);
                Assert.Null(CauseTracker.ForOther(World.Spawn("Ben"), -1));
            }
            finally
            {
                CauseTracker.Current = null;
            }
        }

        /// <summary>
        /// Builds a "Hazard - Spikes(Clone)" root with the HurtCollider on a child and puts any
        /// explosion or gun marker on the root, so the lookups must search the parents.
        /// </summary>
        private static HurtCollider Collider(PlayerAvatar causer, string part = null)
        {
            GameObject root = new GameObject("Hazard - Spikes(Clone)");
            GameObject body = new GameObject("Hurt");
            body.transform.parent = root.transform;
            if (part == "explosion")
            {
                root.AddComponent<ParticlePrefabExplosion>();
            }
            if (part == "gun")
            {
                root.AddComponent<ItemGunBullet>();
            }
            HurtCollider hurt = body.AddComponent<HurtCollider>();
            hurt.playerCausingHurt = causer;
            return hurt;
        }

        [Fact]
        public void HurtColliderBranches()
        {
            PlayerAvatar ann = World.Spawn("Ann");
            PlayerAvatar ben = World.Spawn("Ben");

            HurtCollider pit = Collider(null);
            pit.deathPit = true;
            pit.enemyHost = World.Enemy("Enemy - Hunter", "Huntsman");
            Assert.Equal(Cause.DeathPit, CauseTracker.FromHurtCollider(pit, ann).Cause);
            pit.deathPit = false;
            Assert.Equal("Huntsman", CauseTracker.FromHurtCollider(pit, ann).EnemyName);

            HurtCollider blast = Collider(ann, "explosion");
            // An explosion caused by the victim is self-inflicted. When the override is set, it is
            // blamed instead of playerCausingHurt.
            Assert.Equal(Cause.SelfInflicted, CauseTracker.FromHurtCollider(blast, ann).Cause);
            blast.playerCausingHurtOverride = ben;
            Assert.Equal("Ben", CauseTracker.FromHurtCollider(blast, ann).Teammate);
            Assert.Equal(Cause.Explosion, CauseTracker.FromHurtCollider(Collider(null, "explosion"), ann).Cause);

            Assert.Equal(Cause.TeammateShot, CauseTracker.FromHurtCollider(Collider(ben, "gun"), ann).Cause);
            // A bullet with no causer counts as self-inflicted, unlike an explosion with no
            // causer.
            Assert.Equal(Cause.SelfInflicted, CauseTracker.FromHurtCollider(Collider(null, "gun"), ann).Cause);

            DeathContext hazard = CauseTracker.FromHurtCollider(Collider(null), ann);
            // Only "(Clone)" is cut from the hazard name, and its "Hazard - " prefix stays.
            Assert.Equal((Cause.Hazard, "Hazard - Spikes"), (hazard.Cause, hazard.Item));
        }

        [Fact]
        public void HeldItemsAndImpactsBlameTheLastGrabber()
        {
            PlayerAvatar ann = World.Spawn("Ann");
            GameObject pan = new GameObject("Item Frying Pan(Clone)");
            PhysGrabObject grab = pan.AddComponent<PhysGrabObject>();
            pan.AddComponent<ItemAttributes>();
            HurtCollider hurt = new GameObject("Hurt").AddComponent<HurtCollider>();
            hurt.transform.parent = pan.transform;
            PhysGrabObjectImpactDetector impact = pan.AddComponent<PhysGrabObjectImpactDetector>();

            // With no Item on ItemAttributes, the name comes from the object "Item Frying
            // Pan(Clone)" as "Frying Pan".
            DeathContext melee = CauseTracker.FromHurtCollider(hurt, ann);
            Assert.Equal((Cause.Melee, "Frying Pan"), (melee.Cause, melee.Item));
            Assert.Equal((Cause.Object, "Frying Pan"), (CauseTracker.FromImpact(impact, ann).Cause, CauseTracker.FromImpact(impact, ann).Item));

            // The last grabber decides between self and teammate for both the held hit and the
            // impact.
            grab.lastPlayerGrabbing = ann;
            Assert.Equal(Cause.SelfMelee, CauseTracker.FromHurtCollider(hurt, ann).Cause);
            Assert.Equal(Cause.ObjectSelf, CauseTracker.FromImpact(impact, ann).Cause);

            grab.lastPlayerGrabbing = World.Spawn("Ben");
            pan.GetComponent<ItemAttributes>().item = new Item { itemName = "Pan" };
            DeathContext teammate = CauseTracker.FromHurtCollider(hurt, ann);
            Assert.Equal((Cause.TeammateMelee, "Pan", "Ben"), (teammate.Cause, teammate.Item, teammate.Teammate));
            Assert.Equal("Pan", CauseTracker.FromImpact(impact, ann).Item);
        }

        [Fact]
        public void CausePacksAndUnpacksMalformedAsNull()
        {
            DeathContext context = new DeathContext
            {
                Cause = Cause.TeammateMelee, EnemyKey = "k", EnemyName = "n", Item = "i", Teammate = "t"
            };
            // Fields are joined by the U+001F separator, and extra trailing fields are ignored.
            // Too few fields, a cause that is not a number, or null input all give null.
            Assert.Equal(context.ToString(), DeathContext.Unpack(context.Pack() + "\u001Fextra").ToString());
            Assert.Null(DeathContext.Unpack("7\u001Fk\u001Fn\u001Fi"));
            Assert.Null(DeathContext.Unpack("x\u001Fk\u001Fn\u001Fi\u001Ft"));
            Assert.Null(DeathContext.Unpack(null));
        }

        [Fact]
        public void KeyAndCleanStripPrefixesAndClones()
        {
            // Key strips every leading "Enemy" and the "(Clone)", then lowers the case. Clean
            // drops a leading enemy or Valuable word in either case, whether a dash or a space
            // follows it, and keeps the rest as written.
            Assert.Equal("duck", DeathContext.Key("Enemy Enemy Duck(Clone)"));
            Assert.Equal("Hunter", DeathContext.Clean("enemy - Hunter(Clone)"));
            Assert.Equal("Big Vase", DeathContext.Clean("Valuable-Big Vase"));
            Assert.Equal("My Item", DeathContext.Clean("My Item"));
            Assert.Equal("", DeathContext.Key(null));
        }

        [Fact]
        public void FormatColoursLevelAndTime()
        {
            // Seconds become minutes and seconds with two digits each, so 125 gives 02:05. Minutes
            // are not capped, so 6000 gives 100:00.
            Assert.Equal("<color=#B01818>[L3 02:05]</color> x", new DeathRecord { Text = "x", Level = 3, Seconds = 125 }.Format());
            Assert.Equal("<color=#B01818>[L1 100:00]</color> x", new DeathRecord { Text = "x", Level = 1, Seconds = 6000 }.Format());
        }
    }
}
