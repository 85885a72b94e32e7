/*
 * Holds helpers shared by the plugins. Compat reads state from the stickfight.stickrounds plugin
 * through reflection, caching the members it finds and turning any failure into false. QolConfig
 * reads, writes and purges BepInEx's store of orphaned settings, so old values can be migrated and
 * then dropped from the file. Ui supplies the game's font and box sprite, fixed panel colours and
 * player colours, and builds canvases, boxes and text. Canvases from MakeCanvas start as overlays,
 * and Attach moves them onto the pause camera whenever that camera is active.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using InControl;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SFQoL
{
    // Optional integration with other plugins - read them, never require them.
    internal static class Compat
    {
        /// <summary>
        /// Set once the rounds type is found or from frame 2 on; until then every read searches
        /// again.
        /// </summary>
        private static bool searched;
        private static FieldInfo roundsActive;
        private static PropertyInfo roundsArmed;

        /// <summary>
        /// Resolves a type from the stickrounds plugin's assembly. It gives null when that plugin
        /// isn't registered, has no instance yet, or lacks the type; GetType with false doesn't
        /// throw.
        /// </summary>
        private static Type RoundsType(string name)
        {
            PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue("stickfight.stickrounds", out info) || info.Instance == null) return null;
            return info.Instance.GetType().Assembly.GetType(name, false);
        }

        private static void Find()
        {
            if (searched) return;
            var t = RoundsType("StickRounds.RoundsMode");
            // retry for a few frames - config properties read on the main menu race plugin loading
            searched = t != null || Time.frameCount > 1;
            if (t == null) return;
            // Static members are looked up whether public or not; a missing one stays null and
            // reads as false.
            roundsActive = t.GetField("Active", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            roundsArmed = t.GetProperty("Armed", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        }

        // armed on the lobby counts too
        public static bool Rounds
        {
            get
            {
                Find();
                // Armed is checked before Active; a getter that throws or a value that isn't a
                // bool lands in the empty catch and gives false.
                try
                {
                    if (roundsArmed != null && (bool)roundsArmed.GetValue(null, null)) return true;
                    if (roundsActive != null && (bool)roundsActive.GetValue(null)) return true;
                }
                catch { }
                return false;
            }
        }

        private static FieldInfo cardPicking;
        private static bool cardSearched;
        // true while the rounds plugin's card pick is open
        public static bool CardScreen
        {
            get
            {
                // Same retry rule as Find, tracked by its own flag.
                if (!cardSearched)
                {
                    var t = RoundsType("StickRounds.CardPick");
                    cardSearched = t != null || Time.frameCount > 1;
                    if (t != null) cardPicking = t.GetField("Picking", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                }
                try { return cardPicking != null && (bool)cardPicking.GetValue(null); } catch { return false; }
            }
        }

        // rounds armed AND the game started - not the menu the lobby sits in
        public static bool RoundsMatch
        {
            get
            {
                Find();
                // Unlike Rounds, this ignores Armed and also needs GameManager.stillInMenu to be
                // false.
                try { return roundsActive != null && (bool)roundsActive.GetValue(null) && !GameManager.stillInMenu; } catch { return false; }
            }
        }

        // bots are told apart by their device's class name
        public static bool IsBotDevice(InputDevice d)
        {
            // Only the short type name is compared, so any class named BotDevice in any namespace
            // matches; null gives false.
            return d != null && d.GetType().Name == "BotDevice";
        }
    }

    internal static class QolConfig
    {
        public static ConfigEntry<bool> Enabled(ConfigFile config, string section, string description)
        {
            // The usual on/off switch, on by default, under the caller's section.
            return config.Bind(section, "Enabled", true, description);
        }

        // Settings no longer bound - BepInEx keeps their values in OrphanedEntries.
        private static Traverse Orphans(ConfigFile config)
        {
            // Reached through Harmony's Traverse, which reads members by reflection whatever their
            // access.
            return Traverse.Create(config).Property("OrphanedEntries");
        }

        public static string Old(ConfigFile config, string section, string key)
        {
            // The as-cast yields null if the store can't be read, and the method then returns null
            // just as for a missing key.
            var d = Orphans(config).GetValue() as System.Collections.Generic.Dictionary<ConfigDefinition, string>;
            string v;
            // Values are the raw strings from the file, untyped, so callers parse them themselves.
            return d != null && d.TryGetValue(new ConfigDefinition(section, key), out v) ? v : null;
        }

        // Write a value into the orphan store.
        public static void SetOld(ConfigFile config, string section, string key, string value)
        {
            var d = Orphans(config).GetValue() as System.Collections.Generic.Dictionary<ConfigDefinition, string>;
            // Only edits the in-memory store; nothing is saved here.
            if (d != null) d[new ConfigDefinition(section, key)] = value;
        }

        // Empty the orphan store and save, so removed settings leave the file.
        public static void DropOld(ConfigFile config)
        {
            var d = Orphans(config).GetValue() as System.Collections.Generic.Dictionary<ConfigDefinition, string>;
            // Returns without saving when the store is empty, so an unchanged file isn't
            // rewritten.
            if (d == null || d.Count == 0) return;
            d.Clear();
            config.Save();
        }

        // Everything not listed is an abandoned section - for plugins that can't just name them.
        public static void DropOld(ConfigFile config, params string[] keep)
        {
            var d = Orphans(config).GetValue() as System.Collections.Generic.Dictionary<ConfigDefinition, string>;
            if (d == null || d.Count == 0) return;
            var dead = new System.Collections.Generic.List<ConfigDefinition>();
            // Keys are collected first because removing from a Dictionary while enumerating it
            // throws. For example, keep {"Match"} drops orphans under "Old" but leaves those under
            // "Match".
            foreach (var k in d.Keys) if (Array.IndexOf(keep, k.Section) < 0) dead.Add(k);
            if (dead.Count == 0) return;
            foreach (var k in dead) d.Remove(k);
            config.Save();
        }
    }

    // Game's own skin - same font the winner banner uses - and the app's own panel.
    internal static class Ui
    {
        private static TMP_FontAsset font;
        public static TMP_FontAsset Font
        {
            get
            {
                // Retried on every read until found: first the winner banner's font, then the
                // first loaded font asset whose name starts with Anton. It stays null if neither
                // exists.
                if (font == null)
                {
                    var gm = GameManager.Instance;
                    if (gm != null && gm.winText != null) font = gm.winText.font;
                    if (font == null)
                        foreach (var f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                            if (f.name.StartsWith("Anton")) { font = f; break; }
                }
                return font;
            }
        }

        public static readonly Color Panel = new Color(0.176f, 0.176f, 0.176f);  // #2D2D2D
        public static readonly Color Strip = new Color(0.147f, 0.147f, 0.147f);  // #262626
        public static readonly Color Item = new Color(0.265f, 0.265f, 0.265f);   // #444444
        public static readonly Color Grey = new Color(0.6f, 0.6f, 0.6f);         // #999999

        // the game's "box" sprite, searched for once
        private static Sprite box;
        private static bool boxSearched;
        public static Sprite BoxSprite
        {
            get
            {
                // boxSearched makes a miss final, so the scan of all loaded sprites runs at most
                // once.
                if (box == null && !boxSearched)
                {
                    boxSearched = true;
                    foreach (var s in Resources.FindObjectsOfTypeAll<Sprite>())
                        if (s.name == "box") { box = s; break; }
                }
                return box;
            }
        }

        /// <summary>
        /// Index of the MENU layer, or 31 when no layer has that name.
        /// </summary>
        public static int MenuLayer { get { int l = LayerMask.NameToLayer("MENU"); return l < 0 ? 31 : l; } }

        private static Camera menuCam;
        private static float menuCamSearchAt;
        // Render through the "Camera_Pause" camera that draws the MENU layer; without it the
        // canvas falls back to overlay. The search repeats at most once a second.
        public static void Attach(Canvas c)
        {
            if (c == null) return;
            // A cached camera that has been disabled counts as missing and triggers a new search.
            if (menuCam == null || !menuCam.isActiveAndEnabled)
            {
                if (Time.unscaledTime >= menuCamSearchAt)
                {
                    menuCamSearchAt = Time.unscaledTime + 1f;
                    menuCam = null;
                    foreach (var cam in Camera.allCameras)
                        if (cam.name == "Camera_Pause" && (cam.cullingMask & (1 << MenuLayer)) != 0) { menuCam = cam; break; }
                }
            }
            if (menuCam != null && menuCam.isActiveAndEnabled)
            {
                // Reassigned only when something differs, so calling Attach every frame leaves a
                // matching canvas untouched.
                if (c.renderMode != RenderMode.ScreenSpaceCamera || c.worldCamera != menuCam)
                {
                    c.renderMode = RenderMode.ScreenSpaceCamera;
                    c.worldCamera = menuCam;
                    c.planeDistance = 1f;
                }
            }
            else if (c.renderMode != RenderMode.ScreenSpaceOverlay)
                // set only on change
                c.renderMode = RenderMode.ScreenSpaceOverlay;
        }

        public static Canvas MakeCanvas(string name, int order)
        {
            // Put on the MENU layer so the pause camera's culling mask includes it; children made
            // by Rect inherit the layer.
            var go = new GameObject(name) { layer = MenuLayer };
            UnityEngine.Object.DontDestroyOnLoad(go);
            var canvas = go.AddComponent<Canvas>();
            // Starts as an overlay; Attach then switches it to the pause camera if one is active.
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = order;
            Attach(canvas);
            var scaler = go.AddComponent<UnityEngine.UI.CanvasScaler>();
            scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // Blends width and height logarithmically. At 2560x1440 both ratios are 1.333, so the
            // scale is 1.333; at 2560x1080 the ratios 1.333 and 1 blend to about 1.155.
            scaler.matchWidthOrHeight = 0.5f;
            return canvas;
        }

        public static RectTransform Rect(Transform parent, string name)
        {
            // The child takes the parent's layer so it renders through the same camera.
            var go = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            // Centre anchors and pivot make anchoredPosition an offset from the parent's centre.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            return rt;
        }

        public static UnityEngine.UI.Image Box(Transform parent, string name, Color color, Vector2 pos, Vector2 size, bool rounded = false)
        {
            var rt = Rect(parent, name);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            var img = rt.gameObject.AddComponent<UnityEngine.UI.Image>();
            img.color = color;
            // Raycasts are off so decorative boxes don't catch pointer events meant for what lies
            // behind them.
            img.raycastTarget = false;
            // Without the game's sprite, a rounded box stays a plain rectangle.
            if (rounded && BoxSprite != null)
            {
                img.sprite = BoxSprite;
                // 9-sliced only when the sprite carries slice borders
                if (BoxSprite.border.sqrMagnitude > 0f) img.type = UnityEngine.UI.Image.Type.Sliced;
            }
            return img;
        }

        // stretch-fill a box rect with an inset
        public static void Fill(RectTransform rt, float inset)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            // With an inset of 4, each edge sits 4 units inside the parent.
            rt.offsetMin = new Vector2(inset, inset);
            rt.offsetMax = new Vector2(-inset, -inset);
        }

        public static TextMeshProUGUI Text(Transform parent, string name, string text, float size, Color color, TextAlignmentOptions align)
        {
            var t = Rect(parent, name).gameObject.AddComponent<TextMeshProUGUI>();
            // The font is left unset when neither source has turned up yet.
            if (Font != null) t.font = Font;
            t.fontSize = size;
            t.color = color;
            t.alignment = align;
            t.enableWordWrapping = false;
            // Rich text is on so strings built with Colored show their colour tags.
            t.richText = true;
            t.raycastTarget = false;
            t.text = text;
            return t;
        }

        // the stick's own body colour - SetColorWhenDamaged holds it even mid-round, when the
        // damage tint has already taken over spriteRenderer.color
        public static Color PlayerColor(Controller c)
        {
            if (c != null)
            {
                // Looks first on the object of the first SpriteRenderer, then anywhere below,
                // inactive children included.
                var sr = c.GetComponentInChildren<SpriteRenderer>();
                var scd = sr != null ? sr.GetComponent<SetColorWhenDamaged>() : null;
                if (scd == null) scd = c.GetComponentInChildren<SetColorWhenDamaged>(true);
                // An alpha of zero counts as unset and falls through to the slot swatch; a used
                // startColor is made opaque.
                if (scd != null && scd.startColor.a > 0f)
                {
                    var sc = scd.startColor;
                    sc.a = 1f;
                    return sc;
                }
                var h = ControllerHandler.Instance;
                // Fallback is the handler's swatch indexed by playerID, with bounds and nulls
                // checked; white comes back when neither source is available.
                if (h != null && h.colors != null && c.playerID >= 0 && c.playerID < h.colors.Length && h.colors[c.playerID] != null)
                    return h.colors[c.playerID].color;
            }
            return Color.white;
        }

        // ControllerHandler's swatch for a bare slot number.
        public static Color SlotColor(int id)
        {
            var h = ControllerHandler.Instance;
            if (h != null && h.colors != null && id >= 0 && id < h.colors.Length && h.colors[id] != null)
            { var c = h.colors[id].color; c.a = 1f; return c; }
            return Color.white;
        }

        public static string Hex(Color c)
        {
            // Each channel is clamped, then truncated rather than rounded: 0.5 becomes 127, "7F",
            // so half grey is #7F7F7F. Alpha is dropped.
            return "#" + ((int)(Mathf.Clamp01(c.r) * 255f)).ToString("X2")
                 + ((int)(Mathf.Clamp01(c.g) * 255f)).ToString("X2")
                 + ((int)(Mathf.Clamp01(c.b) * 255f)).ToString("X2");
        }

        public static string Colored(string text, Color c)
        {
            // For example, Colored("P1", Color.red) gives "<color=#FF0000>P1</color>" for
            // TextMeshPro rich text.
            return "<color=" + Hex(c) + ">" + text + "</color>";
        }

        public static Color WithAlpha(Color c, float a)
        {
            // Color is a struct, so the caller's copy keeps its alpha.
            c.a = a;
            return c;
        }
    }
}
