// The host's part: loads MatchTarget.dll through the loader stand-in, loads the game stand-in's
// lobby, then runs one command a line from standard input, the game's frames running meanwhile.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using InControl;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: Example CONFIG_FOLDER");
            return 2;
        }
        Paths.ConfigPath = args[0];
        Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "MatchTarget.dll"));
        Scenes.Boot();
        // One frame runs before the first command is read, so the lobby's objects have had a frame
        // to start before any command reaches them.
        Host.Frame();
        while (true)
        {
            // Typed input waits in real time; piped input runs at once.
            while (!Console.IsInputRedirected && !Console.KeyAvailable)
            {
                Host.Frame();
                Thread.Sleep(16);
            }
            string line = Console.ReadLine();
            // A null line means standard input has ended, which ends the program with 0.
            if (line == null) return 0;
            // Words are split on spaces and tabs with empty entries dropped, so "hit  P1\tP2"
            // gives three words and a blank line is skipped.
            string[] w = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) continue;
            Run(w);
            // A frame runs after each command so that what it created takes effect before the next
            // line is read: an explosion goes off in its Start and a shot casts its ray in its own
            // Start.
            Host.Frame();
        }
    }

    private static void Run(string[] w)
    {
        ControllerHandler ch = ControllerHandler.Instance;
        GameManager gm = GameManager.Instance;
        string cmd = w[0].ToLowerInvariant();
        Controller a = null, b = null;
        // hit, rocket and shoot take two player names and fall takes one; for example "hit P1 P2"
        // needs at least three words, and "hit P1" only prints the usage line.
        int players = cmd == "hit" || cmd == "rocket" || cmd == "shoot" ? 2 : cmd == "fall" ? 1 : 0;
        if (w.Length < players + 1) { Console.WriteLine("Command '" + cmd + "' takes " + players + " players."); return; }
        // Player prints its own message when a name is not found, so the command is only dropped
        // here.
        if (players > 0 && (a = Player(w[1])) == null) return;
        if (players > 1 && (b = Player(w[2])) == null) return;

        switch (cmd)
        {
            case "join":
                string how = w.Length > 1 ? w[1] : "";
                // "join key" joins with no device; "join pad NAME" re-joins every word after "pad"
                // with single spaces, so a pad name may contain spaces.
                if (how == "key") ch.JoinPressed(null);
                else if (how == "ai") ch.AddAI();
                else if (how == "pad" && w.Length > 2)
                {
                    string name = string.Join(" ", w.Skip(2));
                    // The SortOrder is counted before the new device is attached, so the first pad
                    // with a given name gets 1 and a second pad with the same name gets 2.
                    var pad = new InputDevice(name) { SortOrder = InputManager.Devices.Count(d => d.Name == name) + 1 };
                    InputManager.AttachDevice(pad);
                    ch.JoinPressed(pad);
                }
                else Console.WriteLine("join key | join pad NAME | join ai");
                break;
            case "start": gm.StartMatch(); break;
            // Deals 100 damage to the first player's torso with the second player as damager; each
            // player starts with 100 health and a hit that leaves 0 or less is fatal.
            case "hit": a.GetComponentInChildren<Torso>().GetComponent<BodyPart>().TakeDamage(100f, b); break;
            case "rocket":
                var rocket = new GameObject("Rocket", typeof(TeamHolder), typeof(SpawnObject));
                rocket.GetComponent<TeamHolder>().team = a.playerID;
                // The rocket carries the first player's id as its team and is placed half a unit
                // above the second player; GO swaps it for an explosion that goes off on its first
                // frame.
                rocket.transform.position = b.transform.position + new Vector3(0f, 0.5f, 0f);
                rocket.GetComponent<SpawnObject>().GO();
                break;
            case "shoot":
                var shot = new GameObject("Shot", typeof(TeamHolder), typeof(DamagerHolder), typeof(RayCastForward));
                shot.GetComponent<TeamHolder>().team = a.playerID;
                shot.GetComponent<DamagerHolder>().damager = a;
                shot.transform.position = a.transform.position;
                Vector3 d = b.transform.position - a.transform.position;
                // The offset is divided by its length to make a unit direction; an offset of (0,
                // 0, -16) has length 16 and gives (0, 0, -1).
                shot.GetComponent<RayCastForward>().direction = d * (1f / (float)Math.Sqrt(d.sqrMagnitude));
                break;
            case "fall":
                // Clearing the damager first means KillPlayer finds no killer, so a fall never
                // passes the crown to another player.
                a.damager = null;
                gm.KillPlayer(a);
                break;
            case "wait":
                float s;
                // The invariant culture makes "0.5" parse as half a second whatever the machine's
                // locale.
                if (w.Length > 1 && float.TryParse(w[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out s)) Host.Run(s);
                else Console.WriteLine("wait SECONDS");
                break;
            // Only the static flag changes here; TimeHandler reads it on its next Update and sets
            // the time scale to 0 or back to managerTime.
            case "pause": PauseManager.isPaused = true; break;
            case "resume": PauseManager.isPaused = false; break;
            case "options": gm.GetComponent<PauseManager>().OpenOptions(); break;
            case "left":
            case "right":
                OptionsButton row = Row(w.Length > 1 ? w[1] : "");
                if (row == null) Console.WriteLine("No options row '" + (w.Length > 1 ? w[1] : "") + "' (open the options; rows: wins, teams).");
                else if (cmd == "left") row.MoveIndexLeft();
                else row.MoveIndexRight();
                break;
            case "screen": Screen(); break;
            default: Console.WriteLine("Unknown command '" + w[0] + "'."); break;
        }
    }

    /// <summary>
    /// Accepts P or p followed by a number, and matches that number minus one against each player's
    /// playerID rather than a position in the list, so "p1" finds playerID 0, while "P" and "Px"
    /// are rejected.
    /// </summary>
    private static Controller Player(string name)
    {
        int n;
        if (name.Length > 1 && (name[0] == 'P' || name[0] == 'p') && int.TryParse(name.Substring(1), out n))
            foreach (Controller c in ControllerHandler.Instance.players) if (c.playerID == n - 1) return c;
        Console.WriteLine("No player '" + name + "'.");
        return null;
    }

    // The options row whose caption reads SHOW WINS or TEAMS.
    private static OptionsButton Row(string name)
    {
        // Names other than wins and teams give a null caption, so the loop finds no row and the
        // caller prints its hint.
        string caption = name == "wins" ? "SHOW WINS" : name == "teams" ? "TEAMS" : null;
        foreach (OptionsButton b in UnityEngine.Object.FindObjectsOfType<OptionsButton>())
        {
            // The caption is a sibling of the button under the same row, so it is looked up under
            // the button's parent.
            Transform c = b.transform.parent.Find("Caption");
            if (caption != null && c != null && c.GetComponent<TMP_Text>().text == caption) return b;
        }
        return null;
    }

    // Every text and image that shows on a canvas, each player's body colour and the time scale.
    private static void Screen()
    {
        foreach (Graphic g in UnityEngine.Object.FindObjectsOfType<Graphic>())
        {
            // Disabled graphics and graphics that sit under no canvas are skipped.
            if (!g.enabled || g.GetComponentInParent<Canvas>() == null) continue;
            float alpha = g.color.a;
            // The graphic's own alpha is multiplied by every enabled CanvasGroup from it up to the
            // root; a colour alpha of 0.8 under a group at 0.5 prints "alpha 0.40", and anything
            // at 0 is skipped.
            foreach (CanvasGroup cg in Groups(g)) alpha *= cg.alpha;
            var text = g as TMP_Text;
            if (alpha <= 0f || (text != null && text.text.Length == 0)) continue;
            string path = g.name;
            // The path is built root first, for example Canvas/WinCounter/P1.
            for (Transform t = g.transform.parent; t != null; t = t.parent) path = t.name + "/" + path;
            RectTransform rt = g.rectTransform;
            // Any graphic that is not a TMP_Text is read as an Image and printed with its sprite
            // name, when it has one, and its rect size with at most one decimal; line breaks in a
            // text are shown as " / ".
            string what = text != null ? "\"" + text.text.Replace("\n", " / ") + "\" size " + text.fontSize
                : "image " + (((Image)g).sprite != null ? ((Image)g).sprite.name + " " : "") + rt.rect.width.ToString("0.#") + "x" + rt.rect.height.ToString("0.#");
            Console.WriteLine("  " + path + "  " + what + "  " + Hex(g.color) + (alpha < 1f ? "  alpha " + alpha.ToString("0.00") : ""));
        }
        foreach (Controller c in ControllerHandler.Instance.players)
        {
            // The colour comes from the shared material of the LineRenderer on the player's child
            // named Body.
            Material body = c.transform.Find("Body").GetComponent<LineRenderer>().sharedMaterial;
            Console.WriteLine("  P" + (c.playerID + 1) + " body " + Hex(body.color) + (c.GetComponent<CharacterInformation>().isDead ? " (dead)" : ""));
        }
        Console.WriteLine("  time scale " + Time.timeScale.ToString("0.00"));
    }

    /// <summary>
    /// Yields lazily, starting with the component's own transform and climbing to the root, and may
    /// yield several groups from one transform; disabled groups are left out.
    /// </summary>
    private static IEnumerable<CanvasGroup> Groups(Component c)
    {
        for (Transform t = c.transform; t != null; t = t.parent)
            foreach (CanvasGroup g in t.GetComponents<CanvasGroup>()) if (g.enabled) yield return g;
    }

    /// <summary>
    /// Each channel is clamped to 0..1, scaled by 255 and rounded half to even, and alpha is
    /// dropped; a grey of 0.3 gives 76.5, which rounds to 76, or "#4C4C4C".
    /// </summary>
    private static string Hex(Color c)
    {
        return "#" + ((int)Math.Round(Mathf.Clamp01(c.r) * 255f)).ToString("X2") + ((int)Math.Round(Mathf.Clamp01(c.g) * 255f)).ToString("X2") + ((int)Math.Round(Mathf.Clamp01(c.b) * 255f)).ToString("X2");
    }
}
