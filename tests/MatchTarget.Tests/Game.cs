/*
 * Hosts one loaded game that every test shares. The static constructor runs once: it points the
 * config folder at a fresh temporary directory holding only the keys WinsNeeded and ScoreBar,
 * loads this assembly's fake plug-ins and then MatchTarget.dll, keeps the config text the load
 * left, boots the scenes and calls Host.Frame. The helpers build on that state: Lobby clears
 * settings and leftovers, Key, Pad and Players join players, and StartMatch chains them. Punch and
 * Round cause knockouts, whose effects show once Host.Run has advanced. Console output is copied
 * into Log so tests can search what the plug-in printed.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using InControl;
using MatchTarget;
using UnityEngine;
using Xunit;

// The plug-in and its patches are process-wide, as in the game: one load, one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StickRounds
{
    // The rounds plug-in's switches, as the plug-in reads them.
    public static class RoundsMode
    {
        public static bool Active;
        public static bool ArmedValue;
        public static bool Armed { get { return ArmedValue; } }
    }

    /// <summary>
    /// The BepInPlugin attribute lets the Chainloader register a plug-in under this id when it
    /// loads this test assembly. The class itself does nothing.
    /// </summary>
    [BepInPlugin("stickfight.stickrounds", "Rounds", "1.0.0")]
    public class FakeRounds : BaseUnityPlugin { }
}

namespace PaintCan
{
    public static class PaintCanApi
    {
        public static Material Pattern;
        public static bool Teams;
        public static bool HandlesTeams { get { return Teams; } }
        /// <summary>
        /// Ignores both arguments and returns whatever a test stored in Pattern, which Lobby sets
        /// back to null.
        /// </summary>
        public static Material PatternedText(Controller player, Material font) { return Pattern; }
    }

    [BepInPlugin("stickfight.paintcan", "Paint", "1.0.0")]
    public class FakePaint : BaseUnityPlugin { }
}

namespace MatchTarget.Tests
{
    // The host's part: the loader puts MatchTarget.dll (and the fake plug-ins above) into the game.
    internal static class Game
    {
        /// <summary>
        /// Holds everything written to the console since Tee was installed. It is locked both when
        /// appended to and when read.
        /// </summary>
        private static readonly StringBuilder log = new StringBuilder();
        public static readonly string ConfigFile;
        public static readonly string FirstConfig;

        static Game()
        {
            // Installed before any loading, so the plug-in's load messages are already captured.
            Console.SetOut(new Tee(Console.Out));
            // A unique folder for each run, so the config written next is the only content the
            // plug-in finds.
            string dir = Path.Combine(Path.GetTempPath(), "matchtarget-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            ConfigFile = Path.Combine(dir, "stickfight.matchtarget.cfg");
            File.WriteAllText(ConfigFile, "[Match]\nWinsNeeded = 7\nScoreBar = false\n");
            Paths.ConfigPath = dir;
            // This assembly goes first, so the fake Rounds and Paint plug-ins are registered
            // before MatchTarget.dll is loaded on the next line.
            Chainloader.LoadPlugins(typeof(Game).Assembly.Location);
            Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "MatchTarget.dll"));
            // Read right after loading and before any test changes a setting, so the old-settings
            // test sees what the load made of the keys written above.
            FirstConfig = File.ReadAllText(ConfigFile);
            Scenes.Boot();
            Host.Frame();
        }

        public static string Log { get { lock (log) return log.ToString(); } }
        public static ControllerHandler Handler { get { return ControllerHandler.Instance; } }
        public static GameManager Manager { get { return GameManager.Instance; } }

        // A fresh lobby with these settings and no players.
        public static void Lobby(string firstTo = "10", WinDisplay display = WinDisplay.Bar, bool teams = false)
        {
            Plugin.FirstTo.Value = firstTo;
            Plugin.Display.Value = display;
            Plugin.Teams.Value = teams;
            MatchmakingHandler.IsNetworkMatch = false;
            PauseManager.isPaused = false;
            StickRounds.RoundsMode.Active = StickRounds.RoundsMode.ArmedValue = false;
            PaintCan.PaintCanApi.Pattern = null;
            // Walks a ToList copy, so the loop is not enumerating the collection it detaches
            // devices from.
            foreach (InputDevice d in InputManager.Devices.ToList()) InputManager.DetachDevice(d);
            ((IList)typeof(Match).GetField("rejoin", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            Manager.RestartGame();
            Host.Run(0.1f);
        }

        /// <summary>
        /// JoinPressed with no device joins the keyboard player. The newest player is the last one
        /// in Handler.players.
        /// </summary>
        public static Controller Key() { Handler.JoinPressed(null); return Handler.players.Last(); }

        public static Controller Pad(string name = "Pad", int sort = 1)
        {
            var d = new InputDevice(name) { SortOrder = sort };
            InputManager.AttachDevice(d);
            Handler.JoinPressed(d);
            return Handler.players.Last();
        }

        // n players: the keyboard, then pads.
        public static Controller[] Players(int n)
        {
            Key();
            // Pads get sort orders 1 to n-1. For n = 3 that is the keyboard, Pad 1 and Pad 2. With
            // n of 1 or less, only the keyboard joins.
            for (int i = 1; i < n; i++) Pad("Pad", i);
            return Handler.players.ToArray();
        }

        public static Controller[] StartMatch(int n, string firstTo = "10", WinDisplay display = WinDisplay.Bar, bool teams = false)
        {
            Lobby(firstTo, display, teams);
            Controller[] p = Players(n);
            Manager.StartMatch();
            Host.Run(0.1f);
            return p;
        }

        public static void Punch(Controller victim, Controller by)
        {
            // Deals 100 damage to the torso's BodyPart and credits it to by. The tests treat this
            // as knocking the victim out.
            victim.GetComponentInChildren<Torso>().GetComponent<BodyPart>().TakeDamage(100f, by);
        }

        // The winner knocks out everyone else, and the next round begins.
        public static void Round(Controller winner)
        {
            foreach (Controller p in Handler.players.ToArray()) if (p != winner) Punch(p, winner);
            // The tests rely on 3.2 seconds being enough for the next round to be under way.
            Host.Run(3.2f);
        }

        public static bool Dead(Controller p) { return p.GetComponent<CharacterInformation>().isDead; }

        public static T Private<T>(object o, string field)
        {
            // Looks only at the object's runtime type, so a private field declared on a base class
            // is not found. A missing field ends in a NullReferenceException from GetValue.
            return (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        /// <summary>
        /// Copies each character into log, then forwards it to the original console writer.
        /// TextWriter's other Write and WriteLine methods end up in these two overrides.
        /// </summary>
        private sealed class Tee : TextWriter
        {
            private readonly TextWriter inner;
            public Tee(TextWriter inner) { this.inner = inner; }
            public override Encoding Encoding { get { return inner.Encoding; } }
            public override void Write(char value) { lock (log) log.Append(value); inner.Write(value); }
            public override void Write(string value) { lock (log) log.Append(value); inner.Write(value); }
        }
    }
}
