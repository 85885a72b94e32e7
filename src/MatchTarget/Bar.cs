/*
 * Builds a win-count bar on its own canvas at the top centre of the screen, with one chip per
 * player, or per team in team play. It hides the per-player texts of the game's own win counter
 * while it stands in. Each late update it finds that counter once it exists, fades the bar in or
 * out, and lays the chips out from the current players and `Match` wins. A crown follows the sole
 * leader. Number colours and paint patterns come from the shared UI helpers and, when it is
 * loaded, a separate paint plugin.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace MatchTarget
{
    internal class Bar : MonoBehaviour
    {
        /// <summary>
        /// Horizontal spacing between chip centres; it is also the width each chip adds to the
        /// pill.
        /// </summary>
        private const float ChipWidth = 112f;

        #region State and references
        private Canvas canvas;
        private RectTransform root;
        private CanvasGroup group;
        private TextMeshProUGUI label;
        private Image crown;
        private Image pill;
        /// <summary>
        /// Fallback tint, replaced by the colour of whichever counter image `FindCrown` takes its
        /// sprite from.
        /// </summary>
        private Color crownColour = new Color(1f, 0.972f, 0f);
        private Sprite crownSprite;
        private WinCounterUI counter;
        /// <summary>
        /// Unscaled time before which the counter is not searched for again, so `FindObjectOfType`
        /// runs at most once a second.
        /// </summary>
        private float counterSearchAt;

        // Chips keyed by player ID. Each has its own colour, position and animation, and is
        // destroyed when its player leaves, so empty seats never sit on screen.
        private readonly List<Chip> chips = new List<Chip>();
        /// <summary>
        /// Chip keys wanted this frame, rebuilt at the start of every `Layout`.
        /// </summary>
        private readonly List<int> ids = new List<int>(4);
        /// <summary>
        /// Scratch buffer for `GetWorldCorners`, reused every frame so the fade test does not
        /// allocate.
        /// </summary>
        private readonly Vector3[] corners = new Vector3[4];
        /// <summary>
        /// Starts at -1 so the first `Layout` always writes the label, because the target is at
        /// least 0 there.
        /// </summary>
        private int labelTarget = -1;
        /// <summary>
        /// Starts as a cast of -1 so the first tick normally counts as a mode change and re-toggles
        /// the counter.
        /// </summary>
        private WinDisplay wasShown = (WinDisplay)(-1);

        // Patterns are looked up per player.
        private static Func<Controller, Material, Material> paintText;
        /// <summary>
        /// Set once the reflection lookup has been tried, so it runs once per process whether or
        /// not it succeeds.
        /// </summary>
        private static bool paintLooked;

        // Heads and torsos of each watched character, two per slot, cached for the fade test.
        private readonly Controller[] watched = new Controller[4];
        /// <summary>
        /// Slot `i` of `watched` owns entries `i*2` (head) and `i*2+1` (torso).
        /// </summary>
        private readonly Transform[] bodies = new Transform[8];
        #endregion

        /// <summary>
        /// What is currently displayed. Network and Rounds matches fall back from the bar to the
        /// corner counter.
        /// </summary>
        public static WinDisplay Shown
        {
            get
            {
                WinDisplay mode = Plugin.Display.Value;
                return mode == WinDisplay.Bar && (MatchmakingHandler.IsNetworkMatch || SFQoL.Compat.RoundsMatch)
                    ? WinDisplay.Corners
                    : mode;
            }
        }

        /// <summary>
        /// True for every mode other than Corners, so the vanilla texts stay hidden even in a mode
        /// that never shows the bar.
        /// </summary>
        public static bool Replacing => Shown != WinDisplay.Corners;

        #region Tick
        private void LateUpdate()
        {
            // Built lazily on the first tick; every field used below relies on `Build` having run.
            if (canvas == null) Build();
            SFQoL.Ui.Attach(canvas);

            // Rediscovered until found, since a match can begin before the HUD exists.
            if (counter == null && Time.unscaledTime >= counterSearchAt)
            {
                counterSearchAt = Time.unscaledTime + 1f;
                counter = FindObjectOfType<WinCounterUI>();
                if (counter != null)
                {
                    // The crown sprite is copied from the counter's own images, so it can only be
                    // found once the counter exists.
                    FindCrown();
                    if (Replacing) Hide(counter);
                }
            }

            WinDisplay shown = Shown;
            if (shown != wasShown)
            {
                wasShown = shown;
                // The value passed here does not matter, because the toggle patch replaces it with
                // whether Corners is shown. The call only makes the counter re-apply that choice
                // after a mode change.
                if (counter != null) counter.ToggleWinCounterVisibility(true);
            }

            ControllerHandler ch = ControllerHandler.Instance;
            // Only a Bar that stayed Bar shows the bar; Bar resolves to Corners for network and
            // Rounds matches, and any other mode leaves it hidden.
            bool run = shown == WinDisplay.Bar && counter != null && !GameManager.stillInMenu
                && ch != null && !PauseManager.isPaused;

            // Dimmed to 0.3 rather than hidden while someone is behind it, so the count stays
            // readable.
            float want = run ? (PlayerBehind() ? 0.3f : 1f) : 0f;
            // Rises or falls by 5 per unscaled second, so a full fade takes 0.2 s and still runs
            // while the game is paused.
            group.alpha = Mathf.MoveTowards(group.alpha, want, Time.unscaledDeltaTime * 5f);
            // Layout continues while fading out and stops only once the bar is fully transparent
            // and no longer wanted.
            if (group.alpha <= 0f && !run) return;
            if (ch == null) return;

            Layout(ch);
        }

        // Faded while any player stands behind it, because the middle of a playfield is where
        // every fight happens.
        private bool PlayerBehind()
        {
            Camera cam = Camera.main;
            if (cam == null) return false;

            // Corner 0 is bottom-left and corner 2 is top-right. The test area pads them by 20 px
            // on each side and at the top, and by 30 px below.
            pill.rectTransform.GetWorldCorners(corners);
            // Overlay canvases convert with a null camera; other render modes need the canvas
            // camera.
            Camera space = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            Vector2 a = RectTransformUtility.WorldToScreenPoint(space, corners[0]);
            Vector2 b = RectTransformUtility.WorldToScreenPoint(space, corners[2]);
            Rect area = Rect.MinMaxRect(a.x - 20f, a.y - 30f, b.x + 20f, b.y + 20f);

            // Uses the parts cached by the last `WatchBodies` call; empty or inactive entries
            // never count.
            for (int i = 0; i < bodies.Length; i++)
                if (OnScreenIn(cam, area, bodies[i])) return true;
            return false;
        }

        /// <summary>
        /// Maps the first four players to slots. The head and torso are fetched again only when the
        /// slot's controller changes or its cached head has gone null, for example when it is
        /// destroyed.
        /// </summary>
        private void WatchBodies(List<Controller> players)
        {
            for (int i = 0; i < watched.Length; i++)
            {
                Controller c = i < players.Count ? players[i] : null;
                if (c == watched[i] && (c == null || bodies[i * 2] != null)) continue;
                watched[i] = c;
                Head h = c != null ? c.GetComponentInChildren<Head>(true) : null;
                Torso t = c != null ? c.GetComponentInChildren<Torso>(true) : null;
                bodies[i * 2] = h != null ? h.transform : null;
                bodies[i * 2 + 1] = t != null ? t.transform : null;
            }
        }

        /// <summary>
        /// Only the screen x and y are compared; depth is ignored.
        /// </summary>
        private static bool OnScreenIn(Camera cam, Rect r, Transform part)
        {
            if (part == null || !part.gameObject.activeInHierarchy) return false;
            Vector3 p = cam.WorldToScreenPoint(part.position);
            return r.Contains(new Vector2(p.x, p.y));
        }

        /// <summary>
        /// Linear search by key; returns null when no chip has that key.
        /// </summary>
        private Chip FindChip(int id)
        {
            for (int i = 0; i < chips.Count; i++) if (chips[i].Id == id) return chips[i];
            return null;
        }
        #endregion

        #region Vanilla counter
        /// <summary>
        /// Null when the field is not found, which turns `Hide` into a no-op.
        /// </summary>
        private static readonly FieldInfo texts = AccessTools.Field(typeof(WinCounterUI), "mPlayerWinTexts");

        /// <summary>
        /// Deactivates only the per-player text objects; the rest of the counter's hierarchy is
        /// left alone.
        /// </summary>
        public static void Hide(WinCounterUI c)
        {
            TextMeshProUGUI[] all = texts != null ? texts.GetValue(c) as TextMeshProUGUI[] : null;
            if (all == null) return;
            foreach (TextMeshProUGUI t in all) if (t != null) t.gameObject.SetActive(false);
        }

        /// <summary>
        /// Runs once per successful find. It prefers an image whose object or sprite name mentions
        /// a crown, and otherwise falls back to the first image that has any sprite.
        /// </summary>
        private void FindCrown()
        {
            if (crownSprite != null) return;
            Image best = null;
            foreach (Image img in counter.GetComponentsInChildren<Image>(true))
            {
                if (img.sprite == null) continue;
                if (img.name.ToLowerInvariant().Contains("crown") || img.sprite.name.ToLowerInvariant().Contains("crown"))
                {
                    best = img;
                    break;
                }
            }
            if (best == null)
                foreach (Image img in counter.GetComponentsInChildren<Image>(true))
                    if (img.sprite != null) { best = img; break; }
            // With no sprite found, the crown stays hidden because `crowned` needs `crownSprite`.
            if (best == null) return;

            crownSprite = best.sprite;
            crownColour = best.color;
            crown.sprite = crownSprite;
            crown.preserveAspect = true;
        }
        #endregion

        #region Layout
        private void Layout(ControllerHandler ch)
        {
            List<Controller> players = ch.players;
            ids.Clear();
            // In team play there is one key per team that has a lead player, rather than one per
            // player.
            if (Teams.Play)
            {
                for (int t = 0; t < 2; t++)
                    if (SFQoL.TeamPalette.Lead(t, players) >= 0) ids.Add(Teams.Key(t));
            }
            else
            {
                // Player IDs are deduplicated, so a repeated controller still gets a single chip.
                for (int i = 0; i < players.Count; i++)
                {
                    Controller p = players[i];
                    if (p != null && !ids.Contains(p.playerID)) ids.Add(p.playerID);
                }
            }

            WatchBodies(players);

            // Chips belong to players, so one that leaves takes its chip with it.
            for (int i = chips.Count - 1; i >= 0; i--)
            {
                // Walking backwards keeps `RemoveAt` from skipping the element that slides into
                // the removed slot.
                if (ids.Contains(chips[i].Id)) continue;
                // Destroying the chip's root object also takes its number, pattern, track and
                // fill, which are its children.
                UnityEngine.Object.Destroy(chips[i].Rt.gameObject);
                chips.RemoveAt(i);
            }

            bool add = false;
            for (int i = 0; i < ids.Count; i++)
            {
                if (FindChip(ids[i]) != null) continue;
                chips.Add(MakeChip(ids[i]));
                add = true;
            }
            // Sorting is needed only after additions, because removal keeps the remaining chips in
            // order.
            if (add) SortChips();

            int target = Match.Active ? Match.Target : 0;
            if (target != labelTarget)
            {
                labelTarget = target;
                // Stacked, not a hyphen, so it reads as a label rather than some stat. Hidden with
                // the rest when no match is configured, which puts the numbers back to centre.
                label.text = target > 0 ? "FIRST\nTO " + target : "";
            }

            // Reserves 74 px on the left for the "FIRST TO" label whenever a target is set.
            float reserve = target > 0 ? 74f : 0f;
            // Centres the row. For example, three chips give start = -112, placing them at -112, 0
            // and 112.
            float start = -(chips.Count - 1) * ChipWidth * 0.5f;
            // With three chips and a target, the pill is 3*112+74+28 = 438 wide and is shifted
            // left by 37.
            pill.rectTransform.sizeDelta = new Vector2(chips.Count * ChipWidth + reserve + 28f, 96f);
            pill.rectTransform.anchoredPosition = new Vector2(-reserve * 0.5f, 0f);
            // Same example: the label sits at -112-56-37+2 = -203, just left of the first chip.
            label.rectTransform.anchoredPosition = new Vector2(start - 56f - reserve * 0.5f + 2f, -6f);

            // A leader counts only when exactly one chip holds the highest count above zero. Wins
            // of 3, 3 and 1 give two contenders and no crown, and all zeros give none.
            int top = 0, contenders = 0, leader = -1;
            foreach (Chip c in chips)
            {
                int w = Match.Wins(c.Id);
                if (w > top) { top = w; contenders = 1; leader = c.Id; }
                else if (w == top && w > 0) contenders++;
            }
            float now = Time.unscaledTime;

            for (int i = 0; i < chips.Count; i++)
            {
                Chip c = chips[i];
                int w = Match.Wins(c.Id);
                c.Rt.anchoredPosition = new Vector2(start + i * ChipWidth, 0f);

                if (w != c.Shown)
                {
                    // The number pops only on an increase after the first display, never on the
                    // initial write or on a decrease.
                    if (c.Shown >= 0 && w > c.Shown) c.PopAt = now;
                    c.Shown = w;
                    c.Number.text = w.ToString();
                }

                Controller owner = null;
                if (Teams.Play)
                {
                    owner = Teams.Lead(SFQoL.TeamPalette.TeamOf(c.Id));
                }
                else foreach (Controller p in players)
                        if (p != null && p.playerID == c.Id) owner = p;
                if (owner != c.Owner) c.Owner = owner;

                Color col = owner != null ? SFQoL.Ui.PlayerColor(owner) : SFQoL.Ui.SlotColor(c.Id);
                // Null unless the paint plugin supplied a material for this player.
                Material patterned = owner != null ? PatternedText(owner, c.Number.fontSharedMaterial) : null;
                // The number goes transparent once its patterned copy takes over, otherwise the
                // default pattern draws straight over the top of it.
                c.Number.color = patterned != null ? new Color(col.r, col.g, col.b, 0f) : col;
                ShowPattern(c, patterned);
                c.Fill.color = col;

                // Age runs from 0 to 1 over 0.45 s. The scale peaks near 1.225 at age 0.5 and
                // returns to 1, and the initial `PopAt` of -10 keeps new chips at 1.
                float age = Mathf.Clamp01((now - c.PopAt) / 0.45f);
                float grow = 1f + Mathf.Sin(age * Mathf.PI) * 0.45f * (1f - age);
                c.Number.rectTransform.localScale = new Vector3(grow, grow, 1f);

                bool bars = target > 0;
                c.Track.enabled = bars;
                c.Fill.enabled = bars;
                if (bars)
                {
                    // Exponential easing toward wins/target that does not depend on frame rate.
                    // Counts past the target clamp to a full bar.
                    c.FillNow = Mathf.Lerp(c.FillNow, Mathf.Clamp01(w / (float)target),
                        1f - Mathf.Exp(-Time.unscaledDeltaTime * 8f));
                    // The fill width is the track width times the eased fraction, so 2 of 5 wins
                    // settles at 56*0.4 = 22.4 px.
                    c.Fill.rectTransform.sizeDelta = new Vector2(c.Track.rectTransform.sizeDelta.x * c.FillNow, c.Track.rectTransform.sizeDelta.y);
                }
            }

            bool crowned = contenders == 1 && crownSprite != null;
            crown.enabled = crowned;
            if (crowned)
            {
                // `leader` is always the key of a chip from this frame, so `FindChip` cannot
                // return null here. The crown eases to 30 px above that chip.
                Vector2 at = FindChip(leader).Rt.anchoredPosition + new Vector2(0f, 30f);
                crown.rectTransform.anchoredPosition = Vector2.Lerp(crown.rectTransform.anchoredPosition, at,
                    1f - Mathf.Exp(-Time.unscaledDeltaTime * 12f));
                crown.color = crownColour;
            }
        }
        #endregion

        #region Paint
        /// <summary>
        /// Returns null when the paint plugin is absent, when its API type or public static method
        /// is missing, or when the plugin itself returns null.
        /// </summary>
        private static Material PatternedText(Controller player, Material font)
        {
            if (!paintLooked)
            {
                paintLooked = true;
                BepInEx.PluginInfo info;
                if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("stickfight.paintcan", out info)
                    && info.Instance != null)
                {
                    Type api = info.Instance.GetType().Assembly.GetType("PaintCan.PaintCanApi");
                    MethodInfo m = api != null ? api.GetMethod("PatternedText",
                        BindingFlags.Public | BindingFlags.Static) : null;
                    if (m != null)
                        paintText = (Func<Controller, Material, Material>)Delegate.CreateDelegate(
                            typeof(Func<Controller, Material, Material>), m);
                }
            }
            return paintText != null ? paintText(player, font) : null;
        }

        /// <summary>
        /// Draws the player's pattern over the chip number by overlaying an identical copy that
        /// uses their paint's material.
        /// </summary>
        private static void ShowPattern(Chip c, Material pattern)
        {
            if (pattern == null)
            {
                if (c.Pattern != null && c.Pattern.enabled) c.Pattern.enabled = false;
                return;
            }
            if (c.Pattern == null)
            {
                // The overlay is created once per chip as a child of the number, so it inherits
                // the number's position and pop scale.
                c.Pattern = SFQoL.Ui.Text(c.Number.rectTransform, "Pattern", c.Number.text, c.Number.fontSize,
                    Color.white, TextAlignmentOptions.Center);
                RectTransform rt = c.Pattern.rectTransform;
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                // Zero offsets with full anchors make the overlay fill exactly the number's rect.
                rt.offsetMin = rt.offsetMax = Vector2.zero;
                rt.localScale = Vector3.one;
            }
            c.Pattern.enabled = true;
            // Only assigned when it differs, to avoid re-setting the shared material every frame.
            if (c.Pattern.fontSharedMaterial != pattern) c.Pattern.fontSharedMaterial = pattern;
            c.Pattern.color = Color.white;
            // Kept in step with the number, whose text changes only when the wins change.
            if (c.Pattern.text != c.Number.text) c.Pattern.text = c.Number.text;
        }

        /// <summary>
        /// Insertion sort by ascending key. Keys 2 and 0 end up ordered as 0, 2, which sets their
        /// left-to-right order.
        /// </summary>
        private void SortChips()
        {
            for (int i = 1; i < chips.Count; i++)
            {
                Chip c = chips[i];
                int j = i - 1;
                while (j >= 0 && chips[j].Id > c.Id) { chips[j + 1] = chips[j]; j--; }
                chips[j + 1] = c;
            }
        }

        private sealed class Chip
        {
            public int Id;
            public RectTransform Rt;
            public TextMeshProUGUI Number;
            public TextMeshProUGUI Pattern;     // the paint overlay, created when needed
            public Image Track, Fill;
            public float FillNow;
            public Controller Owner;            // whose paint the number is currently showing
            /// <summary>
            /// Starts at -1 so the first `Layout` writes the text and does not pop.
            /// </summary>
            public int Shown = -1;
            public float PopAt = -10f;
        }

        private Chip MakeChip(int id)
        {
            Chip c = new Chip { Id = id };

            // The object name is the key plus one.
            c.Rt = SFQoL.Ui.Rect(root, "P" + (id + 1));
            c.Rt.sizeDelta = new Vector2(ChipWidth, 90f);
            c.Number = SFQoL.Ui.Text(c.Rt, "Number", "0", 50f, SFQoL.Ui.SlotColor(id), TextAlignmentOptions.Center);
            c.Number.rectTransform.sizeDelta = new Vector2(ChipWidth, 56f);
            c.Number.rectTransform.anchoredPosition = new Vector2(0f, -6f);
            c.Track = SFQoL.Ui.Box(c.Rt, "Track", new Color(1f, 1f, 1f, 0.18f), new Vector2(0f, -36f), new Vector2(56f, 5f));
            c.Fill = SFQoL.Ui.Box(c.Track.rectTransform, "Fill", Color.white, Vector2.zero, new Vector2(0f, 5f));
            // Left-middle anchor and pivot make the fill grow rightward from the track's left edge
            // as `Layout` widens it.
            c.Fill.rectTransform.anchorMax = c.Fill.rectTransform.anchorMin = new Vector2(0f, 0.5f);
            c.Fill.rectTransform.pivot = new Vector2(0f, 0.5f);
            c.Fill.rectTransform.anchoredPosition = Vector2.zero;
            return c;
        }

        private void Build()
        {
            canvas = SFQoL.Ui.MakeCanvas("MatchTargetBar", 3);

            root = SFQoL.Ui.Rect(canvas.transform, "Bar");
            // Anchored to the top centre of the screen, 60 px down.
            root.anchorMin = root.anchorMax = new Vector2(0.5f, 1f);
            root.anchoredPosition = new Vector2(0f, -60f);
            root.sizeDelta = new Vector2(10, 10);
            group = root.gameObject.AddComponent<CanvasGroup>();
            // Starts transparent so the first tick fades it in. `blocksRaycasts` is off so the bar
            // never takes clicks.
            group.alpha = 0f;
            group.blocksRaycasts = false;

            // An invisible area that `Layout` resizes around the chips and label; `PlayerBehind`
            // measures its screen rect.
            pill = SFQoL.Ui.Box(root, "Area", Color.clear, Vector2.zero, new Vector2(300f, 96f));
            label = SFQoL.Ui.Text(root, "Label", "", 22f, new Color(1f, 1f, 1f, 0.6f), TextAlignmentOptions.Center);
            label.rectTransform.sizeDelta = new Vector2(80f, 60f);
            // Negative spacing pulls the two lines of the label close together.
            label.lineSpacing = -31f;

            // Disabled until a crown sprite is found and a sole leader exists.
            crown = SFQoL.Ui.Box(root, "Crown", Color.white, new Vector2(0f, 30f), new Vector2(30f, 22f));
            crown.enabled = false;
        }
        #endregion
    }
}
