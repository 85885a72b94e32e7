/*
 * Registers the First To N plugin. It binds the match target, win display and team settings, and
 * carries over values from older settings. It applies the Harmony patches in the assembly and
 * creates one hidden, persistent object that hosts the Match, Bar and TeamPaint components. Each
 * single-mode scene load calls Match.OnLobbyLoaded. A change to the team or display setting
 * refreshes ShowWinsRow, and a team change also refreshes any WinCounterUI in the scene.
 */
using HarmonyLib;
using UnityEngine;

namespace MatchTarget
{
    [BepInEx.BepInPlugin(Guid, Name, Version)]
    public class Plugin : BepInEx.BaseUnityPlugin
    {
        public const string Guid = "stickfight.matchtarget";
        public const string Name = "First To N";
        public const string Version = "1.1.0";
        internal static BepInEx.Logging.ManualLogSource Log;
        internal static BepInEx.Configuration.ConfigEntry<string> FirstTo;
        internal static BepInEx.Configuration.ConfigEntry<WinDisplay> Display;
        internal static BepInEx.Configuration.ConfigEntry<bool> Teams;

        internal static int WinsNeeded
        {
            // "Endless" and any other non-number give 0: "20" gives 20, while "Endless" gives 0.
            get { int n; return int.TryParse(FirstTo.Value, out n) ? n : 0; }
        }

        private const string Endless = "Endless";
        /// <summary>
        /// Listed in rising order, which Nearest depends on to break ties toward the smaller
        /// target.
        /// </summary>
        private static readonly string[] Targets = { "3", "5", "10", "20", "50", "100", Endless };

        private void Awake()
        {
            Log = Logger;
            // carry over the old WinsNeeded setting
            string old = SFQoL.QolConfig.Old(Config, "Match", "WinsNeeded");
            FirstTo = Config.Bind("Match", "FirstTo", "10",
                new BepInEx.Configuration.ConfigDescription(
                    "Round wins that win the match. Then everyone goes back to the lobby. Endless = the game's endless matches.",
                    new BepInEx.Configuration.AcceptableValueList<string>(Targets)));
            // Set after Bind so the carried-over number is snapped onto one of Targets; the
            // orphaned key itself goes when DropOld runs.
            if (old != null) FirstTo.Value = Nearest(old);
            // old value types can't be retyped under the same definition - start the new enum fresh
            string oldBar = SFQoL.QolConfig.Old(Config, "Match", "ScoreBar");
            Display = Config.Bind("Match", "WinDisplay", WinDisplay.Bar, "Bar = a score bar at the top. Corners = the game's counters; Off = none. SHOW WINS (GAME OPTIONS) sets it too.");
            // Only an old bar value of "false" (trimmed, any case) maps to Corners; anything else
            // keeps the Bar default.
            if (oldBar != null && oldBar.Trim().ToLowerInvariant() == "false") Display.Value = WinDisplay.Corners;
            Teams = Config.Bind("Match", "Teams", false,
                "2 against 2: P1 + P2 against P3 + P4, with P1 and P3 as captains. Teammates wear matching colours and can't hurt each other; a round is won when only one team is left, and wins count per team. Local play only.");
            Teams.SettingChanged += delegate { ShowWinsRow.RefreshTeams(); var wc = Object.FindObjectOfType<WinCounterUI>(); if (wc != null) wc.RefreshWinTexts(); };
            // Must come after both Old reads, because it clears the orphan store and saves, so the
            // old values are gone afterwards.
            SFQoL.QolConfig.DropOld(Config);
            Display.SettingChanged += delegate { ShowWinsRow.Refresh(); };
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            var go = new GameObject("MatchTarget");
            // DontDestroyOnLoad keeps this host and its components alive across scene loads.
            Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<Match>();
            go.AddComponent<Bar>();
            go.AddComponent<TeamPaint>();
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += (scene, mode) =>
            {
                if (mode == UnityEngine.SceneManagement.LoadSceneMode.Single) Match.OnLobbyLoaded();
            };
            Logger.LogInfo(Name + " " + Version + " loaded.");
        }

        /// <summary>
        /// Maps a legacy number onto the closest allowed target: unparsable text gives "10", and
        /// zero or less gives Endless. Distances compare with strict less-than, so ties keep the
        /// earlier, smaller target: 7 gives "5" (2 away versus 3), 15 gives "10" (tie with 20), 80
        /// gives "100".
        /// </summary>
        private static string Nearest(string old)
        {
            int n;
            if (!int.TryParse(old.Trim(), out n)) return "10";
            if (n <= 0) return Endless;
            string best = Targets[0];
            foreach (string t in Targets)
            {
                int v;
                // Endless fails TryParse and so is never picked here.
                if (int.TryParse(t, out v) && Mathf.Abs(v - n) < Mathf.Abs(int.Parse(best) - n)) best = t;
            }
            return best;
        }
    }
}
