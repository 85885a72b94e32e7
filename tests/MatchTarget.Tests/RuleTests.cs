/*
 * Tests for the match target plug-in, run against a simulated game host that the statically
 * imported Game and JobTests helpers provide. Each test builds a lobby or a match, moves time
 * forward with Host.Run or Host.Frame, and then asserts on game and plug-in state. Private members
 * are reached by reflection: the win table of Match and the Nearest method of Plugin. Several
 * tests write shared static flags and tables directly, such as MatchmakingHandler.IsNetworkMatch,
 * the wins dictionary and the paint plug-in's API switches.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using InControl;
using SFQoL;
using TMPro;
using UnityEngine;
using Xunit;
using static MatchTarget.Tests.Game;
using static MatchTarget.Tests.JobTests;

// A pad that a bot plug-in drives; bots are told apart by this class name.
public class BotDevice : InputDevice
{
    public BotDevice() : base("Bot") { }
}

namespace MatchTarget.Tests
{
    // The rules and branches that the jobs rest on.
    public class RuleTests
    {
        /// <summary>
        /// Holds the same dictionary instance that Match uses, so a write here is seen by
        /// Match.Wins and by Crown. Keys are player ids, or Teams.Key values in team matches.
        /// </summary>
        private static readonly Dictionary<int, int> wins =
            (Dictionary<int, int>)typeof(Match).GetField("wins", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        /// <summary>
        /// Old settings snap to a target: 7 gives 5, 4 gives 3, 8 gives 10 and 1000 gives 100. Zero
        /// and negative values give Endless, and text that is not a number falls back to 10.
        /// </summary>
        [Theory]
        [InlineData("7", "5")]
        [InlineData("4", "3")]
        [InlineData("8", "10")]
        [InlineData("1000", "100")]
        [InlineData("0", "Endless")]
        [InlineData("-2", "Endless")]
        [InlineData("many", "10")]
        public void OldWinsNeeded_SnapsToTheNearestTarget(string old, string target)
        {
            // Nearest is private and static, so it is invoked with a null target and its result is
            // compared as an object.
            Assert.Equal(target, typeof(Plugin).GetMethod("Nearest", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { old }));
        }

        [Fact]
        public void Rounds_AreNotCountedInTheLobbyNorWhereMatchTargetStandsAside()
        {
            Lobby("3");
            Controller[] p = Players(2);
            // In the lobby a punch still raises the game's own CharacterStats.wins, while
            // Match.Wins stays at 0.
            Punch(p[1], p[0]);
            Assert.Equal(0, Match.Wins(0));
            Assert.Equal(1, p[0].GetComponent<CharacterStats>().wins);

            p = StartMatch(2, "3");
            // A network match makes the plug-in stand aside and show Corners. Three rounds at
            // target 3 would otherwise end the match, so stillInMenu staying false shows that none
            // of them counted.
            MatchmakingHandler.IsNetworkMatch = true;
            Assert.Equal(WinDisplay.Corners, Bar.Shown);
            for (int i = 0; i < 3; i++) Round(p[0]);
            Assert.Equal(0, Match.Wins(0));
            Assert.False(GameManager.stillInMenu);

            MatchmakingHandler.IsNetworkMatch = false;
            // While rounds mode is only armed the bar is still shown, but the round is not
            // counted. Once rounds mode is active the display goes back to Corners.
            StickRounds.RoundsMode.ArmedValue = true;
            Assert.Equal(WinDisplay.Bar, Bar.Shown);
            Round(p[0]);
            Assert.Equal(0, Match.Wins(0));
            StickRounds.RoundsMode.ArmedValue = false;
            StickRounds.RoundsMode.Active = true;
            Assert.Equal(WinDisplay.Corners, Bar.Shown);
            Round(p[0]);
            Assert.Equal(0, Match.Wins(0));
        }

        [Fact]
        public void Endless_CountsRoundsWithNoLabelNoTracksAndNoEnd()
        {
            Controller[] p = StartMatch(2, "Endless");
            // Four rounds are counted with no end, an empty label and a disabled track image.
            for (int i = 0; i < 4; i++) Round(p[0]);
            Assert.Equal(4, Match.Wins(0));
            Assert.False(Match.Ending);
            Assert.False(GameManager.stillInMenu);
            Assert.Equal("", BarRoot().Find("Label").GetComponent<TextMeshProUGUI>().text);
            Assert.False(BarRoot().Find("P1/Track").GetComponent<UnityEngine.UI.Image>().enabled);
        }

        [Fact]
        public void MatchEnd_WaitsOutPausedTimeWithTheBannerHidden()
        {
            Controller[] p = StartMatch(2, "3");
            Round(p[0]);
            Round(p[0]);
            // This punch gives p[0] its third win, which reaches target 3 and starts the match
            // end.
            Punch(p[1], p[0]);
            // Three paused seconds keep the banner hidden at alpha 0 and are not counted toward
            // the return. The return comes between 4.8 and 5.2 unpaused seconds later.
            PauseManager.isPaused = true;
            Host.Run(3f);
            Assert.Equal(0f, Banner().GetComponent<CanvasGroup>().alpha);
            PauseManager.isPaused = false;
            Host.Run(4.8f);
            Assert.False(GameManager.stillInMenu);
            Host.Run(0.4f);
            Assert.True(GameManager.stillInMenu);
        }

        [Fact]
        public void Rejoin_WaitsForMissingPadsThenDropsThemAndSkipsHeldAndBotDevices()
        {
            Lobby("3");
            // Joins a keyboard player, a pad, a bot device and a second pad that uses the same
            // index 1.
            Controller first = Key();
            Controller pad = Pad("Pad", 1);
            var bot = new BotDevice();
            InputManager.AttachDevice(bot);
            Handler.JoinPressed(bot);
            Pad("Other", 1);
            Manager.StartMatch();
            Host.Run(0.1f);
            for (int i = 0; i < 3; i++) Round(first);
            InputDevice padDevice = pad.PlayerActions.Device;
            // Every device except the bot is detached. The bot's device stays attached, yet after
            // two seconds only one player is left.
            foreach (InputDevice d in InputManager.Devices.Where(d => d != bot).ToList()) InputManager.DetachDevice(d);
            // Log is read only from this mark on, so earlier messages cannot satisfy the checks
            // that follow.
            int mark = Log.Length;
            Host.Run(2f);
            Assert.Single(Handler.players);

            InputManager.AttachDevice(padDevice);
            Handler.JoinPressed(padDevice);
            // A pad rejoined within the wait brings the count back to 2. The lobby message only
            // appears after the wait runs out, 5.5 seconds later.
            Host.Run(1f);
            Assert.Equal(2, Handler.players.Count);
            Assert.DoesNotContain("Players are back in the lobby.", Log.Substring(mark));
            Host.Run(5.5f);
            Assert.Contains("Players are back in the lobby.", Log.Substring(mark));
            Assert.Equal(2, Handler.players.Count);
        }

        [Fact]
        public void LeaderCrown_TiesGoToTheLowestIdUnlessAHolderIsLevel()
        {
            Controller[] p = StartMatch(3);
            Crown crown = Object.FindObjectOfType<Crown>();
            // Players 0 and 1 are level on one win and player 2 has none.
            wins[0] = 1;
            wins[1] = 1;
            crown.crownBarrer = null;
            // With no holder, naming p[2] as the trailing candidate still crowns p[0], the lowest
            // level id.
            crown.SetNewKing(p[2], true);
            Assert.Same(p[0], crown.crownBarrer);
            crown.crownBarrer = p[1];
            // A holder who is level with the leader keeps the crown.
            crown.SetNewKing(p[0], true);
            Assert.Same(p[1], crown.crownBarrer);
            crown.crownBarrer = p[2];
            // With false as the second argument, holder p[2] keeps the crown even while it trails.
            crown.SetNewKing(p[0], false);
            Assert.Same(p[2], crown.crownBarrer);
            wins[2] = 1;
            crown.crownBarrer = null;
            // Once all three are level, candidate p[2] takes the crown even with no holder.
            crown.SetNewKing(p[2], true);
            Assert.Same(p[2], crown.crownBarrer);
        }

        [Fact]
        public void TeamCrown_GoesToTheLeadAheadAndOnATieStaysWithTheHoldersTeam()
        {
            Controller[] p = StartMatch(4, teams: true);
            Crown crown = Object.FindObjectOfType<Crown>();
            // Team 1 leads 2 to 1, so the crown moves from p[0] to p[2].
            wins[Teams.Key(0)] = 1;
            wins[Teams.Key(1)] = 2;
            crown.crownBarrer = p[0];
            crown.SetNewKing(p[0], true);
            Assert.Same(p[2], crown.crownBarrer);
            // With the teams level, holder p[3] gives up the crown to p[2], and with no holder it
            // goes to p[0].
            wins[Teams.Key(1)] = 1;
            crown.crownBarrer = p[3];
            crown.SetNewKing(p[1], true);
            Assert.Same(p[2], crown.crownBarrer);
            crown.crownBarrer = null;
            crown.SetNewKing(p[1], true);
            Assert.Same(p[0], crown.crownBarrer);
        }

        [Fact]
        public void FriendlyHits_TraceOwnersOnlyAsFarAsTheRulesSay()
        {
            Controller[] p = StartMatch(4, teams: true);
            var bullet = new GameObject("Bullet", typeof(ProjectileCollision)).GetComponent<ProjectileCollision>();
            bullet.damager = p[0];
            // A bullet from p[0] that p[1] deflects does not kill p[1] when it hits p[1].
            bullet.Deflect(p[1]);
            bullet.HitObject(p[1].gameObject);
            Assert.False(Dead(p[1]));

            var rocket = new GameObject("Rocket", typeof(TeamHolder), typeof(SpawnObject));
            rocket.transform.position = new Vector3(0f, 50f, 0f);
            // A blast at the rocket's spot one second after the spawn spares p[1]. A second blast
            // a further second later kills it.
            rocket.GetComponent<SpawnObject>().GO();
            Host.Run(1f);
            p[1].transform.position = new Vector3(0f, 50f, 0f);
            new GameObject("Blast", typeof(Explosion)).transform.position = new Vector3(0f, 50f, 0f);
            Host.Frame();
            Assert.False(Dead(p[1]));
            Host.Run(1f);
            new GameObject("Blast", typeof(Explosion)).transform.position = new Vector3(0f, 50f, 0f);
            Host.Frame();
            Assert.True(Dead(p[1]));

            var trap = new GameObject("Trap", typeof(DamagerHolder), typeof(TeamHolder), typeof(TriggerDamage));
            // A trap owned by p[3] spares p[2], while the same trap owned by p[1] kills it.
            trap.GetComponent<DamagerHolder>().damager = p[3];
            trap.GetComponent<TriggerDamage>().OnTriggerStay(p[2].GetComponentInChildren<Collider>());
            Assert.False(Dead(p[2]));
            trap.GetComponent<DamagerHolder>().damager = p[1];
            trap.GetComponent<TriggerDamage>().OnTriggerStay(p[2].GetComponentInChildren<Collider>());
            Assert.True(Dead(p[2]));
        }

        [Fact]
        public void TeamPalette_MatchesFamiliesAndKeepsCaptainsApart()
        {
            Lobby();
            Players(4);
            // Yellow clashes with Red and Purple clashes with Blue. An index of -1 clashes with
            // nothing.
            Assert.True(TeamPalette.Clash(TeamPalette.Yellow, TeamPalette.Red));
            Assert.True(TeamPalette.Clash(TeamPalette.Purple, TeamPalette.Blue));
            Assert.False(TeamPalette.Clash(TeamPalette.Yellow, TeamPalette.Blue));
            Assert.False(TeamPalette.Clash(-1, TeamPalette.Yellow));
            // This orange matches the Yellow family at shade 1, while a mid grey matches no family
            // and gives -1.
            Assert.Equal(TeamPalette.Yellow, TeamPalette.Nearest(new Color32(250, 120, 20, 255), out int shade));
            Assert.Equal(1, shade);
            Assert.Equal(-1, TeamPalette.Nearest(new Color(0.5f, 0.5f, 0.5f)));
            Assert.Equal("CYAN", TeamPalette.NameOf(new Color32(60, 220, 250, 255)));

            var state = new TeamState();
            // Slot 0 is red and the others are yellow. Yellow clashes with red, so the second
            // family becomes Blue.
            state.Resolve(Handler.players, slot => slot == 0 ? new Color(0.85f, 0.27f, 0.23f) : new Color(0.95f, 0.76f, 0.19f));
            Assert.Equal(new[] { TeamPalette.Red, TeamPalette.Blue }, state.Family);
            state.Reset();
            // When every slot is white, the families fall back to Yellow and Blue with lead shade
            // 0.
            state.Resolve(Handler.players, slot => Color.white);
            Assert.Equal(new[] { TeamPalette.Yellow, TeamPalette.Blue }, state.Family);
            Assert.Equal(new[] { 0, 0 }, state.LeadShade);
        }

        [Fact]
        public void Bar_FadesBehindABodyAndWearsThePaintPattern()
        {
            Controller[] p = StartMatch(2);
            Host.Run(1f);
            CanvasGroup group = BarRoot().GetComponent<CanvasGroup>();
            Assert.Equal(1f, group.alpha);
            // A body at height 12.4 fades the bar to alpha 0.3 within half a second.
            p[0].transform.position = new Vector3(0f, 12.4f, 0f);
            Host.Run(0.5f);
            Assert.Equal(0.3f, group.alpha, 3);

            var pattern = new Material { name = "Stripes" };
            // With a paint pattern set, the number text turns fully transparent and its Pattern
            // child draws with that material.
            PaintCan.PaintCanApi.Pattern = pattern;
            Host.Frame();
            TextMeshProUGUI number = BarRoot().Find("P1/Number").GetComponent<TextMeshProUGUI>();
            Assert.Equal(0f, number.color.a);
            Assert.Same(pattern, number.transform.Find("Pattern").GetComponent<TextMeshProUGUI>().fontSharedMaterial);
        }

        [Fact]
        public void TeamColours_AreLeftToThePaintPluginWhereItHandlesTeams()
        {
            Controller[] p = StartMatch(4);
            // The paint plug-in's team answer is cached in this private static field. It is set to
            // null before and after the test so the plug-in is checked again.
            FieldInfo settled = typeof(TeamPaint).GetField("paintCanTeams", BindingFlags.NonPublic | BindingFlags.Static);
            PaintCan.PaintCanApi.Teams = true;
            settled.SetValue(null, null);
            try
            {
                Plugin.Teams.Value = true;
                Host.Run(0.1f);
                // The body keeps the handler's own colour for slot 1, so team colouring is left to
                // the paint plug-in.
                Assert.Same(Handler.colors[1], Body(p[1]));
            }
            finally
            {
                PaintCan.PaintCanApi.Teams = false;
                settled.SetValue(null, null);
            }
        }
    }
}
