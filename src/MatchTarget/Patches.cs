using System;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace MatchTarget
{
    [HarmonyPatch(typeof(GameManager), "AllButOnePlayersDied")]
    internal static class RoundOverPatch
    {
        // Runs last so that everything else's changes are applied first, otherwise we would be
        // acting on settings that are about to be replaced.
        [HarmonyPriority(Priority.Last)]
        private static bool Prefix(GameManager __instance, bool __runOriginal)
        {
            // A skipped method says nothing about whose victory banner the round ends with,
            // so say so here, otherwise the last one stays put.
            if (!__runOriginal) { Match.RoundTeam = -1; return false; }
            return Match.RoundOver(__instance);
        }

        // Ours to set, after everything else's. If this overrides a colour briefly then the colour
        // came from one of their palettes, which is the right combination as it claimed the win.
        private static Exception Finalizer(GameManager __instance, Exception __exception)
        {
            int team = Match.RoundTeam;
            // Cleared before use, so a value from one round can never colour a later round's
            // banner.
            Match.RoundTeam = -1;
            try
            {
                if (team >= 0 && __instance.winText != null) __instance.winText.color = Teams.Colour(team);
            }
            catch { }
            // Hands back the original exception unchanged, so any failure still surfaces as it
            // would without this patch.
            return __exception;
        }
    }

    [HarmonyPatch(typeof(GameManager), "OnLevelFinishedLoading")]
    internal static class SceneLoadedLeak
    {
        private static readonly FieldInfo field = AccessTools.Field(typeof(SceneManager), "sceneLoaded");

        // GameManager subscribes a fresh handler every time it initialises, so stale handlers
        // stay subscribed to sceneLoaded and run on every later scene load. Handlers belonging to
        // this instance or to destroyed ones are removed.
        private static void Postfix(GameManager __instance, LoadSceneMode mode)
        {
            // Frees assets left over from the previous match once the next map's additive load completes.
            if (mode == LoadSceneMode.Additive && Match.FreeOnMap && __instance != null)
            {
                Match.FreeOnMap = false;
                Resources.UnloadUnusedAssets();
            }

            if (field == null) return;

            System.Delegate inv = field.GetValue(null) as System.Delegate;
            if (inv == null) return;

            System.Delegate keep = null;
            bool found = false;
            foreach (System.Delegate d in inv.GetInvocationList())
            {
                GameManager h = d.Target as GameManager;
                // Unity's == on a destroyed GameManager gives true against null while the
                // reference is still set, which is how handlers of destroyed instances are
                // matched.
                if (d.Target is GameManager && d.Method.Name == "OnLevelFinishedLoading" &&
                    (ReferenceEquals(h, __instance) || h == null))
                {
                    found = true;
                }
                else keep = System.Delegate.Combine(keep, d);
            }

            // Writes back only when something was removed, leaving the event untouched otherwise.
            if (found) field.SetValue(null, keep);
        }
    }

    [HarmonyPatch(typeof(Crown), "SetNewKing")]
    internal static class LeaderCrown
    {
        private static bool Prefix(Crown __instance, ref Controller character, bool win)
        {
            if (!Match.Active || GameManager.stillInMenu || character == null) return true;
            // Returning false skips the original, so a crown is never lost without a win while a
            // match is running.
            if (!win) return false;                     // crown loss leaves the leader crowned

            ControllerHandler ch = ControllerHandler.Instance;
            if (ch == null) return true;

            if (Teams.Play) return TeamCrown(__instance, ref character, ch);

            // Highest count among living players; ties broken by lowest ID, which is also
            // what keeps the decision identical on every machine.
            int best = -1;
            Controller leader = null;
            foreach (Controller p in ch.players)
            {
                if (p == null) continue;
                int w = Match.Wins(p.playerID);
                // Picks the highest count; an equal count replaces the current pick only when its
                // ID is lower.
                if (w > best || (w == best && leader != null && p.playerID < leader.playerID)) { best = w; leader = p; }
            }

            Controller barrer = __instance.crownBarrer;
            if (barrer == character) return true;                                    // already theirs
            // A holder who is still present and level with the best keeps the crown, even against
            // a killer who is level too.
            if (barrer != null && ch.players.Contains(barrer) && Match.Wins(barrer.playerID) >= best)
                return false;                       // a leader already holds it
            if (Match.Wins(character.playerID) >= best) return true;                 // killer is a leader
            // Otherwise the crown goes to the chosen leader instead of the killer, and is not
            // given at all if nobody is present.
            character = leader; return leader != null;                               // redirect to the leader
        }
        #region Team play

        /// <summary>
        /// With teams, the crown goes to the lead of the team that is ahead. On a tie the
        /// current holder's team keeps it, otherwise the killer's team takes it.
        /// </summary>
        private static bool TeamCrown(Crown crown, ref Controller character, ControllerHandler ch)
        {
            int red = Match.Wins(Teams.Key(0)), blue = Match.Wins(Teams.Key(1));
            Controller barrer = crown.crownBarrer;
            int holder = barrer != null && ch.players.Contains(barrer)
                ? SFQoL.TeamPalette.TeamOf(barrer.playerID) : -1;
            // On a tie the holder's team keeps it, then the killer's team; side is -1 only when
            // the killer has no team.
            int side = red > blue ? 0 : blue > red ? 1
                : holder >= 0 ? holder
                : SFQoL.TeamPalette.TeamOf(character.playerID);

            Controller leader = side >= 0 ? Teams.Lead(side) : null;
            // Returns false when there is no lead for that side or they already hold the crown, so
            // the original never runs in team play.
            if (leader == null || leader == barrer) return false;
            character = leader;
            return true;
        }
        #endregion
    }

    // In a match, a human killing the crown's holder does not count as a crown steal, so the
    // attacker's steal count is walked back by one afterwards.
    [HarmonyPatch(typeof(GameManager), "KillPlayer")]
    internal static class NoCrownSteals
    {
        private static readonly AccessTools.FieldRef<GameManager, Crown> crown =
            AccessTools.FieldRefAccess<GameManager, Crown>("crown");

        private static void Prefix(GameManager __instance, Controller playerToKill, out CharacterStats __state)
        {
            __state = null;
            if (!Match.Active || GameManager.stillInMenu || playerToKill == null) return;

            Controller attacker = playerToKill.damager;
            Crown c = crown(__instance);
            // Only humans who kill the current crown holder are tracked; AI kills and all other
            // kills are left alone.
            if (attacker != null && !attacker.isAI && c != null && c.crownBarrer == playerToKill)
                __state = attacker.GetComponent<CharacterStats>();
        }

        private static void Postfix(CharacterStats __state)
        {
            // Never walks the count below zero, for example when the kill did not count as a steal
            // after all.
            if (__state != null && __state.crownSteals > 0) __state.crownSteals--;
        }
    }

    // RefreshWinTexts rewrites the counter's text and colour on every kill, so the overlay
    // would be undone immediately without being re-applied after it runs.
    [HarmonyPatch(typeof(WinCounterUI), "RefreshWinTexts")]
    internal static class RefreshPatch
    {
        private static void Postfix(WinCounterUI __instance)
        {
            if (Bar.Replacing) Bar.Hide(__instance); else TeamCorners.Apply(__instance);
        }
    }

    // The vanilla counter is supposed to stay hidden while the bar replaces it, but it reasserts
    // itself whenever it is toggled, so it has to be put away again afterwards.
    [HarmonyPatch(typeof(WinCounterUI), "ToggleWinCounterVisibility")]
    internal static class TogglePatch
    {
        private static void Prefix(ref bool isVisible)
        {
            // Whatever the caller asks for, the counter is only ever shown in Corners mode.
            isVisible = Bar.Shown == WinDisplay.Corners;
        }

        private static void Postfix(WinCounterUI __instance)
        {
            if (Bar.Replacing) Bar.Hide(__instance); else TeamCorners.Apply(__instance);
        }
    }
}
