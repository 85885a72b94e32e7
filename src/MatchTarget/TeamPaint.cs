/*
 * Keeps players coloured by team while team colours are on. Each frame it asks the shared
 * TeamState for each player's family and shade, picks a material for it, and repaints a player
 * only when their stored material no longer matches. Painting covers line, sprite, flash, block,
 * image, particle and win-counter colours. When the mode turns off outside a network match,
 * players get their slot colours back. Everything is skipped while a paintcan plugin reports that
 * it handles teams. Private game fields are read once through cached reflection lookups.
 */
using HarmonyLib;
using SFQoL;
using System;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MatchTarget
{
    // Paints characters by team, re-applying whenever their material changes.
    internal class TeamPaint : MonoBehaviour
    {
        /// <summary>
        /// Cached plugin answer; while it is null the property asks the plugin again.
        /// </summary>
        private static bool? paintCanTeams;

        /// <summary>
        /// Reads the static HandlesTeams property of the plugin's PaintCanApi type by reflection; a
        /// missing plugin, type or property gives false.
        /// </summary>
        private static bool PaintCanTeams
        {
            get
            {
                if (paintCanTeams.HasValue) return paintCanTeams.Value;
                bool handles = false;
                if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("stickfight.paintcan", out var info) && info.Instance != null)
                {
                    var api = info.Instance.GetType().Assembly.GetType("PaintCan.PaintCanApi");
                    var prop = api?.GetProperty("HandlesTeams", BindingFlags.Public | BindingFlags.Static);
                    // Errors from the getter or the cast are swallowed, so handles stays false.
                    try { handles = prop != null && (bool)prop.GetValue(null, null); } catch { }
                }
                // On frames 0 and 1 the answer is returned but not stored, so a plugin that
                // finishes loading later is still noticed.
                if (Time.frameCount > 1) paintCanTeams = handles;   // retry until mods have loaded
                return handles;
            }
        }

        /// <summary>
        /// Shared by all instances; Update resets it each time the mode switches on.
        /// </summary>
        public static readonly TeamState State = new TeamState();
        /// <summary>
        /// Tinted copies, indexed by family and by shade 0 or 1, built lazily by Mat.
        /// </summary>
        private readonly Material[,] mats = new Material[TeamPalette.Families, 2];
        private bool wasOn;

        /// <summary>
        /// Each lookup is null if the game lacks the field, and Paint checks for that before use.
        /// </summary>
        private static readonly FieldInfo lineStartMat   = AccessTools.Field(typeof(SetLinePositions), "startMat");
        private static readonly FieldInfo blockStart     = AccessTools.Field(typeof(BlockAnimation), "startColor");
        private static readonly FieldInfo winColors      = AccessTools.Field(typeof(WinCounterUI), "mPlayerColors");
        private static readonly FieldInfo winTexts       = AccessTools.Field(typeof(WinCounterUI), "mPlayerWinTexts");

        private void Update()
        {
            var ch = ControllerHandler.Instance;
            bool on = Teams.ColoursOn;
            // wasOn keeps following the switch while skipped, so no reset or restore fires later
            // for a change made meanwhile.
            if (ch == null || PaintCanTeams) { wasOn = on; return; }

            // Resets only on the off-to-on edge.
            if (on && !wasOn) State.Reset();

            if (!on)
            {
                // Restore default colours when the mode turns off (unless in a network match)
                if (wasOn && !MatchmakingHandler.IsNetworkMatch)
                    foreach (var p in ch.players)
                        if (p != null && p.playerID >= 0 && p.playerID < ch.colors.Length)
                            Paint(p, ch.colors[p.playerID]);
                wasOn = false;
                return;
            }
            wasOn = true;

            // Resolves assignments first, so FamilyOf below sees the current players.
            State.Resolve(ch.players, null);

            foreach (var p in ch.players)
            {
                if (p == null) continue;
                int f = State.FamilyOf(p, ch.players, out int shade);
                // A negative family means no team, so the player is left as is.
                if (f < 0) continue;
                var mat = Mat(ch, f, shade);
                var ci = p.GetComponent<CharacterInformation>();
                // Repaint whenever myMaterial no longer matches the team material
                if (mat != null && ci != null && ci.myMaterial != mat) Paint(p, mat);
            }
        }

        // Shade 0 reuses the game's own material per slot; others are tinted copies
        private Material Mat(ControllerHandler ch, int f, int shade)
        {
            // A negative slot means the family has no game material to reuse.
            int slot = TeamPalette.GameSlot(f);
            if (shade == 0 && slot >= 0 && slot < ch.colors.Length && ch.colors[slot] != null)
                return ch.colors[slot];

            // Copies need game colour 0 as a template; if there are no game colours this returns
            // null and Update skips the player.
            if (mats[f, shade] == null && ch.colors.Length > 0)
            {
                // Copies slot 0's material and changes only its colour.
                var m = new Material(ch.colors[0]);
                m.name = Plugin.Name + " " + TeamPalette.Names[f] + " " + shade;
                m.color = TeamPalette.Shade(f, shade);
                m.hideFlags = HideFlags.DontUnloadUnusedAsset;    // keep copies when unused assets are unloaded
                mats[f, shade] = m;
            }
            return mats[f, shade];
        }

        // Renderers under weapons are left alone
        private static bool InWeapons(Transform t) => t.GetComponentInParent<Weapons>() != null;

        /// <summary>
        /// Setting myMaterial here makes Update's check match on later frames, so a player is
        /// repainted only when something changes it.
        /// </summary>
        private static void Paint(Controller player, Material mat)
        {
            var go = player.gameObject;
            var color = mat.color;

            // Body outline
            foreach (var lr in go.GetComponentsInChildren<LineRenderer>())
                if (!InWeapons(lr.transform)) lr.sharedMaterial = mat;

            // Sprites
            foreach (var sr in go.GetComponentsInChildren<SpriteRenderer>())
                if (!InWeapons(sr.transform) && sr.transform.tag != "DontChangeColor")
                    sr.color = color;

            var ci = go.GetComponent<CharacterInformation>();
            if (ci != null) ci.myMaterial = mat;

            // Flash colours and materials
            foreach (var sc in go.GetComponentsInChildren<SetColorWhenDamaged>(true))
            {
                if (sc.GetComponent<SpriteRenderer>() != null && sc.transform.tag != "DontChangeColor")
                    sc.startColor = color;
                if (sc.GetComponent<MeshRenderer>() != null)
                    sc.startMat = mat;
            }
            if (lineStartMat != null)
                foreach (var l in go.GetComponentsInChildren<SetLinePositions>(true))
                    if (!InWeapons(l.transform)) lineStartMat.SetValue(l, mat);
            if (blockStart != null)
                foreach (var b in go.GetComponentsInChildren<BlockAnimation>(true))
                    blockStart.SetValue(b, color);
            foreach (var si in go.GetComponentsInChildren<SetImageColor>(true))
            {
                var img = si.GetComponent<Image>();
                if (img != null) img.color = color;
            }
            foreach (var sp in go.GetComponentsInChildren<SetParticleColor>(true))
            {
                var psr = sp.GetComponent<ParticleSystemRenderer>();
                var ps = sp.GetComponent<ParticleSystem>();
                // Swaps the material when the component asks for that; otherwise only the start
                // colour changes.
                if (sp.setMaterialInstead && psr != null) psr.sharedMaterial = mat;
                else if (ps != null)
                {
                    var main = ps.main;
                    main.startColor = color;
                }
            }

            // Round-win counter
            var wcu = UnityEngine.Object.FindObjectOfType<WinCounterUI>();
            if (wcu != null && winColors != null && winTexts != null)
            {
                var c = winColors.GetValue(wcu) as Color[];
                var t = winTexts.GetValue(wcu) as TextMeshProUGUI[];
                int id = player.playerID;
                // Writes the counter's own colour array at the player's index.
                if (c != null && id >= 0 && id < c.Length) c[id] = color;
                if (t != null && id >= 0 && id < t.Length && t[id] != null) t[id].color = color;
            }
        }
    }
}
