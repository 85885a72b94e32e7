/*
 * Gives two-against-two teams their colours. TeamPalette holds five colour families of two shades
 * each and maps player slots to teams. It finds the family closest to a colour by distance in
 * Oklab space, and its yellow, blue and red lead shades follow the game's own player swatches when
 * ControllerHandler has them. TeamState keeps each team's family and the captain's shade. Resolve
 * fills unset teams from their captains' colours and keeps the two apart, CanTake and Take govern
 * later changes, and FamilyOf hands each player the captain's shade or the other one.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SFQoL
{
    // Fixed palette: a lead colour and a mate shade for each family.
    internal static class TeamPalette
    {
        /// <summary>
        /// Family numbers 0 to 4 index Names, ShadeNames, gameSlot, lead and mate alike; shade 0 is
        /// the lead shade and shade 1 the mate shade.
        /// </summary>
        public const int Families = 5;
        public const int Yellow = 0, Blue = 1, Red = 2, Green = 3, Purple = 4;
        public static readonly string[] Names = new[] { "YELLOW", "BLUE", "RED", "GREEN", "PURPLE" };
        public static readonly string[,] ShadeNames = { { "YELLOW", "ORANGE" }, { "BLUE", "CYAN" }, { "RED", "DARK RED" }, { "GREEN", "LIME" }, { "PURPLE", "PINK" } };

        /// <summary>
        /// The game slot whose swatch supplies a family's lead shade; -1 means the fixed lead
        /// colour is used.
        /// </summary>
        private static readonly int[] gameSlot = { 0, 1, 2, -1, -1 }; // yellow/blue/red are the game's own
        private static readonly Color[] lead = {
            new Color32(242, 194, 48, 255), new Color32(79, 127, 208, 255), new Color32(217, 68, 58, 255),
            new Color32(35, 133, 58, 255), new Color32(155, 77, 255, 255),
        };
        private static readonly Color[] mate = {
            new Color32(255, 106, 0, 255), new Color32(51, 230, 255, 255), new Color32(138, 28, 28, 255),
            new Color32(125, 227, 107, 255), new Color32(255, 110, 199, 255),
        };

        // Opposing captains don't share a colour - the same family, yellow/red and blue/purple clash.
        public static bool Clash(int a, int b)
        {
            // A negative family means unassigned and never clashes.
            if (a < 0 || b < 0) return false;
            if (a == b) return true;
            return (a == Yellow && b == Red) || (a == Red && b == Yellow) ||
                   (a == Blue && b == Purple) || (a == Purple && b == Blue);
        }

        public static int GameSlot(int family) { return family >= 0 && family < Families ? gameSlot[family] : -1; }

        public static Color Shade(int family, int shade)
        {
            if (family < 0 || family >= Families) return Color.white;
            // For yellow, blue and red, the lead shade is the game's slot swatch made opaque, so a
            // captain in the game's own colour sits at distance zero from that family. The fixed
            // lead colour is used when the handler or swatch is missing.
            if (shade == 0)
            {
                var h = ControllerHandler.Instance;
                int g = gameSlot[family];
                if (g >= 0 && h != null && h.colors != null && g < h.colors.Length && h.colors[g] != null)
                { var c = h.colors[g].color; c.a = 1f; return c; }
                return lead[family];
            }
            return mate[family];
        }

        // 0 / 1; captains are the lowest slot of each team.
        public static int TeamOf(int slot) { return slot == 0 || slot == 1 ? 0 : slot == 2 || slot == 3 ? 1 : -1; }
        /// <summary>
        /// Team 1 defaults to Blue; every other value defaults to Yellow.
        /// </summary>
        public static int DefaultFamily(int team) { return team == 1 ? Blue : Yellow; }

        public static bool HasHue(Color c)
        {
            float h, s, v;
            Color.RGBToHSV(c, out h, out s, out v);
            // Greys, whites and near-blacks fail, since saturation must exceed 0.3 and value 0.2:
            // pure white (s 0) or a red at v 0.15 has no hue.
            return s > 0.3f && v > 0.2f;
        }

        /// <summary>
        /// Scans all ten shades and returns the closest one's family, with its shade in the out
        /// parameter; ties keep the earlier family and shade. A hue-less colour gives -1 with shade
        /// 0.
        /// </summary>
        public static int Nearest(Color c, out int shade)
        {
            shade = 0;
            if (!HasHue(c)) return -1;
            var lab = OkLab(c);
            int best = -1; float bd = float.MaxValue;
            for (int f = 0; f < Families; f++)
                for (int s = 0; s < 2; s++)
                {
                    float d = (OkLab(Shade(f, s)) - lab).sqrMagnitude;
                    if (d < bd) { bd = d; best = f; shade = s; }
                }
            return best;
        }

        public static int Nearest(Color c) { int s; return Nearest(c, out s); }

        // Nearest, also for colours without a clear hue.
        public static int Of(Color c, out int shade)
        {
            // Same search without the HasHue gate, so every colour gets a family; a grey still
            // maps to whichever shade lies closest.
            var lab = OkLab(c);
            int best = 0; float bd = float.MaxValue; shade = 0;
            for (int f = 0; f < Families; f++)
                for (int s = 0; s < 2; s++)
                {
                    float d = (OkLab(Shade(f, s)) - lab).sqrMagnitude;
                    if (d < bd) { bd = d; best = f; shade = s; }
                }
            return best;
        }

        /// <summary>
        /// Names the closest shade, e.g. a colour nearest purple's mate shade reads "PINK".
        /// </summary>
        public static string NameOf(Color c) { int s; return ShadeNames[Of(c, out s), s]; }

        /// <summary>
        /// Gives the lowest playerID on the team among the listed players, skipping nulls, or -1
        /// for a null list or an empty team. With slots 1 and 0 present, team 0's captain is slot
        /// 0.
        /// </summary>
        public static int Lead(int team, List<Controller> players)
        {
            int lowest = -1;
            if (players == null) return -1;
            for (int i = 0; i < players.Count; i++)
            {
                var p = players[i];
                if (p == null || TeamOf(p.playerID) != team) continue;
                if (lowest < 0 || p.playerID < lowest) lowest = p.playerID;
            }
            return lowest;
        }

        /// <summary>
        /// Standard sRGB decode to linear light.
        /// </summary>
        private static float Lin(float c) { return c <= 0.04045f ? c / 12.92f : Mathf.Pow((c + 0.055f) / 1.055f, 2.4f); }
        // Math.Cbrt isn't in the .NET 3.5 subset this unity targets; the sign carries through
        private static float Cbrt(float x) { return x < 0 ? -Mathf.Pow(-x, 1f / 3f) : Mathf.Pow(x, 1f / 3f); }
        // perceptual distance - RGB distance calls a bright orange, pink and lime all "green"
        public static Vector3 OkLab(Color c)
        {
            float r = Lin(c.r), g = Lin(c.g), b = Lin(c.b);
            float l = Cbrt(0.4122214708f * r + 0.5363325363f * g + 0.0514459929f * b);
            float m = Cbrt(0.2119034982f * r + 0.6806995451f * g + 0.1073969566f * b);
            float s = Cbrt(0.0883024619f * r + 0.2817188376f * g + 0.6299787005f * b);
            return new Vector3(0.2104542553f * l + 0.7936177850f * m - 0.0040720468f * s,
                               1.9779984951f * l - 2.4285922050f * m + 0.4505937099f * s,
                               0.0259040371f * l + 0.7827717662f * m - 0.8086757660f * s);
        }
    }

    // Each team's colour family and the captain's shade; mates wear the other shade.
    internal sealed class TeamState
    {
        /// <summary>
        /// -1 marks a team whose family isn't chosen yet; Resolve fills only those, so a choice
        /// sticks until Reset.
        /// </summary>
        public readonly int[] Family = { -1, -1 };
        /// <summary>
        /// Which shade, 0 or 1, the captain wears; it only means something once Family is set.
        /// </summary>
        public readonly int[] LeadShade = new int[2];

        public void Reset()
        {
            Family[0] = Family[1] = -1;
            LeadShade[0] = LeadShade[1] = 0;
        }

        // Captains take the family nearest their own colour, else the team's default; if the two
        // captains clash, the second team moves away.
        public void Resolve(List<Controller> players, System.Func<int, Color?> own)
        {
            int[] lead = { TeamPalette.Lead(0, players), TeamPalette.Lead(1, players) };
            for (int t = 0; t < 2; t++)
            {
                int slot = lead[t];
                if (slot < 0 || Family[t] >= 0) continue;
                // own maps a slot to its colour; a null callback, a null result or a hue-less
                // colour falls back to the team default with shade 0.
                Color? c = own == null ? null : own(slot);
                int shade = 0;
                int fam = c.HasValue ? TeamPalette.Nearest(c.Value, out shade) : -1;
                Family[t] = fam >= 0 ? fam : TeamPalette.DefaultFamily(t);
                LeadShade[t] = fam >= 0 ? shade : 0;
            }
            // Only team 1 is moved. If team 0 is Yellow and team 1 Red, they clash and team 1
            // takes Blue. If team 0 is Blue and team 1 Purple, Away(Blue, Blue) also clashes, so
            // the first non-clashing family, Yellow, is used.
            if (lead[0] >= 0 && lead[1] >= 0 && TeamPalette.Clash(Family[0], Family[1]))
            {
                Family[1] = Away(Family[0], TeamPalette.DefaultFamily(1));
                LeadShade[1] = 0;
            }
        }

        private static int Away(int other, int want)
        {
            // Keeps want unless it clashes with other; otherwise it returns the lowest-numbered
            // family that doesn't.
            if (!TeamPalette.Clash(other, want)) return want;
            for (int f = 0; f < TeamPalette.Families; f++)
                if (!TeamPalette.Clash(other, f)) return f;
            return want;
        }

        public bool CanTake(int team, int family, int shade, List<Controller> players)
        {
            if (team < 0 || team > 1 || family < 0) return false;
            // Within its own family, a team may only move the captain to the other shade; asking
            // for the current lead shade is refused.
            if (family == Family[team]) return shade != LeadShade[team];
            int other = 1 - team;
            // With no captain on the other team, any family is free; an unset other family (-1)
            // never clashes either.
            if (TeamPalette.Lead(other, players) < 0) return true;
            return !TeamPalette.Clash(family, Family[other]);
        }

        /// <summary>
        /// Stores the choice without checking; the rules live in CanTake.
        /// </summary>
        public void Take(int team, int family, int shade) { Family[team] = family; LeadShade[team] = shade; }

        public int FamilyOf(Controller p, List<Controller> players, out int shade)
        {
            shade = 0;
            int team = p == null ? -1 : TeamPalette.TeamOf(p.playerID);
            if (team < 0) return -1;
            // The captain gets the lead shade and every teammate the other, so with LeadShade 0 a
            // mate wears shade 1. It returns -1 for slots outside 0 to 3, and also while the
            // team's family is unset.
            shade = TeamPalette.Lead(team, players) == p.playerID ? LeadShade[team] : 1 - LeadShade[team];
            return Family[team];
        }

        public bool Wears(int team, int family, int shade)
        {
            // True only when both the family and the captain's shade match.
            return Family[team] == family && LeadShade[team] == shade;
        }
    }
}
