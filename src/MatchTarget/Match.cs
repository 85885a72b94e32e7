/*
 * Counts round wins in local matches and, once a player or team reaches the target, ends the match
 * with a banner, slows time and returns to the lobby, then creates the human players again with
 * the devices they had. RoundOver counts each finished round and calls End when the target is
 * reached; End sets the shared Ending and endAt and shows the banner through the instance kept in
 * inst. That instance's LateUpdate drives everything timed: easing managerTime down, calling
 * BackToLobby when endAt passes, rejoining players, freeing assets and animating the banner.
 * OnLobbyLoaded clears the wins and ending state and starts the rejoin window and the delayed
 * asset free.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MatchTarget
{
    internal class Match : MonoBehaviour
    {
        /// <summary>
        /// Only when this is true are rounds counted; network matches or SFQoL.Compat.Rounds leave
        /// the game's own round handling untouched.
        /// </summary>
        public static bool Local
        {
            get { return !MatchmakingHandler.IsNetworkMatch && !SFQoL.Compat.Rounds; }
        }
        /// <summary>
        /// With WinsNeeded at 0, wins are still counted in local play but the match never ends.
        /// </summary>
        public static bool Active { get { return Plugin.WinsNeeded > 0 && Local; } }
        public static int Target { get { return Plugin.WinsNeeded; } }

        // Round wins, kept under the team's key when a team won the round
        // and under the winner's player id otherwise.
        static readonly Dictionary<int, int> wins = new Dictionary<int, int>();

        // The team the last round resolved to, or -1 when no team won it.
        public static int RoundTeam = -1;

        // The players that were in the game when the match ended, with the
        // device each was using, so they can be created again in the lobby.
        class Rejoin
        {
            public int Id;
            public bool Keyboard;
            public string Type;
            public string Name;
            public int Sort;
        }

        static readonly List<Rejoin> rejoin = new List<Rejoin>();
        static float rejoinUntil = -1f;
        /// <summary>
        /// CreatePlayer is reached by reflection; if it isn't found this is null and TickRejoin
        /// waits without doing anything.
        /// </summary>
        static readonly MethodInfo createPlayer = AccessTools.Method(typeof(ControllerHandler), "CreatePlayer");
        /// <summary>
        /// While set, RoundOver returns false for every round; it is cleared by LateUpdate at endAt
        /// or by OnLobbyLoaded.
        /// </summary>
        public static bool Ending;
        static float endAt;
        /// <summary>
        /// Serves both as the delay before the return to the lobby and as the banner's visible
        /// span.
        /// </summary>
        const float BannerTime = 5f;
        static Match inst;

        public static int Wins(int id)
        {
            int r;
            return wins.TryGetValue(id, out r) ? r : 0;
        }

        // Counts the round for its winner; returns false when the round
        // must not be finished the usual way.
        public static bool RoundOver(GameManager gm)
        {
            // Reset first so an early return never leaves the previous round's team behind.
            RoundTeam = -1;
            if (Ending) return false;
            if (!Local) return true;
            bool teams = Teams.Play;
            // In team play the first call decides the round; later calls for the same round return
            // false and count nothing.
            if (teams && Teams.Decided) return false;
            Controller alive = null;
            // If several players are alive, the first non-null one is treated as the winner.
            foreach (Controller pc in gm.playersAlive)
            {
                if (pc != null) { alive = pc; break; }
            }
            int team = teams && alive != null ? SFQoL.TeamPalette.TeamOf(alive.playerID) : -1;
            if (teams)
            {
                // the round is decided only once
                Teams.Decided = true;
                RoundTeam = team;
            }
            // In the menu the tally is wiped instead of counted.
            if (GameManager.stillInMenu) { wins.Clear(); return true; }
            // A round with no survivor counts for no one.
            if (alive == null) return true;
            // Team wins go under Teams.Key so they are tallied apart from player ids. Example: P2
            // (id 1) wins without teams, key 1 goes from 2 to 3, and with Target 3 End is called
            // and false returned.
            int key = team >= 0 ? Teams.Key(team) : alive.playerID;
            int n = Wins(key) + 1;
            wins[key] = n;
            if (!Active || n < Target) return true;
            End(gm, alive, team);
            return false;
        }

        static void End(GameManager gm, Controller winner, int team)
        {
            Ending = true;
            endAt = Time.unscaledTime + BannerTime;
            // Setting Ending before the banner lets the next LateUpdate start slowing time.
            GameManager.inFight = false;
            CharacterStats s = winner.GetComponent<CharacterStats>();
            // The final round is added to the winner's own counter so the refreshed win texts
            // include it.
            if (s != null) s.wins++;
            var counters = FindObjectOfType<WinCounterUI>();
            if (counters != null) counters.RefreshWinTexts();
            Plugin.Log.LogInfo((team >= 0 ? "Team " + Teams.Name(team) : "P" + (winner.playerID + 1)) + " wins the match.");
            if (inst != null) inst.ShowBanner(winner, team, gm);
        }

        public static void OnLobbyLoaded()
        {
            wins.Clear();
            Teams.OnLobbyLoaded();
            // A lobby loaded while still ending would otherwise keep the slowed time.
            if (Ending) TimeHandler.managerTime = 1f;
            Ending = false;
            if (inst != null) inst.HideBanner();
            // Remembered players get six seconds from lobby load to have their devices found.
            if (rejoin.Count > 0) rejoinUntil = Time.unscaledTime + 6f;

            // Free unused assets a couple of frames after the lobby loads.
            freeAt = 2;
            FreeOnMap = true;
        }

        // Unused assets are freed once, and the time it took and the
        // longest frame while it ran are logged.
        internal static bool FreeOnMap;
        static AsyncOperation freeing;
        static float freeStart, freeWorst;
        static int freeAt = -1;
        static void TickFree()
        {
            if (freeing != null)
            {
                // Tracks the longest unscaled frame while the unload runs.
                freeWorst = Mathf.Max(freeWorst, Time.unscaledDeltaTime);
                if (!freeing.isDone) return;
                Plugin.Log.LogDebug("Unused assets freed in " + ((Time.realtimeSinceStartup - freeStart) * 1000).ToString("0") + " ms (longest frame " + (freeWorst * 1000f).ToString("0") + " ms).");
                freeing = null;
            }
            // A negative value means no unload is scheduled.
            if (freeAt < 0 || --freeAt > 0) return;
            freeAt = -1;
            freeStart = Time.realtimeSinceStartup;
            freeWorst = 0f;
            freeing = Resources.UnloadUnusedAssets();
        }

        static void BackToLobby()
        {
            rejoin.Clear();
            ControllerHandler ch = ControllerHandler.Instance;
            if (ch != null)
            {
                foreach (Controller pc in ch.players)
                {
                    CharacterActions a = pc != null ? pc.PlayerActions : null;
                    // AI players and bot devices are skipped so only humans are brought back.
                    if (a == null || pc.isAI || SFQoL.Compat.IsBotDevice(a.Device)) continue;
                    // Keyboard players are stored by flag alone; gamepads by type name, device
                    // name and sort order, which TickRejoin must all match.
                    if (a.InputType == InputType.Keyboard) rejoin.Add(new Rejoin { Id = pc.playerID, Keyboard = true });
                    else if (a.Device != null) rejoin.Add(new Rejoin { Id = pc.playerID, Type = a.Device.GetType().Name, Name = a.Device.Name, Sort = a.Device.SortOrder });
                }
            }
            // Sorted by id so TickRejoin creates players in id order.
            rejoin.Sort(delegate (Rejoin x, Rejoin y) { return x.Id.CompareTo(y.Id); });
            // Normal time is restored before the restart since the ending had slowed it.
            TimeHandler.managerTime = 1f;
            GameManager.Instance.RestartGame();
        }

        static bool Uses(ControllerHandler ch, InControl.InputDevice d)
        {
            foreach (Controller pc in ch.players)
            {
                if (pc != null && pc.PlayerActions != null && pc.PlayerActions.Device == d) return true;
            }
            return false;
        }

        static bool HasKeyboard(ControllerHandler ch)
        {
            foreach (Controller pc in ch.players)
            {
                if (pc != null && pc.PlayerActions != null && pc.PlayerActions.InputType == InputType.Keyboard) return true;
            }
            return false;
        }

        // Back in the lobby, each remembered player is created again with
        // the device it was using. A player whose device is already in use
        // is skipped, and one whose device is not found before the time
        // runs out is dropped.
        static void TickRejoin()
        {
            // A negative deadline means no rejoin is pending.
            if (rejoinUntil < 0f) return;
            ControllerHandler ch = ControllerHandler.Instance;
            // Returning here keeps the list, so rejoin simply retries next frame until input and
            // the handler are ready.
            if (ch == null || createPlayer == null || !InControl.InputManager.IsSetup) return;
            for (int i = 0; i < rejoin.Count; i++)
            {
                var r = rejoin[i];
                InControl.InputDevice d = null;
                bool held = false;
                // A keyboard player is dropped if a keyboard is already in use; otherwise it is
                // created with a null device.
                if (r.Keyboard) held = HasKeyboard(ch);
                else foreach (InControl.InputDevice c in InControl.InputManager.Devices)
                    {
                        // Only the first device matching all three stored values is considered.
                        if (c == null || c.GetType().Name != r.Type || c.Name != r.Name || c.SortOrder != r.Sort) continue;
                        if (Uses(ch, c)) { held = true; break; }
                        d = c;
                        break;
                    }
                // The i-- keeps the loop on the entry that slid into this slot.
                if (held) { rejoin.RemoveAt(i--); continue; }
                if (!r.Keyboard && d == null)
                {
                    // Returning here also holds back every later entry until this device appears
                    // or the window ends.
                    if (Time.unscaledTime < rejoinUntil) return;
                    rejoin.RemoveAt(i--);
                    continue;
                }
                // Ids are handed out in join order, so a player can only get
                // its own back once every one joined before it has.
                if (ch.players.Count < r.Id && Time.unscaledTime < rejoinUntil) return;
                // A failed creation is logged and the entry is dropped like a successful one.
                try { createPlayer.Invoke(ch, new object[] { r.Keyboard ? null : d, r.Keyboard }); }
                catch (Exception e) { Plugin.Log.LogWarning("Couldn't bring P" + (r.Id + 1) + " back: " + e.Message); }
                rejoin.RemoveAt(i--);
            }
            // Reached only when every entry has been handled, so the window closes and the log
            // line is written once.
            rejoinUntil = -1f;
            Plugin.Log.LogInfo("Players are back in the lobby.");
        }

        /// <summary>
        /// The static code reaches the banner and ticks through the last instance that awoke.
        /// </summary>
        void Awake() { inst = this; }

        void LateUpdate()
        {
            TickRejoin();
            TickFree();
            // The canvas is built lazily, and again if it is destroyed.
            if (canvas == null) Build();
            SFQoL.Ui.Attach(canvas);
            if (PauseManager.isPaused)
            {
                // Pausing pushes both deadlines forward by the paused time, so the ending and
                // banner don't run out while paused.
                if (Ending) endAt += Time.unscaledDeltaTime;
                if (bannerAt >= 0) bannerAt += Time.unscaledDeltaTime;
            }
            if (Ending)
            {
                // Eases toward 0.25 at 1.5 per unscaled second, so from 1 it takes half a second.
                TimeHandler.managerTime = Mathf.MoveTowards(TimeHandler.managerTime, 0.25f, Time.unscaledDeltaTime * 1.5f);
                if (Time.unscaledTime >= endAt)
                {
                    Ending = false;
                    BackToLobby();
                }
            }
            AnimateBanner();
        }

        Canvas canvas;
        RectTransform banner;
        CanvasGroup bannerGroup;
        TextMeshProUGUI bannerTitle, bannerSub;
        Image bannerBar;
        AudioSource au;
        float bannerAt = -1f;

        void ShowBanner(Controller winner, int team, GameManager gm)
        {
            if (canvas == null) Build();
            var colour = team >= 0 ? Teams.Colour(team) : SFQoL.Ui.PlayerColor(winner);
            bannerTitle.text = team >= 0 ? "TEAM " + Teams.Name(team) + " WINS" : "P" + (winner.playerID + 1) + " WINS THE MATCH";
            bannerTitle.color = colour;
            bannerSub.text = "FIRST TO " + Target;
            bannerBar.color = colour;
            bannerAt = Time.unscaledTime;
            // A random one of the game's win clips plays, if it has any.
            if (gm.winClips != null && gm.winClips.Length > 0)
                au.PlayOneShot(gm.winClips[UnityEngine.Random.Range(0, gm.winClips.Length)]);
        }

        void HideBanner()
        {
            bannerAt = -1f;
            if (bannerGroup != null) bannerGroup.alpha = 0f;
        }

        void AnimateBanner()
        {
            // Relies on Build having run, which LateUpdate ensures before calling this.
            if (bannerAt < 0) { bannerGroup.alpha = 0; return; }
            float t = Time.unscaledTime - bannerAt;
            // The banner state is kept half a second past BannerTime, then reset.
            if (t > BannerTime + 0.5f) { bannerAt = -1; bannerGroup.alpha = 0; return; }
            const float dur = 0.45f;
            float f = Mathf.Clamp01(t / dur);
            float pop = 1f + Mathf.Sin(f * Mathf.PI) * 0.12f * (1f - f);
            // Scale eases from 0.6 to 1 with a cubic ease-out over 0.45 s plus a small bump: at f
            // 0.5, pop is 1.06 and the lerp is 0.95, giving about 1.007.
            float s = Mathf.Lerp(0.6f, 1f, 1f - (1f - f) * (1f - f) * (1f - f)) * pop;
            banner.localScale = new Vector3(s, s, 1f);
            // Fades in over 0.2 s and out over the last 0.4 s before BannerTime; hidden while
            // paused.
            bannerGroup.alpha = PauseManager.isPaused ? 0f : Mathf.Min(Mathf.Clamp01(t / 0.2f), Mathf.Clamp01((BannerTime - t) / 0.4f));
            // The bar grows from 0 to 760 wide between 0.15 s and 0.65 s.
            bannerBar.rectTransform.sizeDelta = new Vector2(Mathf.Lerp(0f, 760f, Mathf.Clamp01((t - 0.15f) / 0.5f)), 8f);
        }

        void Build()
        {
            canvas = SFQoL.Ui.MakeCanvas("MatchTargetCanvas", 7);
            // The audio source is added only once, even if Build runs again for a lost canvas.
            if (au == null) au = gameObject.AddComponent<AudioSource>();
            au.playOnAwake = false;

            banner = SFQoL.Ui.Rect(canvas.transform, "Banner");
            banner.sizeDelta = new Vector2(900f, 220f);
            banner.anchoredPosition = new Vector2(0f, 60f);
            bannerGroup = banner.gameObject.AddComponent<CanvasGroup>();
            bannerGroup.alpha = 0f;
            SFQoL.Ui.Fill(SFQoL.Ui.Box(banner, "Back", SFQoL.Ui.WithAlpha(SFQoL.Ui.Panel, 0.92f), Vector2.zero, Vector2.zero, true).rectTransform, 0f);
            bannerTitle = SFQoL.Ui.Text(banner, "Title", "", 92f, Color.white, TextAlignmentOptions.Center);
            bannerTitle.rectTransform.anchoredPosition = new Vector2(0, 26f);
            bannerTitle.rectTransform.sizeDelta = new Vector2(880f, 120f);
            bannerTitle.enableAutoSizing = true;
            bannerTitle.fontSizeMin = 48f;
            bannerTitle.fontSizeMax = 92f;
            bannerSub = SFQoL.Ui.Text(banner, "Sub", "", 34f, SFQoL.Ui.Grey, TextAlignmentOptions.Center);
            bannerSub.rectTransform.anchoredPosition = new Vector2(0, -58f);
            bannerSub.rectTransform.sizeDelta = new Vector2(880f, 50f);
            bannerBar = SFQoL.Ui.Box(banner, "Bar", Color.white, new Vector2(0, -24f), new Vector2(0f, 8f), false);
        }
    }
}
