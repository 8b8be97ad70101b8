/*
 * Holds the cause and log data types, the shared death log and the network layer that spreads it.
 * DeathLog.Report turns a DeathContext from CauseTracker into a DeathRecord and passes it to
 * DeathNetwork. In multiplayer every client, the sender included, receives it through OnEvent and
 * appends it to Records; in singleplayer it is added directly. DeathNetwork also carries a cause,
 * packed as a delimited string, from an attacker's client to the victim's. RoundDirector.Start
 * registers the event handler and restarts the level clock, and RunManager.ResetProgress empties
 * the log.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace HowTheyDied
{
    // === The cause ===
    internal sealed class DeathContext
    {
        internal Cause Cause;
        internal string EnemyKey = "";
        internal string EnemyName = "";
        internal string Item = "";
        internal string Teammate = "";

        // When the cause was noted; a cause from another client counts for two seconds.
        internal float Time = UnityEngine.Time.time;

        /// <summary>
        /// Always returns an Enemy cause. The name falls back to a placeholder when the enemy or
        /// its parent is missing or unnamed, and EnemyKey stays empty when there is no parent.
        /// </summary>
        internal static DeathContext FromEnemy(Enemy enemy)
        {
            DeathContext context = new DeathContext { Cause = Cause.Enemy };
            EnemyParent parent = enemy != null ? enemy.EnemyParent : null;
            if (parent != null)
            {
                context.EnemyName = parent.enemyName;
                context.EnemyKey = Key(parent.gameObject.name);
            }
            if (string.IsNullOrEmpty(context.EnemyName))
            {
                context.EnemyName = "something";
            }
            return context;
        }

        /// <summary>
        /// Example: "Enemy - Clown Bot(Clone)" becomes "Clown Bot" after Clean, then "clown bot" in
        /// lower case, then "clownbot" once non-alphanumerics are removed.
        /// </summary>
        internal static string Key(string objectName)
        {
            string key = Clean(objectName).ToLowerInvariant();
            if (key.StartsWith("enemy"))
            {
                key = key.Substring(5);
            }
            return Regex.Replace(key, "[^a-z0-9]", "");
        }

        internal static string Clean(string objectName)
        {
            if (string.IsNullOrEmpty(objectName))
            {
                return "";
            }
            // Example: "Valuable - Big Vase(Clone)" becomes "Big Vase"; the prefix match ignores
            // case and also takes an optional dash with spaces around it.
            string name = objectName.Replace("(Clone)", "");
            name = Regex.Replace(name, "^(Valuable|Item|Enemy)\\s*-?\\s*", "", RegexOptions.IgnoreCase);
            return name.Trim();
        }

        internal string Pack()
        {
            // Fields are joined with the ASCII unit separator in a fixed order that Unpack reads
            // back by position; the cause travels as its integer value.
            return string.Join("\u001F", new string[]
            {
                ((int)Cause).ToString(), EnemyKey, EnemyName, Item, Teammate
            });
        }

        internal static DeathContext Unpack(string packed)
        {
            string[] parts = (packed ?? "").Split('\u001F');
            // Rejects input with fewer than five parts or a non-numeric cause; any parts beyond
            // the fifth are ignored.
            if (parts.Length < 5 || !int.TryParse(parts[0], out int cause))
            {
                return null;
            }
            return new DeathContext
            {
                Cause = (Cause)cause,
                EnemyKey = parts[1],
                EnemyName = parts[2],
                Item = parts[3],
                Teammate = parts[4]
            };
        }

        public override string ToString()
        {
            return Cause + " fiende=" + EnemyName + "(" + EnemyKey + ") föremål=" + Item +
                   " lagkamrat=" + Teammate;
        }
    }

    // === The log ===
    internal sealed class DeathRecord
    {
        internal string Text;
        internal int Level;
        internal int Seconds;

        /// <summary>
        /// An object array of string and ints is what the event payload carries; Unpack expects the
        /// same three positions and types.
        /// </summary>
        internal object[] Pack()
        {
            return new object[] { Text, Level, Seconds };
        }

        internal static DeathRecord Unpack(object[] data)
        {
            // Returns null on any length or type mismatch, so OnEvent drops malformed events.
            if (data.Length != 3 || !(data[0] is string text) || !(data[1] is int level) || !(data[2] is int seconds))
            {
                return null;
            }
            return new DeathRecord { Text = text, Level = level, Seconds = seconds };
        }

        internal string Format()
        {
            // Example: Level 2 with Seconds 125 shows as [L2 02:05] inside a colour rich-text tag.
            return $"<color=#B01818>[L{Level} {Seconds / 60:00}:{Seconds % 60:00}]</color> {Text}";
        }
    }

    internal static class DeathLog
    {
        internal static readonly List<DeathRecord> Records = new List<DeathRecord>();

        // Set when the level is loaded: death time is measured from there, and the log is
        // carried along down the levels.
        private static float levelStart;

        // === Only the actual victim calls this — each death is handed out once ===
        internal static void Report(PlayerAvatar victim, DeathContext context, bool oneShot)
        {
            // Level is levelsCompleted plus one, or 0 without a RunManager; Seconds is rounded
            // from the level start and clamped at zero.
            DeathRecord record = new DeathRecord
            {
                Text = Lines.Build(victim.playerName, context, oneShot),
                Level = RunManager.instance != null ? RunManager.instance.levelsCompleted + 1 : 0,
                Seconds = Mathf.Max(0, Mathf.RoundToInt(Time.time - levelStart))
            };

            // The record isn't added here. It reaches Records through SendDeath: directly in
            // singleplayer, or through the echoed event in multiplayer.
            DeathNetwork.SendDeath(record);
        }

        internal static void Add(DeathRecord record)
        {
            Records.Add(record);
            Plugin.Log.LogInfo("Dödsfall " + Records.Count + ": [L" + record.Level + " " + record.Seconds + "s] " + record.Text);
        }

        internal static void LevelStarted()
        {
            levelStart = Time.time;

            // For testing: fills the log with made-up deaths.
            if (Plugin.TestFakeDeaths.Value && SemiFunc.RunIsLevel())
            {
                AddFakeDeaths();
            }
        }

        private static void AddFakeDeaths()
        {
            string[] names = { "Testbot", "Dummy", "Crash Test" };
            DeathContext[] examples =
            {
                new DeathContext { Cause = Cause.Enemy, EnemyKey = "hunter", EnemyName = "Huntsman" },
                new DeathContext { Cause = Cause.Enemy, EnemyKey = "gnome", EnemyName = "Gnome" },
                new DeathContext { Cause = Cause.TeammateMelee, Item = "Frying Pan", Teammate = "Dummy" },
                new DeathContext { Cause = Cause.Object, Item = "Big Vase" },
                new DeathContext { Cause = Cause.DeathPit },
                new DeathContext { Cause = Cause.GaveUp },
                new DeathContext { Cause = Cause.Tentacle }
            };

            // Falls back to level 1 here, unlike Report's 0, when there is no RunManager.
            int level = RunManager.instance != null ? RunManager.instance.levelsCompleted + 1 : 1;

            foreach (DeathContext context in examples)
            {
                // These go straight to Add and are never sent over the network, so each client
                // sees only its own made-up deaths.
                Add(new DeathRecord
                {
                    Text = Lines.Build(names[UnityEngine.Random.Range(0, names.Length)], context,
                        UnityEngine.Random.value < 0.3f),
                    Level = level,
                    Seconds = UnityEngine.Random.Range(10, 400)
                });
            }
        }

        internal static void Clear()
        {
            if (Records.Count > 0)
            {
                Plugin.Log.LogInfo("Ny run: dödslistan nollställd.");
            }
            Records.Clear();
        }
    }

    [HarmonyPatch(typeof(RunManager), "ResetProgress")]
    internal static class ResetProgressPatch
    {
        private static void Postfix()
        {
            DeathLog.Clear();
        }
    }

    // RoundDirector starts on every level: the network handler is registered and the
    // level clock restarts.
    [HarmonyPatch(typeof(RoundDirector), "Start")]
    internal static class RoundStartPatch
    {
        private static void Postfix()
        {
            // Register is guarded by a flag, so repeated level starts attach the handler once.
            DeathNetwork.Register();
            DeathLog.LevelStarted();
        }
    }

    // === Two kinds of event: cause and record ===
    internal static class DeathNetwork
    {
        private const byte EventContext = 170;
        private const byte EventDeath = 171;
        private static bool registered;

        internal static void Register()
        {
            // With no networking client yet, nothing is set, and a later level start tries again.
            if (registered || PhotonNetwork.NetworkingClient == null)
            {
                return;
            }
            PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
            registered = true;
        }

        // === "This was your cause of death" — straight to the victim ===
        internal static void SendContext(PlayerAvatar victim, DeathContext context)
        {
            Photon.Realtime.Player owner = victim.photonView.Owner;
            if (owner == null)
            {
                return;
            }
            // Targeting the owner's actor number sends the cause only to the victim's client,
            // where OnEvent stores it with CauseTracker.Remote; the payload is the view ID plus
            // the packed string.
            RaiseEventOptions options = new RaiseEventOptions { TargetActors = new[] { owner.ActorNumber } };
            PhotonNetwork.RaiseEvent(EventContext, new object[] { victim.photonView.ViewID, context.Pack() }, options,
                SendOptions.SendReliable);
        }

        // === "This died, by this" — to everyone, the sender included; alone, straight into the log ===
        internal static void SendDeath(DeathRecord record)
        {
            if (!SemiFunc.IsMultiplayer())
            {
                DeathLog.Add(record);
                return;
            }
            // ReceiverGroup.All includes the sender, so the reporting client adds its own death
            // through OnEvent, like everyone else.
            RaiseEventOptions options = new RaiseEventOptions { Receivers = ReceiverGroup.All };
            PhotonNetwork.RaiseEvent(EventDeath, record.Pack(), options, SendOptions.SendReliable);
        }

        private static void OnEvent(EventData e)
        {
            if (e.Code == EventContext)
            {
                object[] data = e.CustomData as object[];
                // Payloads of any other shape, or strings that Unpack rejects, are ignored.
                if (data != null && data.Length == 2 && data[0] is int viewID && data[1] is string packed)
                {
                    DeathContext context = DeathContext.Unpack(packed);
                    if (context != null)
                    {
                        CauseTracker.Remote(viewID, context);
                    }
                }
                return;
            }
            if (e.Code == EventDeath)
            {
                object[] data = e.CustomData as object[];
                DeathRecord record = data != null ? DeathRecord.Unpack(data) : null;
                if (record != null)
                {
                    DeathLog.Add(record);
                }
            }
        }
    }
}
