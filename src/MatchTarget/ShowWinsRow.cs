/*
 * Harmony patches on OptionsButton turn the row whose parent is named "Show Wins" into a three-way
 * selector for Plugin.Display, and clone that row beneath it as a two-way TEAMS toggle for
 * Plugin.Teams. The Start postfix captures the row, swaps in its labels, paints the current value
 * and adds the teams row. The left and right prefixes change the config value and skip the game's
 * own index move. Refresh and RefreshTeams rewrite each label from the config. The static row and
 * teamsRow fields are the shared state; both stay null until Start has found them.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MatchTarget
{
    [HarmonyPatch(typeof(OptionsButton))]
    internal static class ShowWinsRow
    {
        private static readonly string[] Labels = { "BAR", "CORNERS", "OFF" };
        private static readonly string[] TeamLabels = { "OFF", "ON" };
        private const string TeamsRowName = "FirstToN Teams";
        private static OptionsButton row, teamsRow;

        private static bool IsShowWins(OptionsButton b) =>
            b != null && b.transform.parent != null && b.transform.parent.name == "Show Wins";

        private static bool IsTeams(OptionsButton b) => b != null && b == teamsRow;

        [HarmonyPostfix, HarmonyPatch("Start")]
        private static void AfterStart(OptionsButton __instance)
        {
            // Checked before IsShowWins, because the clone sits under a parent that is not named
            // "Show Wins" but still runs this Start.
            if (IsTeams(__instance))
            {
                RefreshTeams();
                return;
            }
            if (!IsShowWins(__instance)) return;
            row = __instance;
            // Cloning keeps the button from holding the static Labels array itself, so nothing it
            // does to its values reaches Labels.
            __instance.values = (string[])Labels.Clone();
            Refresh();
            // A failure here is only logged, so the Show Wins row keeps working without the TEAMS
            // row.
            try { AddTeamsRow(__instance); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Couldn't add the TEAMS row: " + e.Message); }
        }

        [HarmonyPrefix, HarmonyPatch("MoveIndexRight")]
        private static bool BeforeRight(OptionsButton __instance)
        {
            // Returning false skips the original MoveIndexRight; buttons that match neither row
            // return true and behave normally.
            if (IsTeams(__instance)) return ToggleTeams();
            return !IsShowWins(__instance) || Step(1);
        }

        [HarmonyPrefix, HarmonyPatch("MoveIndexLeft")]
        private static bool BeforeLeft(OptionsButton __instance)
        {
            if (IsTeams(__instance)) return ToggleTeams();
            return !IsShowWins(__instance) || Step(-1);
        }

        private static bool ToggleTeams()
        {
            Plugin.Teams.Value = !Plugin.Teams.Value;
            return false;
        }

        // A second row, cloned from the Show Wins row and placed beneath it.
        private static void AddTeamsRow(OptionsButton showWins)
        {
            var neighbour = showWins.transform.parent;
            var panel = neighbour.parent;
            if (panel == null) return;

            // If Start runs again, the row cloned earlier is reused instead of a second copy being
            // added.
            var existing = panel.Find(TeamsRowName);
            if (existing != null)
            {
                teamsRow = existing.GetComponentInChildren<OptionsButton>(true);
                RefreshTeams();
                return;
            }

            var copy = Object.Instantiate(neighbour.gameObject, panel, false);
            copy.name = TeamsRowName;
            // Placing it at the next sibling index puts it directly under the Show Wins row in the
            // panel's layout order.
            copy.transform.SetSiblingIndex(neighbour.GetSiblingIndex() + 1);

            foreach (var sel in copy.GetComponentsInChildren<SelectMe>(true))
                Object.DestroyImmediate(sel);
            // The caption outside the button names the new row.
            foreach (var t in copy.GetComponentsInChildren<TMP_Text>(true))
                if (t.GetComponentInParent<OptionsButton>() == null) t.text = "TEAMS";

            teamsRow = copy.GetComponentInChildren<OptionsButton>(true);
            teamsRow.values = (string[])TeamLabels.Clone();

            var above = showWins.GetComponent<Selectable>();
            var mine = teamsRow.GetComponent<Selectable>();
            if (above == null || mine == null) return;

            var nav = above.navigation;
            // Only Explicit navigation carries a down target worth keeping; in any other mode the
            // new row gets no down link.
            var below = nav.mode == Navigation.Mode.Explicit ? nav.selectOnDown : null;

            // Navigation is a struct, so this copy is changed and then assigned back; editing the
            // property in place would change nothing.
            var n = nav;
            n.selectOnUp = above;
            n.selectOnDown = below;
            mine.navigation = n;

            nav.selectOnDown = mine;
            above.navigation = nav;

            // The row that used to sit below now points up to the new row, which completes the
            // chain above, teams and below.
            if (below != null)
            {
                var bn = below.navigation;
                if (bn.mode == Navigation.Mode.Explicit) { bn.selectOnUp = mine; below.navigation = bn; }
            }

            RefreshTeams();
        }

        private static bool Step(int dir)
        {
            int n = Labels.Length;
            // The double modulo wraps in both directions: with Display at 0 and dir -1, (0-1)%3 is
            // -1, then (-1+3)%3 gives 2.
            Plugin.Display.Value = (WinDisplay)(((((int)Plugin.Display.Value + dir) % n) + n) % n);
            return false;
        }

        public static void Refresh()
        {
            if (row == null) return;
            // Clamping keeps an out-of-range stored value from indexing past Labels.
            int i = Mathf.Clamp((int)Plugin.Display.Value, 0, Labels.Length - 1);
            var label = row.GetComponentInChildren<TextMeshProUGUI>(true);
            if (label != null) label.text = Labels[i];
        }

        public static void RefreshTeams()
        {
            if (teamsRow == null) return;
            var label = teamsRow.GetComponentInChildren<TextMeshProUGUI>(true);
            if (label != null) label.text = TeamLabels[Plugin.Teams.Value ? 1 : 0];
        }
    }
}
