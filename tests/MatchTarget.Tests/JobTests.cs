/*
 * Checks the plug-in's jobs through the loaded game. Most tests start from Lobby or StartMatch,
 * because the game is shared and must be reset. They drive play with Punch, Round and the game's
 * own methods, advance with Host.Run, then read the scene back by object names, config values, the
 * captured Log and private fields. The first helpers find the score bar, the end-of-match banner,
 * the game's corner win texts, a player's body material and an options row's label. The load and
 * old-settings tests instead read what Game's static constructor left behind.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using static MatchTarget.Tests.Game;

namespace MatchTarget.Tests
{
    // One test a job of the project's job list, each through the plug-in as the host loads it.
    public class JobTests
    {
        internal static RectTransform BarRoot()
        {
            // Single fails the test unless exactly one RectTransform named Bar sits directly under
            // MatchTargetBar.
            return Resources.FindObjectsOfTypeAll<RectTransform>().Single(r => r.name == "Bar" && r.parent != null && r.parent.name == "MatchTargetBar");
        }

        internal static RectTransform Banner()
        {
            return Resources.FindObjectsOfTypeAll<RectTransform>().Single(r => r.name == "Banner");
        }

        internal static TextMeshProUGUI[] Corners()
        {
            // The game's own corner texts, indexed by player and read from a private field of
            // WinCounterUI.
            return Private<TextMeshProUGUI[]>(UnityEngine.Object.FindObjectOfType<WinCounterUI>(), "mPlayerWinTexts");
        }

        /// <summary>
        /// The body line's shared material. Its colour is the reference in asserts about player and
        /// team colours.
        /// </summary>
        internal static Material Body(Controller p) { return p.transform.Find("Body").GetComponent<LineRenderer>().sharedMaterial; }

        private static TextMeshProUGUI Options(string caption)
        {
            // A row is found through the Caption text beside its button. If no row has that
            // caption the result is null, and callers that use it throw.
            foreach (OptionsButton b in UnityEngine.Object.FindObjectsOfType<OptionsButton>())
                if (b.transform.parent.Find("Caption").GetComponent<TMP_Text>().text == caption) return b.label;
            return null;
        }

        [Fact]
        public void Load_BindsWritesAndPatchesThenCreatesTheMatchTargetObject()
        {
            Assert.IsType<Plugin>(Chainloader.PluginInfos["stickfight.matchtarget"].Instance);
            Assert.Equal("10", Plugin.FirstTo.DefaultValue);
            Assert.Equal(WinDisplay.Bar, Plugin.Display.DefaultValue);
            Assert.False(Plugin.Teams.DefaultValue);
            string cfg = File.ReadAllText(ConfigFile);
            Assert.Contains("## Round wins that win the match.", cfg);
            Assert.Contains("# Acceptable values: 3, 5, 10, 20, 50, 100, Endless", cfg);
            Assert.Contains("## Bar = a score bar at the top.", cfg);
            Assert.Contains("## 2 against 2: P1 + P2 against P3 + P4", cfg);
            Assert.Contains("\nTeams = ", cfg);
            // Exactly 22 methods must carry a patch owned by the plug-in's Guid, so adding or
            // removing a patch changes this count.
            Assert.Equal(22, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid)));
            GameObject go = Resources.FindObjectsOfTypeAll<GameObject>().Single(g => g.name == "MatchTarget");
            Assert.NotNull(go.GetComponent<Match>());
            Assert.NotNull(go.GetComponent<Bar>());
            Assert.NotNull(go.GetComponent<TeamPaint>());
            // Log holds console text from before the load, so this message is still there
            // whichever test runs first.
            Assert.Contains("[Info   :First To N] First To N 1.1.0 loaded.", Log);
        }

        [Fact]
        public void OldSettings_AreCarriedOverAndLeaveTheFile()
        {
            // FirstConfig is checked rather than the current file, since other tests change
            // settings after the load.
            Assert.Contains("FirstTo = 5", FirstConfig);
            Assert.Contains("WinDisplay = Corners", FirstConfig);
            Assert.DoesNotContain("WinsNeeded", FirstConfig);
            Assert.DoesNotContain("ScoreBar", FirstConfig);
        }

        [Fact]
        public void FirstToN_EndsTheMatchThenGoesBackToTheLobby()
        {
            // First to 3 with two players. Two full rounds and a final knockout give P2 its third
            // win.
            Controller[] p = StartMatch(2, "3");
            Round(p[1]);
            Round(p[1]);
            Punch(p[0], p[1]);
            // One second lets the banner show before it is read.
            Host.Run(1f);
            Assert.Contains("P2 wins the match.", Log);
            RectTransform banner = Banner();
            TextMeshProUGUI title = banner.Find("Title").GetComponent<TextMeshProUGUI>();
            Assert.Equal("P2 WINS THE MATCH", title.text);
            Assert.Equal(Body(p[1]).color, title.color);
            Assert.Equal("FIRST TO 3", banner.Find("Sub").GetComponent<TextMeshProUGUI>().text);
            Assert.Equal(1f, banner.GetComponent<CanvasGroup>().alpha);
            Assert.Contains(Resources.FindObjectsOfTypeAll<AudioSource>().Single().lastPlayed, Manager.winClips);
            // The match ending runs at quarter speed until the return to the lobby.
            Assert.Equal(0.25f, Time.timeScale);
            Assert.Equal(3, p[1].GetComponent<CharacterStats>().wins);
            // Still in the match after 3.9 more seconds but back in the lobby 0.2 seconds later.
            // The return therefore falls between 4.9 and 5.1 seconds after the last knockout.
            Host.Run(3.9f);
            Assert.False(GameManager.stillInMenu);
            Host.Run(0.2f);
            Assert.True(GameManager.stillInMenu);
            // Wins are cleared on return. Index 1 is P2.
            Assert.Equal(0, Match.Wins(1));
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void BackInTheLobby_PlayersReturnOnTheirOwnDevices()
        {
            Lobby("3");
            Key();
            Pad("Pad", 1);
            // An AI joins between the two pads. It must not come back to the lobby.
            Handler.AddAI();
            Pad("Pad", 2);
            Manager.StartMatch();
            Host.Run(0.1f);
            Controller[] p = Handler.players.ToArray();
            // p[3] is the second pad, and its three round wins end the first-to-3 match.
            Round(p[3]);
            Round(p[3]);
            Round(p[3]);
            // Eight seconds is well past the return to the lobby timed in the first-to-N test.
            Host.Run(8f);
            Assert.Equal(3, Handler.players.Count);
            Assert.Equal(InputType.Keyboard, Handler.players[0].PlayerActions.InputType);
            // The keyboard comes first, then the pads in their sort orders. The AI is gone, so
            // three players remain.
            Assert.Equal(new[] { 1, 2 }, Handler.players.Skip(1).Select(c => c.PlayerActions.Device.SortOrder));
            Assert.DoesNotContain(Handler.players, c => c.isAI);
            Assert.Contains("Players are back in the lobby.", Log);
        }

        [Fact]
        public void ScoreBar_ShowsEachPlayersWinsTrackAndTheLeadersCrown()
        {
            Controller[] p = StartMatch(3);
            Host.Run(1f);
            // After a second with no wins yet, the crown stays hidden.
            Assert.False(BarRoot().Find("Crown").GetComponent<Image>().enabled);
            Round(p[1]);
            RectTransform bar = BarRoot();
            Assert.Equal(1f, bar.GetComponent<CanvasGroup>().alpha);
            Assert.Equal("FIRST\nTO 10", bar.Find("Label").GetComponent<TextMeshProUGUI>().text);
            RectTransform[] chips = new[] { "P1", "P2", "P3" }.Select(n => (RectTransform)bar.Find(n)).ToArray();
            // Chips run left to right in player order.
            Assert.True(chips[0].anchoredPosition.x < chips[1].anchoredPosition.x && chips[1].anchoredPosition.x < chips[2].anchoredPosition.x);
            Assert.Equal(new[] { "0", "1", "0" }, chips.Select(c => c.Find("Number").GetComponent<TextMeshProUGUI>().text));
            Assert.Equal(Body(p[1]).color, chips[1].Find("Number").GetComponent<TextMeshProUGUI>().color);
            // Shows P2's one win out of ten. A range rather than a single value leaves room for
            // float rounding.
            Assert.InRange(((RectTransform)chips[1].Find("Track/Fill")).sizeDelta.x, 5.5f, 5.7f);
            Image crown = bar.Find("Crown").GetComponent<Image>();
            Assert.True(crown.enabled);
            Assert.Equal("crown", crown.sprite.name);
            // The crown sits over the leader's chip, within one unit either way.
            Assert.InRange(crown.rectTransform.anchoredPosition.x, chips[1].anchoredPosition.x - 1f, chips[1].anchoredPosition.x + 1f);
            // Bar mode hides the game's corner counters.
            Assert.All(Corners(), t => Assert.False(t.gameObject.activeSelf));

            // P2 takes a second round. A tenth of a second later its number is still scaled past
            // 1.05 by the win effect.
            Punch(p[0], p[1]);
            Punch(p[2], p[1]);
            Host.Run(0.1f);
            Assert.True(chips[1].Find("Number").localScale.x > 1.05f);

            // Pausing fades the bar out within 0.3 seconds. Back in a lobby with players but no
            // match, it stays hidden.
            PauseManager.isPaused = true;
            Host.Run(0.3f);
            Assert.Equal(0f, bar.GetComponent<CanvasGroup>().alpha);
            Lobby();
            Players(2);
            Host.Run(0.3f);
            Assert.Equal(0f, bar.GetComponent<CanvasGroup>().alpha);
        }

        [Fact]
        public void CornersAndOff_HoldWhateverTheGameTogglesOrRefreshes()
        {
            Controller[] p = StartMatch(2, display: WinDisplay.Corners);
            Round(p[0]);
            var counter = UnityEngine.Object.FindObjectOfType<WinCounterUI>();
            // In Corners mode, the game hiding its own counter does not hide the corners, and the
            // bar stays out of sight.
            counter.ToggleWinCounterVisibility(false);
            Assert.True(Corners()[0].gameObject.activeSelf);
            Assert.Equal("1", Corners()[0].text);
            Assert.Equal(0f, BarRoot().GetComponent<CanvasGroup>().alpha);

            // With Off, the game's own calls to show and refresh the corners are held back, and
            // the bar stays hidden too.
            Plugin.Display.Value = WinDisplay.Off;
            Host.Run(0.1f);
            counter.ToggleWinCounterVisibility(true);
            counter.RefreshWinTexts();
            Assert.All(Corners(), t => Assert.False(t.gameObject.activeSelf));
            Assert.Equal(0f, BarRoot().GetComponent<CanvasGroup>().alpha);
        }

        [Fact]
        public void ShowWinsAndTeamsRows_SetAndFollowTheirSettings()
        {
            Lobby();
            // Opening options builds the rows, and 0.05 seconds lets them appear.
            Manager.GetComponent<PauseManager>().OpenOptions();
            Host.Run(0.05f);
            TextMeshProUGUI wins = Options("SHOW WINS"), teams = Options("TEAMS");
            Assert.Equal("BAR", wins.text);
            Assert.Equal("OFF", teams.text);
            // From BAR, one step left gives OFF and writes Plugin.Display at once. Two steps right
            // then give CORNERS, so the order is Off, Bar, Corners.
            wins.GetComponentInParent<OptionsButton>().MoveIndexLeft();
            Assert.Equal(WinDisplay.Off, Plugin.Display.Value);
            Assert.Equal("OFF", wins.text);
            wins.GetComponentInParent<OptionsButton>().MoveIndexRight();
            wins.GetComponentInParent<OptionsButton>().MoveIndexRight();
            Assert.Equal("CORNERS", wins.text);
            // Left from OFF gives ON and sets Plugin.Teams. Right goes back to OFF.
            teams.GetComponentInParent<OptionsButton>().MoveIndexLeft();
            Assert.True(Plugin.Teams.Value);
            Assert.Equal("ON", teams.text);
            teams.GetComponentInParent<OptionsButton>().MoveIndexRight();
            Assert.False(Plugin.Teams.Value);

            // For keyboard and pad navigation, the teams row sits between SHOW WINS and SCREEN
            // SHAKE, linked both ways.
            Selectable up = wins.GetComponentInParent<Selectable>(), mine = teams.GetComponentInParent<Selectable>();
            Selectable below = Options("SCREEN SHAKE").GetComponentInParent<Selectable>();
            Assert.Same(mine, up.navigation.selectOnDown);
            Assert.Same(up, mine.navigation.selectOnUp);
            Assert.Same(below, mine.navigation.selectOnDown);
            Assert.Same(mine, below.navigation.selectOnUp);

            // Setting the values in code updates the open labels without running a frame.
            Plugin.Teams.Value = true;
            Plugin.Display.Value = WinDisplay.Bar;
            Assert.Equal("ON", teams.text);
            Assert.Equal("BAR", wins.text);
            // Opening options a second time must not add rows: exactly one button has the teams
            // label, and there are four buttons in all.
            Manager.GetComponent<PauseManager>().OpenOptions();
            Host.Run(0.05f);
            Assert.Single(UnityEngine.Object.FindObjectsOfType<OptionsButton>(), b => b.label == teams);
            Assert.Equal(4, UnityEngine.Object.FindObjectsOfType<OptionsButton>().Length);
        }

        [Fact]
        public void LeadersCrown_MovesOnlyOnRoundWinsToTheLeader()
        {
            Controller[] p = StartMatch(3);
            Crown crown = UnityEngine.Object.FindObjectOfType<Crown>();
            // P1 takes the crown with the first round win. P2's round makes it 1 to 1, and the
            // crown stays. A knockout that ends no round changes nothing. P2 knocking out P3 then
            // ends the round and puts P2 ahead 2 to 1, which moves the crown without any time
            // being run.
            Round(p[0]);
            Assert.Same(p[0], crown.crownBarrer);
            Round(p[1]);
            Assert.Same(p[0], crown.crownBarrer);
            Punch(p[0], p[2]);
            Assert.Same(p[0], crown.crownBarrer);
            Punch(p[2], p[1]);
            Assert.Same(p[1], crown.crownBarrer);
        }

        [Fact]
        public void NoCrownSteals_InAMatch()
        {
            // P2 knocks out P1, the crown holder, during a match, and no steal is counted.
            Controller[] p = StartMatch(2);
            Round(p[0]);
            Punch(p[0], p[1]);
            Assert.Equal(0, p[1].GetComponent<CharacterStats>().crownSteals);

            // Outside a match the game's own count still works. P1 wins a round, and in the next
            // round P2 knocking P1 out counts one steal.
            Lobby();
            p = Players(2);
            Punch(p[1], p[0]);
            Host.Run(3.2f);
            Punch(p[0], p[1]);
            Assert.Equal(1, p[1].GetComponent<CharacterStats>().crownSteals);
        }

        [Fact]
        public void TeamColours_PaintEveryPartButWeaponsAndComeOff()
        {
            // Four players make two teams: P1 and P2 against P3 and P4, with P1 and P3 leading.
            Controller[] p = StartMatch(4, teams: true);
            Color orange = new Color32(255, 106, 0, 255), cyan = new Color32(51, 230, 255, 255);
            // The leads keep the very material objects the game gave them. Teammates get the team
            // shades, checked here on P2 across every coloured part.
            Assert.Same(Handler.colors[0], Body(p[0]));
            Assert.Equal(orange, Body(p[1]).color);
            Assert.Same(Handler.colors[1], Body(p[2]));
            Assert.Equal(cyan, Body(p[3]).color);
            Transform t = p[1].transform;
            Assert.Equal(orange, t.Find("Head").GetComponent<SpriteRenderer>().color);
            Assert.Equal(orange, t.Find("Torso").GetComponent<SetColorWhenDamaged>().startColor);
            Assert.Same(Body(p[1]), Private<Material>(t.Find("Body").GetComponent<SetLinePositions>(), "startMat"));
            Assert.Equal(orange, Private<Color>(t.Find("Block").GetComponent<BlockAnimation>(), "startColor"));
            Assert.Equal(orange, t.Find("Marker").GetComponent<Image>().color);
            Assert.Equal(orange, t.Find("Sparks").GetComponent<ParticleSystem>().startColor);
            Assert.Same(Body(p[1]), t.Find("Trail").GetComponent<ParticleSystemRenderer>().sharedMaterial);
            Assert.Equal(orange, Private<Color[]>(UnityEngine.Object.FindObjectOfType<WinCounterUI>(), "mPlayerColors")[1]);
            // The gun and the eyes keep their own colours.
            Assert.Equal(new Color(0.3f, 0.3f, 0.3f), t.Find("Weapons/Gun").GetComponent<SpriteRenderer>().color);
            Assert.Equal(Color.white, t.Find("Eyes").GetComponent<SpriteRenderer>().color);

            // Turning teams off during the match gives P2 back the game's second colour within a
            // tenth of a second.
            Plugin.Teams.Value = false;
            Host.Run(0.1f);
            Assert.Same(Handler.colors[1], Body(p[1]));
            Assert.Equal(Handler.colors[1].color, t.Find("Head").GetComponent<SpriteRenderer>().color);
        }

        [Fact]
        public void NoFriendlyFire_FromAnyKindOfHit()
        {
            Controller[] p = StartMatch(4, teams: true);
            // P1's punch on teammate P2 does nothing, and a direct HealthHandler hit reports
            // false.
            Punch(p[1], p[0]);
            Assert.False(p[1].GetComponent<HealthHandler>().TakeDamage(100f, p[0], DamageType.Punch, false, Vector3.zero, Vector3.zero));
            // A rocket's spawn, a snake next to P2 for a tenth of a second, and a trap crediting
            // P1 through three damage components all leave P2 alive.
            var rocket = new GameObject("Rocket", typeof(TeamHolder), typeof(SpawnObject));
            rocket.transform.position = p[1].transform.position;
            rocket.GetComponent<SpawnObject>().GO();
            var snake = new GameObject("Snake", typeof(TeamHolder), typeof(SnakeAI));
            snake.transform.position = p[1].transform.position;
            Host.Run(0.1f);
            UnityEngine.Object.Destroy(snake);
            var trap = new GameObject("Trap", typeof(DamagerHolder), typeof(TriggerDamage), typeof(TriggerDamageOnce), typeof(CollisionDamage));
            trap.GetComponent<DamagerHolder>().damager = p[0];
            Collider torso = p[1].GetComponentInChildren<Collider>();
            trap.GetComponent<TriggerDamage>().OnTriggerStay(torso);
            trap.GetComponent<TriggerDamageOnce>().OnTriggerStay(torso);
            trap.GetComponent<CollisionDamage>().OnCollisionEnter(new Collision { collider = torso });
            Assert.False(Dead(p[1]));

            // A punch on an opponent still kills, showing the checks above do not pass simply
            // because damage is off.
            Punch(p[2], p[0]);
            Assert.True(Dead(p[2]));
            var bullet = new GameObject("Bullet", typeof(ProjectileCollision)).GetComponent<ProjectileCollision>();
            bullet.damager = p[0];
            // P1's bullet deflected by P1 spares teammate P2, but deflected by P4 it kills P2. The
            // deflecting player's team decides.
            bullet.Deflect(p[0]);
            bullet.HitObject(p[1].gameObject);
            Assert.False(Dead(p[1]));
            bullet.Deflect(p[3]);
            bullet.HitObject(p[1].gameObject);
            Assert.True(Dead(p[1]));
        }

        [Fact]
        public void Shots_PassThroughTeammatesUnlessTheMaskIsKept()
        {
            Controller[] p = StartMatch(4, teams: true);
            // Fires a ray from P1 towards teammate P2 with a unit direction, then runs one frame
            // so RayCastForward sets its mask.
            RayCastForward Shoot(bool keep)
            {
                var shot = new GameObject("Shot", typeof(TeamHolder), typeof(DamagerHolder), typeof(RayCastForward));
                shot.GetComponent<DamagerHolder>().damager = p[0];
                shot.transform.position = p[0].transform.position;
                var ray = shot.GetComponent<RayCastForward>();
                Vector3 d = p[1].transform.position - p[0].transform.position;
                ray.direction = d * (1f / (float)Math.Sqrt(d.sqrMagnitude));
                ray.dontChangeMask = keep;
                Host.Frame();
                return ray;
            }
            // Without dontChangeMask, bit 9 is cleared from 0xF00: 0xF00 & ~0x200 = 0xD00. With
            // it, the mask is left as it was. Neither shot hurts P2.
            Assert.Equal(0xF00 & ~(1 << 9), (int)Shoot(false).mask);
            Assert.Equal(0xF00, (int)Shoot(true).mask);
            Assert.False(Dead(p[1]));
        }

        [Fact]
        public void TeamRounds_EndWhenOneTeamIsLeftAndCountForIt()
        {
            // First to 2 in teams. P1 knocks out P3 and P4, leaving team 0 alone, and the win is
            // counted under Teams.Key(0) rather than a player index.
            Controller[] p = StartMatch(4, "2", teams: true);
            Punch(p[2], p[0]);
            Punch(p[3], p[0]);
            Assert.Equal(1, Match.Wins(Teams.Key(0)));
            Assert.Contains("Only team YELLOW is left.", Log);
            Host.Run(3.2f);
            // Second round: P3 knocks out P1, then P2 clears the other team. Team 0 reaches 2 wins
            // and takes the match even though its lead is down.
            Punch(p[0], p[2]);
            Punch(p[2], p[1]);
            Punch(p[3], p[1]);
            // Half a second lets the banner appear.
            Host.Run(0.5f);
            Assert.Equal("TEAM YELLOW WINS", Banner().Find("Title").GetComponent<TextMeshProUGUI>().text);
            Assert.Contains("Team YELLOW wins the match.", Log);
        }

        [Fact]
        public void TeamRounds_PaintTheGamesRoundWinTextInTheTeamColour()
        {
            Controller[] p = StartMatch(4, teams: true);
            // P2 is the last one standing, so the game's text names P2, but its colour is the
            // team's, that of P1's body.
            Punch(p[0], p[2]);
            Punch(p[2], p[1]);
            Punch(p[3], p[1]);
            Assert.Equal("P2 WINS", Manager.winText.text);
            Assert.Equal(Body(p[0]).color, Manager.winText.color);
        }

        [Fact]
        public void TeamSpawns_PutEachTeamOnItsOwnSide()
        {
            Controller[] p = StartMatch(4, teams: true);
            float[] z = p.Select(c => c.transform.position.z).ToArray();
            // Both of team 0's spawns lie further along z than both of team 1's.
            Assert.True(Math.Min(z[0], z[1]) > Math.Max(z[2], z[3]));
        }

        [Fact]
        public void TeamCorners_ShowEachTeamsScoreOnItsLead()
        {
            Controller[] p = StartMatch(4, display: WinDisplay.Corners, teams: true);
            // In team mode only the leads' corners, indices 0 and 2, are shown, each with its
            // team's score in the lead's colour.
            Round(p[0]);
            TextMeshProUGUI[] t = Corners();
            Assert.Equal(new[] { true, false, true, false }, t.Select(x => x.gameObject.activeSelf));
            Assert.Equal("1", t[0].text);
            Assert.Equal(Body(p[0]).color, t[0].color);
            Assert.Equal("0", t[2].text);
            Assert.Equal(Body(p[2]).color, t[2].color);
        }

        [Fact]
        public void TeamBar_HasAChipPerTeamInItsLeadsColour()
        {
            Controller[] p = StartMatch(4, teams: true);
            Host.Run(1f);
            RectTransform bar = BarRoot();
            // One chip per team, named after its lead. The names are sorted so child order does
            // not matter.
            Assert.Equal(new[] { "P1", "P3" }, bar.GetComponentsInChildren<TextMeshProUGUI>().Where(x => x.name == "Number").Select(x => x.transform.parent.name).OrderBy(n => n));
            Assert.Equal(Body(p[0]).color, bar.Find("P1/Number").GetComponent<TextMeshProUGUI>().color);
            Assert.Equal(Body(p[2]).color, bar.Find("P3/Number").GetComponent<TextMeshProUGUI>().color);
        }

        [Fact]
        public void TeamsApi_TellsOtherPluginsWhoIsOnWhichTeam()
        {
            Controller[] p = StartMatch(4, teams: true);
            Assert.True(TeamsApi.ColoursOn);
            Assert.True(TeamsApi.Active);
            // null gives -1 rather than throwing.
            Assert.Equal(-1, TeamsApi.TeamOf(null));
            Assert.Equal(1, TeamsApi.TeamOf(p[3]));
            Assert.True(TeamsApi.AreTeammates(p[2], p[3]));
            Assert.False(TeamsApi.AreTeammates(p[1], p[2]));
            // Switching teams off changes the answers at once, without running a frame.
            Plugin.Teams.Value = false;
            Assert.Equal(-1, TeamsApi.TeamOf(p[3]));
            Assert.False(TeamsApi.AreTeammates(p[2], p[3]));
        }

        [Fact]
        public void SceneHandlers_LeaveAfterEachLoadAndUnusedAssetsAreFreed()
        {
            GameManager old = Manager;
            // Remembers the log length, so only what this test causes is searched.
            int mark = Log.Length;
            Lobby();
            Assert.Contains("[Debug  :First To N] Unused assets freed in ", Log.Substring(mark));
            MethodInfo handler = typeof(GameManager).GetMethod("OnLevelFinishedLoading", BindingFlags.NonPublic | BindingFlags.Instance);
            // Subscribes the earlier GameManager's private OnLevelFinishedLoading to sceneLoaded
            // by reflection, standing for a handler left behind.
            SceneManager.sceneLoaded += (UnityAction<Scene, LoadSceneMode>)Delegate.CreateDelegate(typeof(UnityAction<Scene, LoadSceneMode>), old, handler);
            Players(2);
            // FreeOnMap is true in the lobby with players joined. Starting a match turns it false.
            Assert.True(Match.FreeOnMap);
            Manager.StartMatch();
            Host.Frame();
            // The event's private static backing field gives the current handlers. After the match
            // starts and one frame runs, none may target a GameManager, including the one added
            // above.
            var loaded = (Delegate)typeof(SceneManager).GetField("sceneLoaded", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.DoesNotContain(loaded.GetInvocationList(), d => d.Target is GameManager);
            Assert.False(Match.FreeOnMap);
        }
    }
}
