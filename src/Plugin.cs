/*
 * Loads the plug-in. Awake keeps the logger, reads the TestFakeDeaths switch from config and
 * applies every Harmony patch in this assembly. OnGUI draws the whole death log as one label while
 * the map key is held.
 */
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace HowTheyDied
{
    [BepInPlugin(Guid, "HowTheyDied", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal const string Guid = "howtheydied";

        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> TestFakeDeaths;

        private void Awake()
        {
            Log = Logger;
            TestFakeDeaths = Config.Bind("Testing", "TestFakeDeaths", false,
                "Fills the death log with made-up deaths at each level start.");
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo("Laddad.");
        }

        // The log is shown while the map key is held.
        private void OnGUI()
        {
            if (DeathLog.Records.Count == 0 || !SemiFunc.InputHold(InputKey.Map))
            {
                return;
            }
            // Each record's Format text, colour tags included, goes on its own line in an 800 by
            // 1000 box at the top left.
            GUI.Label(new Rect(20, 20, 800, 1000), string.Join("\n", DeathLog.Records.Select(r => r.Format())));
        }
    }
}
