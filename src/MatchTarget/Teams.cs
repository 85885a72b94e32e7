using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using SFQoL;   // TeamPalette

namespace MatchTarget
{
    /// <summary>FirstToN's own contract with any mod that wants to know teams exist.</summary>
    public static class TeamsApi
    {
        public static bool ColoursOn => Teams.ColoursOn;
        public static bool Active => Teams.Play;
        /// <summary>
        /// -1 when there is no controller or team play is off.
        /// </summary>
        public static int TeamOf(Controller c) => !c || !Teams.Play ? -1 : TeamPalette.TeamOf(c.playerID);
        public static bool AreTeammates(Controller a, Controller b) => Teams.Play && Teams.Mates(a, b);
    }

    /// <summary>Team state: who belongs to which team, who leads it, and who owns a hit.</summary>
    internal static class Teams
    {
        // A team is decided once.
        public static bool Decided;

        public static Component SourceObject;
        public static Controller SourcePlayer;
        public static bool Reflected;

        /// <summary>
        /// Colours need only the setting and a local match; Play also needs a leader on each team.
        /// </summary>
        public static bool ColoursOn => Plugin.Teams.Value && Match.Local;

        public static bool Play
        {
            get
            {
                if (!ColoursOn) return false;
                var ch = ControllerHandler.Instance;
                // Team play needs a leader on both teams; with one team empty, every match rule
                // below stays off.
                return ch != null && TeamPalette.Lead(0, ch.players) >= 0 && TeamPalette.Lead(1, ch.players) >= 0;
            }
        }

        public static bool Mates(Controller a, Controller b)
        {
            if (a == null || b == null || a == b) return false;
            int ta = TeamPalette.TeamOf(a.playerID);
            return ta >= 0 && ta == TeamPalette.TeamOf(b.playerID);
        }

        /// <summary>
        /// Team scores are kept under even keys: team 0 under 0, team 1 under 2.
        /// </summary>
        public static int Key(int team) => team * 2;

        public static Controller Lead(int team)
        {
            var ch = ControllerHandler.Instance;
            if (ch == null) return null;
            int id = TeamPalette.Lead(team, ch.players);
            foreach (var c in ch.players) if (c != null && c.playerID == id) return c;
            return null;
        }

        /// <summary>The leader's own colour, whatever family and shade it wears.</summary>
        public static Color Colour(int team)
        {
            var lead = Lead(team);
            if (lead != null) return SFQoL.Ui.PlayerColor(lead);
            // With no leader present, the stored family for team 0 or 1 is used; any other team
            // number reads team 0's entry.
            int t = team >= 0 && team < 2 ? team : 0;
            int fam = TeamPaint.State.Family[t];
            return fam >= 0 ? TeamPalette.Shade(fam, TeamPaint.State.LeadShade[t])
                            : TeamPalette.Shade(TeamPalette.DefaultFamily(team), 0);
        }

        /// <summary>The palette's own word for a shade where it has one, a word per team where it doesn't.</summary>
        public static string Name(int team)
        {
            string n = TeamPalette.NameOf(Colour(team));
            // An empty palette name falls back to ONE for team 0 and TWO for every other team.
            return n.Length > 0 ? n : (team == 0 ? "ONE" : "TWO");
        }

        /// <summary>
        /// A player set directly outranks an object whose owner has to be looked up.
        /// </summary>
        public static Controller Source() =>
            SourcePlayer != null ? SourcePlayer : (SourceObject != null ? OwnerOf(SourceObject) : null);

        /// <summary>Whoever an object belongs to: its own damager when it has one,
        /// otherwise the player in the slot its TeamHolder names.</summary>
        public static Controller OwnerOf(Component c)
        {
            if (c == null) return null;
            var owner = c.GetComponentInParent<DamagerHolder>();
            // An object's own damager outranks the slot named by its TeamHolder.
            if (owner != null && owner.damager != null) return owner.damager;

            var team = c.GetComponentInParent<TeamHolder>();
            return team != null ? BySlot(team.team) : null;
        }

        public static Controller BySlot(int slot)
        {
            var ch = ControllerHandler.Instance;
            if (ch == null || slot < 0) return null;
            foreach (var c in ch.players) if (c != null && c.playerID == slot) return c;
            return null;
        }

        /// <summary>
        /// Records a rocket's owner at the moment it goes off.
        /// </summary>
        public static void RocketGoesOff(SpawnObject s)
        {
            var owner = OwnerOf(s);
            if (owner == null) return;

            float now = Time.time;
            // Entries older than 2 seconds are dropped on every new rocket, so the list only holds
            // recent blasts.
            for (int i = blasts.Count - 1; i >= 0; i--)
                if (now - blasts[i].At > 2f) blasts.RemoveAt(i);
            blasts.Add(new Blast { Pos = s.transform.position, Owner = owner, At = now });
        }

        /// <summary>Whoever's rocket went off at p, while it was doing its damage.</summary>
        public static Controller BlastOwner(Vector3 p)
        {
            float now = Time.time;
            // Newest first, so the latest rocket within 1.5 units and 1.5 seconds takes the
            // credit.
            for (int i = blasts.Count - 1; i >= 0; i--)
                if (now - blasts[i].At < 1.5f && (blasts[i].Pos - p).sqrMagnitude < 1.5f * 1.5f)
                    return blasts[i].Owner;
            return null;
        }

        /// <summary>
        /// Every piece of per-match state is cleared together when the lobby loads.
        /// </summary>
        public static void OnLobbyLoaded() { Decided = false; blasts.Clear(); SourceObject = null; SourcePlayer = null; Reflected = false; }

        /// <summary>Whether a hit is on someone's own side.</summary>
        public static bool Friendly(Controller victim, Controller damager)
        {
            // A deflected hit is never friendly, whoever's teammate the shooter is.
            if (victim == null || Reflected) return false;   // a deflection is always a hit
            var d = damager != null ? damager : Source();
            // With no damager passed, the owner recorded for the current source object or
            // explosion is used instead.
            return d != null && d != victim && Mates(d, victim) && Play;
        }

        private static readonly List<Blast> blasts = new List<Blast>();
        private struct Blast { public Vector3 Pos; public Controller Owner; public float At; }
    }

    /// <summary>
    /// Turns down a body-part hit between teammates.
    /// </summary>
    [HarmonyPatch]
    internal static class FriendlyBodyPart
    {
        private static IEnumerable<MethodBase> TargetMethods() =>
            typeof(BodyPart).GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => m.Name == "TakeDamage" || m.Name == "TakeDamageWithParticle");

        [HarmonyPriority(Priority.High)]
        private static bool Prefix(BodyPart __instance, Controller damager)
        {
            // With the setting off, the game always handles the hit.
            if (!Plugin.Teams.Value) return true;

            var victim = __instance.transform.root.GetComponent<Controller>();
            return !Teams.Friendly(victim, damager);
        }
    }

    /// <summary>
    /// Turns down a health hit between teammates.
    /// </summary>
    [HarmonyPatch(typeof(HealthHandler), nameof(HealthHandler.TakeDamage),
        new System.Type[] { typeof(float), typeof(Controller), typeof(DamageType), typeof(bool), typeof(Vector3), typeof(Vector3) })]
    internal static class FriendlyHealth
    {
        [HarmonyPriority(Priority.High)]
        private static bool Prefix(HealthHandler __instance, Controller damager, ref bool __result)
        {
            if (!Plugin.Teams.Value) return true;

            // When the victim has no Controller, Friendly returns false and the hit goes through.
            if (!Teams.Friendly(__instance.GetComponent<Controller>(), damager)) return true;

            // Reports the hit as not taken and skips the game's own damage.
            __result = false;
            return false;
        }
    }

    /// <summary>
    /// Remembers which object is dealing damage while its Update(), OnTriggerStay()
    /// or OnCollisionEnter() runs, so the hit can be traced to its owner.
    /// </summary>
    [HarmonyPatch]
    internal static class SourceObjects
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(SnakeAI), "Update");
            yield return AccessTools.Method(typeof(TriggerDamage), "OnTriggerStay");
            yield return AccessTools.Method(typeof(TriggerDamageOnce), "OnTriggerStay");
            yield return AccessTools.Method(typeof(CollisionDamage), "OnCollisionEnter");
        }

        /// <summary>
        /// Set before the method body, so any hit it deals inside can be traced back to this
        /// object.
        /// </summary>
        private static void Prefix(Component __instance) => Teams.SourceObject = __instance;
        /// <summary>
        /// Cleared whether or not the body throws, so a later hit is not credited to this object.
        /// </summary>
        private static Exception Finalizer(Exception __exception) { Teams.SourceObject = null; return __exception; }
    }

    /// <summary>
    /// Records whoever is about to set off a rocket.
    /// </summary>
    [HarmonyPatch(typeof(SpawnObject), "GO")]
    internal static class RocketGoesOff
    {
        private static void Prefix(SpawnObject __instance)
        {
            // Errors are swallowed so that recording an owner can never stop the rocket.
            if (Plugin.Teams.Value) try { Teams.RocketGoesOff(__instance); } catch { }
        }
    }

    /// <summary>
    /// An explosion without a damager of its own is credited to its DamagerHolder's
    /// damager, or else to whoever's rocket went off where it explodes.
    /// </summary>
    [HarmonyPatch(typeof(Explosion), "Explode")]
    internal static class ExplosionSource
    {
        private static void Prefix(Explosion __instance)
        {
            // Cleared first, so an owner left over from an earlier explosion is never reused.
            Teams.SourcePlayer = null;
            // An explosion that names its own damager is handled by the game as it is.
            if (!Plugin.Teams.Value || __instance.damager != null) return;
            try
            {
                var holder = __instance.GetComponent<DamagerHolder>();
                Teams.SourcePlayer = holder != null && holder.damager != null ? holder.damager : Teams.BlastOwner(__instance.transform.position);
            }
            catch { }
        }
        /// <summary>
        /// Cleared after the explosion ends, even if it throws.
        /// </summary>
        private static Exception Finalizer(Exception __exception) { Teams.SourcePlayer = null; return __exception; }
    }

    /// <summary>
    /// A bullet ricocheted by someone outside the shooter's team is a deflection,
    /// and a deflection always counts.
    /// </summary>
    [HarmonyPatch(typeof(ProjectileCollision), "HitObject")]
    internal static class ReflectedBullets
    {
        private static readonly AccessTools.FieldRef<ProjectileCollision, Controller> causer =
            AccessTools.FieldRefAccess<ProjectileCollision, Controller>("ricochetCauser");

        private static void Prefix(ProjectileCollision __instance)
        {
            // Reset on every hit, so the flag only holds while this one hit is resolved.
            Teams.Reflected = false;
            if (!Plugin.Teams.Value) return;
            var c = causer(__instance);
            // A ricochet by the shooter or the shooter's own teammate does not count as a deflection.
            Teams.Reflected = c != null && c != __instance.damager && !Teams.Mates(c, __instance.damager);
        }
        private static Exception Finalizer(Exception __exception) { Teams.Reflected = false; return __exception; }
    }

    /// <summary>
    /// Clears each teammate's layer bit (8+slot) from the ray's mask, so shots pass
    /// through teammates. Only ever tightens the mask.
    /// </summary>
    [HarmonyPatch(typeof(RayCastForward), "Start")]
    internal static class ShootThroughTeammates
    {
        private static void Prefix(RayCastForward __instance)
        {
            // A ray marked dontChangeMask always keeps its mask as it is.
            if (__instance.dontChangeMask || !Teams.Play) return;

            var holder = __instance.GetComponentInParent<TeamHolder>();
            if (holder == null) return;
            int mine = TeamPalette.TeamOf(holder.team);
            if (mine < 0) return;

            int bits = (int)__instance.mask;
            for (int o = 0; o < 4; o++)
                if (o != holder.team && TeamPalette.TeamOf(o) == mine) bits &= ~(1 << (o + 8));
            __instance.mask = bits;
        }
    }

    /// <summary>
    /// When only one team is left standing, the round ends as if one player were left.
    /// </summary>
    [HarmonyPatch(typeof(GameManager), "KillPlayer")]
    internal static class TeamRoundEnd
    {
        private static readonly MethodInfo allButOne =
            AccessTools.Method(typeof(GameManager), "AllButOnePlayersDied");

        // Runs last.
        [HarmonyPriority(Priority.Last)]
        private static Exception Finalizer(GameManager __instance, Exception __exception)
        {
            // Running as a Finalizer makes the check happen even after KillPlayer throws, and the
            // original exception is passed on unchanged.
            try { Check(__instance); }
            catch (Exception e) { Plugin.Log.LogWarning("Team round end: " + e.Message); }
            return __exception;
        }

        private static void Check(GameManager gm)
        {
            // Network matches are left to the game's own round logic.
            if (gm == null || Teams.Decided || Match.Ending || !Teams.Play || MatchmakingHandler.IsNetworkMatch) return;

            int alive = 0;
            // -2 means no team has been seen yet, kept apart from TeamOf's -1.
            int team = -2;
            foreach (var c in gm.playersAlive)
            {
                if (c == null) continue;
                var ci = c.GetComponent<CharacterInformation>();
                if (ci == null || ci.isDead) continue;
                alive++;
                int t = TeamPalette.TeamOf(c.playerID);
                // One living player without a team means the game's own last-player rule decides
                // the round.
                if (t < 0) return;   // someone is outside the teams - fall back
                if (team == -2) team = t;
                else if (team != t) return;   // still arguing
            }

            // With fewer than two alive, the game's own one-player rule already ends the round.
            if (alive < 2) return;

            // One team standing is the round ending, exactly as the last player standing is.
            Plugin.Log.LogInfo("Only team " + Teams.Name(team) + " is left.");
            // Exceptions from inside the game's method are logged only, so the round end still
            // counts.
            try { allButOne.Invoke(gm, null); }
            catch (TargetInvocationException e) { Plugin.Log.LogDebug("AllButOnePlayersDied threw (Steam stats): " + (e.InnerException != null ? e.InnerException.Message : e.Message)); }
        }
    }

    /// <summary>A new round opens the next decision.</summary>
    [HarmonyPatch(typeof(GameManager), "ReviveAllPlayers")]
    internal static class NextTeamRound
    {
        /// <summary>
        /// Reopened on every revive, so each round can be decided once.
        /// </summary>
        private static void Postfix() => Teams.Decided = false;
    }

    /// <summary>
    /// Each team walks out from its own side.
    /// </summary>
    [HarmonyPatch(typeof(GameManager), "MovePlayer")]
    internal static class TeamSpawns
    {
        private static readonly List<Controller> order = new List<Controller>(4);
        private static readonly List<Vector3> spots = new List<Vector3>(4);

        // FFA slots after every team.
        private static int ByTeam(Controller x, Controller y)
        {
            int tx = TeamPalette.TeamOf(x.playerID), ty = TeamPalette.TeamOf(y.playerID);
            // Players without a team get 2, so they sort after both teams.
            if (tx < 0) tx = 2; if (ty < 0) ty = 2;
            if (tx != ty) return tx.CompareTo(ty);
            return x.playerID.CompareTo(y.playerID);
        }

        /// <summary>
        /// Sorted by z from highest to lowest, so team 0 takes the first spots.
        /// </summary>
        private static int LeftFirst(Vector3 a, Vector3 b) => b.z.CompareTo(a.z);

        private static void Prefix(GameManager __instance, Rigidbody player, ref Vector3 targetPosition)
        {
            try
            {
                if (player == null || MatchmakingHandler.IsNetworkMatch || !Teams.Play) return;
                var map = __instance.currentMapInfo;
                var ch = ControllerHandler.Instance;
                if (map == null || map.spawnPoints == null || ch == null) return;

                var players = ch.players;
                // With fewer spawn points than players, index alignment cannot hold, and the
                // game's target is kept.
                if (map.spawnPoints.Length < players.Count) return;

                var me = player.transform.root.GetComponent<Controller>();
                int i = players.IndexOf(me);
                if (i < 0 || map.spawnPoints[i] == null) return;

                // Only moves aimed at the player's own spawn point.
                if ((targetPosition - map.spawnPoints[i].localPosition).sqrMagnitude > .01f) return;

                order.Clear(); spots.Clear();
                for (int j = 0; j < players.Count; j++)
                {
                    if (players[j] == null) continue;
                    if (map.spawnPoints[j] == null) return;   // index alignment is not guaranteed
                    order.Add(players[j]);
                    spots.Add(map.spawnPoints[j].localPosition);
                }
                // Players sorted by team are paired with spots sorted by side, so each team lands
                // in one block of spots.
                order.Sort(ByTeam);
                spots.Sort(LeftFirst);

                int k = order.IndexOf(me);
                // k stays inside spots, because order and spots are filled together in the same
                // loop.
                if (k >= 0 && k < spots.Count) targetPosition = spots[k];
            }
            catch (Exception e) { Plugin.Log.LogWarning("Team spawns: " + e.Message); }
        }
    }

    /// <summary>
    /// Folds each team's score and colour onto its lead's corner counter and hides
    /// the other teammates' counters.
    /// </summary>
    internal static class TeamCorners
    {
        private static readonly System.Reflection.FieldInfo texts =
            AccessTools.Field(typeof(WinCounterUI), "mPlayerWinTexts");

        public static void Apply(WinCounterUI ui)
        {
            // Only the Corners display is rewritten, and only while team play is on.
            if (ui == null || Bar.Shown != WinDisplay.Corners || !Teams.Play) return;
            var ts = texts != null ? texts.GetValue(ui) as TextMeshProUGUI[] : null;
            var ch = ControllerHandler.Instance;
            if (ts == null || ch == null) return;

            for (int i = 0; i < ts.Length && i < ch.players.Count; i++)
            {
                var c = ch.players[i];
                if (ts[i] == null || c == null) continue;
                int t = TeamPalette.TeamOf(c.playerID);
                if (t < 0) continue;

                // Every player on the team except its leader has their counter hidden.
                if (TeamPalette.Lead(t, ch.players) != c.playerID)
                {
                    ts[i].gameObject.SetActive(false);   // hide the co-player's own count
                    continue;
                }

                string n = Match.Wins(Teams.Key(t)).ToString();
                // Text is only assigned when it changes, so an unchanged count causes no rebuild.
                if (ts[i].text != n) ts[i].text = n;
                ts[i].color = Teams.Colour(t);
            }
        }
    }
}
