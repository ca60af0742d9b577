/*
 * Folds each player's card bar into a single chip, reopens it while the cursor is over the chip or
 * its cards, and draws a clickable sidebar beside the rows that toggles the folded setting. Each
 * frame, Update picks up the current CardBarHandler and rebuilds one Row per bar whenever the
 * handler or its bar array changes. For every row it refreshes the card list, runs a hover grace
 * timer, and eases the open and chip values, which ApplyRow turns into per-card and chip scales.
 * UpdateSidebar then sizes and places the overlay sidebar from the rows' on-screen column, bending
 * an arm out for each row that is open on hover. Hover state set from outside through SetHovered
 * and ClearHovered is shared with ApplyRow, and newly seen card icons are refitted once, a few
 * frames after the card list changes.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnboundLib.Extensions;
using UnboundLib.Utils;
using UnityEngine;
using UnityEngine.UI;
namespace CardBarCollapse
{
    /// <summary>
    /// A single component whose Awake publishes it through Instance, whose Start builds the overlay
    /// canvas, and whose Update drives every animation; all other members are helpers reached from
    /// these.
    /// </summary>
    internal class CollapseController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so the most recently awakened controller is the one other code reaches.
        /// </summary>
        internal static CollapseController Instance;
        /// <summary>
        /// Speed is AnimSpeed / 0.45, so at AnimSpeed 1 a row's open value goes from 0 to 1 in 0.45
        /// s; the chip and the sidebar move 1.6 times faster, in about 0.28 s.
        /// </summary>
        private const float OpenDuration = 0.45f;
        /// <summary>
        /// Seconds a folded row stays open after the cursor leaves it: hoverTimer is reset to this
        /// on every hovered frame and counts down otherwise.
        /// </summary>
        private const float HoverGrace = 0.25f;
        /// <summary>
        /// Used by ApplyRow only for the hovered card, and only once that card has fully popped in.
        /// </summary>
        private const float HoverScale = 1.1f;
        private CardBarHandler handler;
        /// <summary>
        /// Reference to the bar array seen at the last rebuild; BarsChanged compares identity
        /// first.
        /// </summary>
        private CardBar[] lastBars;
        private readonly List<Row> rows = new List<Row>();

        /// <summary>
        /// Set by SetHovered; Update drops both fields and calls StopHover when this square stops
        /// being active in the hierarchy.
        /// </summary>
        private Transform hoveredSquare;
        private CardBar hoveredBar;

        private GameObject uiRoot;
        private Canvas uiCanvas;
        private RectTransform sidebar;
        private BarShape shape;
        /// <summary>
        /// Element-by-element copy of the bar array, so swapped entries are noticed even if the
        /// same array object is reused.
        /// </summary>
        private CardBar[] lastBarItems = new CardBar[0];
        /// <summary>
        /// -1 never matches a real length, so the first BarsChanged after a reset reports a change.
        /// </summary>
        private int lastBarCount = -1;
        private float templateSize;
        /// <summary>
        /// -1 means no card square has been measured yet; CornerRadius then returns -1 and the
        /// caller uses a rod-shaped radius.
        /// </summary>
        private float templateRadius = -1f;
        /// <summary>
        /// Sidebar appearance from 0 (hidden, inactive) to 1; it is fed through EaseOutBack for the
        /// pop-in scale.
        /// </summary>
        private float barShown;
        /// <summary>
        /// Smoothed 0..1 sidebar hover value; hoverVel is its SmoothDamp velocity.
        /// </summary>
        private float hoverV;
        private float hoverVel;
        /// <summary>
        /// Press animation phase: 1 means idle, a click sets 0, and it returns to 1 over 0.22 s;
        /// sin(pressT·π) gives a squeeze that peaks halfway.
        /// </summary>
        private float pressT = 1f;
        /// <summary>
        /// Glow set to 1 on click and fading to 0 over 0.3 s.
        /// </summary>
        private float flash;
        private float alphaNow = 1f;
        /// <summary>
        /// Screen height of one card square in pixels, 40 until TryGetRowsColumn measures real
        /// cards.
        /// </summary>
        private float squarePx = 40f;
        /// <summary>
        /// Sidebar box packed as (left edge px, middle y px, height px); fromBox and toBox are the
        /// ends of the current glide and curBox is the eased value in between.
        /// </summary>
        private Vector3 fromBox;
        private Vector3 toBox;
        private Vector3 curBox;
        /// <summary>
        /// Progress of the current glide from fromBox to toBox; 1 means it has arrived.
        /// </summary>
        private float moveP = 1f;
        private float barWidthPx;
        private bool haveBox;
        /// <summary>
        /// Rebuilt on every sidebar update from the rows whose arm is currently raised.
        /// </summary>
        private readonly List<BarShape.Bend> bends = new List<BarShape.Bend>();
        /// <summary>
        /// Instance IDs of cards whose icon was already handled, so FitIcons touches each card once
        /// even though it is called again after every card-list change.
        /// </summary>
        private readonly HashSet<int> fittedIcons = new HashSet<int>();
        /// <summary>
        /// Log counters that cap how many icon messages and square dumps are written.
        /// </summary>
        private int fitLogs;
        private int dumpLogs;
        /// <summary>
        /// Reads the handler's private cardBars array by field name through Harmony.
        /// </summary>
        private static readonly AccessTools.FieldRef<CardBarHandler, CardBar[]> BarsRef =
            AccessTools.FieldRefAccess<CardBarHandler, CardBar[]>("cardBars");
        /// <summary>
        /// Reads each bar's private source object, the template square that chips are cloned from
        /// and that RefreshCards leaves out of the card list.
        /// </summary>
        private static readonly AccessTools.FieldRef<CardBar, GameObject> SourceRef =
            AccessTools.FieldRefAccess<CardBar, GameObject>("source");
        private static readonly ManualLogSource Log =
            BepInEx.Logging.Logger.CreateLogSource("CardBarCollapse.State");

        /// <summary>
        /// Folded only while the Collapsed setting is on and no menu preview is running, so a
        /// preview always shows bars open.
        /// </summary>
        internal static bool Folded => CardBarCollapsePlugin.Collapsed.Value && !CardBarPatchMenu.Previewing;

        private void Awake()
        {
            Instance = this;
        }

        private void Start()
        {
            BuildSidebar();
        }

        /// <summary>
        /// Screen-space-overlay canvases, and cards with no canvas, take a null camera, which makes
        /// WorldToScreenPoint treat world positions as pixels.
        /// </summary>
        internal static float ScreenX(Transform square)
        {
            var c = square.GetComponentInParent<Canvas>();
            return RectTransformUtility.WorldToScreenPoint(c == null || c.renderMode == RenderMode.ScreenSpaceOverlay ? null : c.worldCamera, square.position).x;
        }

        // Card hover effects run in Update too, and our LateUpdate runs after them.
        private void LateUpdate()
        {
            CardPreview.Hold();
        }

        /// <summary>
        /// Screen rectangle around the shown cards. A collapsed row (folded and not the hovered
        /// bar) adds only its last card, where the chip sits. An open row adds only its first and
        /// last card: with 5 cards the loop visits i = 0, then steps by 4 to i = 4, then stops at
        /// 8. With one card the step is 1. Returns false and an empty Rect when no row adds
        /// anything.
        /// </summary>
        internal bool TryGetRowsBox(CardBar hovered, out Rect box)
        {
            float left = float.MaxValue, bottom = float.MaxValue, right = float.MinValue, top = float.MinValue;
            bool folded = Folded;
            foreach (var r in rows)
            {
                if (r.bar == null || r.cards.Count == 0 || !r.bar.gameObject.activeInHierarchy)
                {
                    continue;
                }

                float ppw = PixelsPerWorld(r.cam);
                var scale = r.bar.transform.lossyScale;
                var collapsed = folded && r.bar != hovered;
                for (int i = collapsed ? r.cards.Count - 1 : 0; i < r.cards.Count; i += !collapsed && r.cards.Count > 1 ? r.cards.Count - 1 : 1)
                {
                    var c = r.cards[i] as RectTransform;
                    if (c == null)
                    {
                        continue;
                    }

                    var p = RectTransformUtility.WorldToScreenPoint(r.cam, c.position);
                    // Half extents in pixels: the rect size in local units, times the bar's world
                    // scale, times pixels per world unit.
                    float hw = c.rect.width * 0.5f * Mathf.Abs(scale.x) * ppw;
                    float hh = c.rect.height * 0.5f * Mathf.Abs(scale.y) * ppw;
                    left = Mathf.Min(left, p.x - hw);
                    right = Mathf.Max(right, p.x + hw);
                    bottom = Mathf.Min(bottom, p.y - hh);
                    top = Mathf.Max(top, p.y + hh);
                }
            }

            box = left == float.MaxValue ? new Rect() : Rect.MinMaxRect(left, bottom, right, top);
            return left != float.MaxValue;
        }

        // Bottom of the shown cards on screen, for aligning the numbers with them.
        internal bool TryGetRowsBottom(out float bottomPx)
        {
            // MaxValue doubles as "nothing found" for the return value.
            bottomPx = float.MaxValue;
            foreach (var r in rows)
            {
                if (r.bar == null || r.cards.Count == 0 || !r.bar.gameObject.activeInHierarchy)
                {
                    continue;
                }

                // Only the first RectTransform card in each row is measured, then the loop breaks.
                foreach (var t in r.cards)
                {
                    var c = t as RectTransform;
                    if (c == null)
                    {
                        continue;
                    }

                    var sp = RectTransformUtility.WorldToScreenPoint(r.cam, c.position);
                    float hh = c.rect.height * 0.5f * Mathf.Abs(r.bar.transform.lossyScale.y) * PixelsPerWorld(r.cam);
                    bottomPx = Mathf.Min(bottomPx, sp.y - hh);
                    break;
                }
            }

            return bottomPx != float.MaxValue;
        }

        // Unity/UI pixels covering one world unit, wherever the card sits on screen.
        private static float PixelsPerWorld(Camera cam)
        {
            // Null means an overlay canvas, where one world unit already is one pixel.
            if (cam == null)
            {
                return 1f;
            }

            // Screen distance between the world origin and one unit up, so it only measures the
            // vertical scale at that spot.
            var a = RectTransformUtility.WorldToScreenPoint(cam, Vector3.zero);
            return Mathf.Abs(RectTransformUtility.WorldToScreenPoint(cam, Vector3.up).y - a.y);
        }

        /// <summary>
        /// Every row is marked dirty so that ApplyRow runs again and applies or removes HoverScale
        /// even on rows that are not animating.
        /// </summary>
        internal void SetHovered(Transform square, CardBar bar)
        {
            hoveredSquare = square;
            hoveredBar = bar;
            foreach (var r in rows)
            {
                r.dirty = true;
            }
        }

        /// <summary>
        /// Clears only if the given square is the one stored, so a late exit from one square does
        /// not wipe a newer hover; rows are marked dirty in both cases.
        /// </summary>
        internal void ClearHovered(Transform square)
        {
            if (hoveredSquare == square)
            {
                hoveredSquare = null;
                hoveredBar = null;
            }

            foreach (var r in rows)
            {
                r.dirty = true;
            }
        }

        /// <summary>
        /// Builds a screen-space overlay canvas at sorting order 32000, scaled against a 1080-pixel
        /// height (match 1 means height only). The sidebar is anchored to the bottom-left corner
        /// with its pivot at its right-middle point, so an anchoredPosition of pixels / scaleFactor
        /// puts its right edge at a screen x. Its clear Image gives the Button a raycast target. It
        /// starts at zero scale and inactive until UpdateSidebar shows it.
        /// </summary>
        private void BuildSidebar()
        {
            uiRoot = new GameObject("CardBarCollapseCanvas",
                typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            uiRoot.transform.SetParent(transform, false);
            uiCanvas = uiRoot.GetComponent<Canvas>();
            uiCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            uiCanvas.sortingOrder = 32000;

            var scaler = uiRoot.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 1f;

            var go = new GameObject("Sidebar",
                typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(uiRoot.transform, false);
            sidebar = (RectTransform)go.transform;
            sidebar.anchorMin = sidebar.anchorMax = Vector2.zero;
            sidebar.pivot = new Vector2(1f, 0.5f);
            go.GetComponent<Image>().color = Color.clear;

            var button = go.GetComponent<Button>();
            button.transition = Selectable.Transition.None; // no flat color swap on click
            // A click flips the saved Collapsed setting and starts both the press squeeze and the
            // flash.
            button.onClick.AddListener(() =>
            {
                CardBarCollapsePlugin.Collapsed.Value = !CardBarCollapsePlugin.Collapsed.Value;
                pressT = 0f;
                flash = 1f;
            });

            sidebar.localScale = Vector3.zero;
            uiRoot.SetActive(false);
        }

        /// <summary>
        /// Runs until it succeeds once: it needs a row whose bar already has a source square, then
        /// copies that square's height, largest corner radius and drawn colors into a BarShape
        /// child.
        /// </summary>
        private void EnsureSidebarLook()
        {
            if (shape != null || sidebar == null)
            {
                return;
            }

            GameObject box = null;
            foreach (var r in rows)
            {
                if (r.bar != null && (box = SourceRef(r.bar)) != null)
                {
                    break;
                }
            }

            if (box == null)
            {
                return;
            }

            // Stays 0 if the square has no RectTransform; CornerRadius then scales the radius by
            // the canvas factor instead.
            templateSize = box.transform is RectTransform t ? t.rect.height : 0f;
            foreach (var m in box.GetComponentsInChildren<UniformModifier>(true))
            {
                templateRadius = Mathf.Max(templateRadius, m.Radius);
            }

            // The square's own drawn layers in draw order, so the sidebar uses
            // the square's exact colors and design.
            var layers = new List<Color>();
            // Text is skipped, as are disabled, nearly transparent and hidden graphics, so only
            // the square's visible fills become layers, in child order.
            foreach (var g in box.GetComponentsInChildren<Graphic>(true))
            {
                if (g is TMP_Text || !g.enabled || g.color.a < 0.01f || !Shown(g.transform, box.transform))
                {
                    continue;
                }

                layers.Add(g.color);
            }

            // Fallback when nothing visible was found: the skin color that PlayerColor gives for
            // id 0.
            if (layers.Count == 0)
            {
                layers.Add(PlayerColor(0));
            }

            // Pivot and anchors at the right middle, so the shape grows leftward from the
            // sidebar's right edge and raised arms stick out to the left.
            var look = new GameObject("Look", typeof(RectTransform));
            look.layer = sidebar.gameObject.layer;
            var lookRt = (RectTransform)look.transform;
            lookRt.SetParent(sidebar, false);
            lookRt.pivot = new Vector2(1f, 0.5f);
            lookRt.anchorMin = lookRt.anchorMax = new Vector2(1f, 0.5f);
            lookRt.anchoredPosition = Vector2.zero;
            shape = look.AddComponent<BarShape>();
            // Clicks then land on the sidebar's own Image and reach the Button.
            shape.raycastTarget = false;
            shape.SetLayers(layers);
            Log.LogInfo($"sidebar look: {layers.Count} layer(s) from the card square, corner radius {templateRadius:F1} of {templateSize:F0}");
        }

        // Whether a card square would actually draw this element: the square and
        // every element up to it must be active, and nothing may mask it away.
        private static bool Shown(Transform t, Transform root)
        {
            // The walk stops before root, so root itself is only checked for a Mask, not for being
            // active.
            for (; t != null && t != root; t = t.parent)
            {
                if (!t.gameObject.activeSelf || t.GetComponent<Mask>() != null)
                {
                    return false;
                }
            }

            return root != null && root.GetComponent<Mask>() == null;
        }

        // The UniformModifier radius is in the square's pixels.
        private float CornerRadius(float sf)
        {
            if (templateRadius < 0f)
            {
                return -1f; // no square found yet: let the shape take the bar's own
            }

            // Converts the template's pixel radius to the current square size: a radius of 10 on a
            // 100-high template with a 60-pixel square gives 6 px. That is capped at half the bar
            // width and divided by sf into canvas units.
            float r = templateSize > 1f ? templateRadius * squarePx / templateSize : templateRadius * sf;
            return Mathf.Min(r, barWidthPx * 0.5f) / sf;
        }

        // On-screen top and bottom of a row's cards, to know where it sits.
        private static bool RowSpan(Row r, out float top, out float bottom)
        {
            // Uses the first RectTransform card only; returns false with both edges 0 when the row
            // has none.
            top = bottom = 0f;
            RectTransform any = null;
            foreach (var t in r.cards)
            {
                if (t is RectTransform rt)
                {
                    any = rt;
                    break;
                }
            }

            if (any == null)
            {
                return false;
            }

            float hh = any.rect.height * 0.5f * Mathf.Abs(r.bar.transform.lossyScale.y) * PixelsPerWorld(r.cam);
            float c = RectTransformUtility.WorldToScreenPoint(r.cam, any.position).y;
            top = c + hh;
            bottom = c - hh;
            return true;
        }

        // Left / top / bottom edge and a card's own height of the squares on screen.
        private bool TryGetRowsColumn(out float left, out float top, out float bottom, out float square)
        {
            left = float.MaxValue;
            top = float.MinValue;
            bottom = float.MaxValue;
            square = 0f;
            foreach (var r in rows)
            {
                if (r.bar == null || r.cards.Count == 0 || !r.bar.gameObject.activeInHierarchy)
                {
                    continue;
                }

                RectTransform any = null;
                foreach (var t in r.cards)
                {
                    if (t is RectTransform rt)
                    {
                        any = rt;
                        break;
                    }
                }

                if (any == null)
                {
                    continue;
                }

                float ppw = PixelsPerWorld(r.cam);
                var scale = r.bar.transform.lossyScale;
                var sp = RectTransformUtility.WorldToScreenPoint(r.cam, any.position);
                float hw = any.rect.width * 0.5f * Mathf.Abs(scale.x) * ppw;
                float hh = any.rect.height * 0.5f * Mathf.Abs(scale.y) * ppw;
                left = Mathf.Min(left, sp.x - hw);
                top = Mathf.Max(top, sp.y + hh);
                bottom = Mathf.Min(bottom, sp.y - hh);
                square = Mathf.Max(square, hh * 2f);
            }

            return left != float.MaxValue && square > 0f;
        }

        private void UpdateSidebar(float dt, float speed, bool inGame)
        {
            if (uiRoot == null)
            {
                return;
            }

            // col is the rows' left edge, where the sidebar's right edge is placed.
            bool has = TryGetRowsColumn(out float col, out float rowsTop, out float rowsBottom, out float pxSquare);
            if (inGame && has)
            {
                EnsureSidebarLook();
                squarePx = pxSquare;
                // 28% of a square, clamped to 5..18 px, times the width setting: a 50 px square
                // gives 14 px, and a 100 px square gives 28, clamped to 18.
                barWidthPx = Mathf.Clamp(pxSquare * 0.28f, 5f, 18f) * CardBarCollapsePlugin.SidebarWidth.Value;
                float pad = pxSquare * 0.15f;
                float mid = (rowsTop + rowsBottom) * 0.5f;
                // Packs the bar's box into one vector: x is the rows' left edge, where the bar's
                // right edge meets them, y is the rows' middle and z is the height with padding
                // above and below.
                var target = new Vector3(col,
                    mid,
                    rowsTop - rowsBottom + pad * 2f);
                // The first time, or while the sidebar is hidden, the box jumps straight to the
                // target, so it never glides in from a stale spot.
                if (!haveBox || barShown <= 0f)
                {
                    curBox = fromBox = toBox = target;
                    haveBox = true;
                    moveP = 1f;
                }
                else if ((target - toBox).sqrMagnitude > 0.25f)
                {
                    // Ease again for the new spot instead of snapping there.
                    fromBox = curBox;
                    toBox = target;
                    moveP = 0f;
                }
            }

            // Grows toward 1 while in game with measurable rows and shrinks to 0 otherwise;
            // reaching 0 hides the canvas below.
            barShown = Mathf.MoveTowards(barShown, inGame && has ? 1f : 0f, dt * speed * 1.6f);
            if (moveP < 1f)
            {
                moveP = Mathf.MoveTowards(moveP, 1f, dt * speed * 1.6f);
                // LerpUnclamped keeps EaseOutBack's slight overshoot, so the box passes its target
                // a little before settling.
                curBox = Vector3.LerpUnclamped(fromBox, toBox, EaseOutBack(moveP));
            }

            bool show = barShown > 0f;
            if (uiRoot.activeSelf != show)
            {
                uiRoot.SetActive(show);
            }

            // While hidden, all hover, press and arm state is reset, so the sidebar reappears
            // straight and at rest.
            if (!show)
            {
                hoverV = hoverVel = 0f;
                pressT = 1f;
                flash = 0f;
                foreach (var r in rows)
                {
                    r.raise = 0f;
                    r.raiseVel = 0f;
                }

                return;
            }

            // Pixel sizes are divided by the canvas scale factor to become canvas units; 1 guards
            // against a zero factor.
            float sf = uiCanvas.scaleFactor > 0f ? uiCanvas.scaleFactor : 1f;
            bool folded = Folded;

            // No camera is passed because the sidebar canvas is an overlay.
            bool over = RectTransformUtility.RectangleContainsScreenPoint(
                sidebar, Input.mousePosition);
            hoverV = Mathf.SmoothDamp(hoverV, over ? 1f : 0f, ref hoverVel, 0.07f, Mathf.Infinity, dt);
            pressT = Mathf.MoveTowards(pressT, 1f, dt / 0.22f);
            flash = Mathf.MoveTowards(flash, 0f, dt / 0.3f);
            float press = Mathf.Sin(pressT * Mathf.PI);
            float inner = barWidthPx * 0.5f;
            // Half width of the bar, growing by up to 35% with hover and shrinking by up to 15% at
            // the press peak: inner 7 with full hover and no press gives 9.45.
            float expand = inner * (1f + 0.35f * hoverV) * (1f - 0.15f * press);
            // Never shorter than the bar is wide, so an empty or flat span still draws as a
            // rounded rod.
            float height = Mathf.Max(curBox.z, barWidthPx);

            // Each collapsed row bends outward (left) in its own span, easing in
            // and out with the hover grace so the arm glides instead of popping.
            float off = Mathf.Max(barWidthPx * 0.9f, squarePx * 0.22f);
            float maxRaise = 0f;
            bends.Clear();
            foreach (var r in rows)
            {
                bool hasSpan = r.bar != null && r.cards.Count > 0 && r.bar.gameObject.activeInHierarchy
                    && RowSpan(r, out r.spanTop, out r.spanBottom);
                // Arms rise only for rows that are folded and currently open on hover.
                float raiseT = hasSpan && folded && r.hoverTimer > 0f ? 1f : 0f;
                r.raise = Mathf.SmoothDamp(r.raise, raiseT, ref r.raiseVel, 0.07f, Mathf.Infinity, dt);
                if (!hasSpan || r.raise < 0.002f)
                {
                    continue;
                }

                float pad = squarePx * 0.12f;
                float half = (r.spanTop - r.spanBottom) * 0.5f + pad;
                // Arm centre relative to the sidebar's middle, converted to canvas units.
                float centreUi = ((r.spanTop + r.spanBottom) * 0.5f - curBox.y) / sf;
                bends.Add(new BarShape.Bend
                {
                    centre = centreUi,
                    half = half / sf,
                    amount = r.raise * off / sf,
                });
                maxRaise = Mathf.Max(maxRaise, r.raise * off);
            }

            // No point going narrower than a touch target; the width also holds
            // the widest raised arm.
            float width = Mathf.Max(expand + maxRaise, 14f * Screen.height / 1080f) + 4f;
            // The width holds the bar, the widest arm and 4 px of slack, with a floor of 14 px
            // scaled by screen height (14 at 1080, 28 at 2160).
            sidebar.sizeDelta = new Vector2(width / sf, height / sf);
            // With the bottom-left anchor and right-middle pivot, this puts the bar's right edge
            // at the rows' left edge, centred on the rows vertically.
            sidebar.anchoredPosition = new Vector2(curBox.x / sf, curBox.y / sf);
            float pop = EaseOutBack(barShown);
            sidebar.localScale = new Vector3(pop, pop, 1f);

            // Dim once every arm has relaxed back to straight (< 0.5px).
            float fadeTarget = folded || maxRaise > 0.5f ? 1f : 0.45f;
            // The alpha reaches the target in about 0.25 s for a full 0-to-1 change.
            alphaNow = Mathf.MoveTowards(alphaNow, fadeTarget, dt * 4f);

            // Squaring the flash makes the click glow fall off faster than it would linearly; the
            // stronger of the hover glow and the click glow wins.
            float hoverGlow = Mathf.Max(0.25f * hoverV, 0.35f * flash * flash);
            if (shape != null)
            {
                float radius = CornerRadius(sf);
                if (radius < 0f)
                {
                    radius = barWidthPx * 0.5f / sf; // no square found: keep the rod look
                }

                // The shape's box must hold the straight bar plus any raised arm.
                shape.rectTransform.sizeDelta = new Vector2((expand + maxRaise + inner) / sf, height / sf);
                shape.Set(expand / sf, inner / sf, height / sf, radius, 1.2f / sf, bends, hoverGlow, alphaNow);
            }
        }

        /// <summary>
        /// Per frame: follow the handler, drop a dead hover, bail out to hide the sidebar when not
        /// in a game, rebuild rows on bar changes, then refresh, hover-test, animate and lay out
        /// each row before updating the sidebar.
        /// </summary>
        private void Update()
        {
            var h = CardBarHandler.instance;
            // A new handler, or the handler going away, rebuilds every row and destroys the old
            // chips.
            if (h != handler)
            {
                handler = h;
                RebuildRows();
            }

            bool inGame = handler != null && handler.isActiveAndEnabled;
            float dt = Time.unscaledDeltaTime;
            float speed = CardBarCollapsePlugin.AnimSpeed.Value / OpenDuration;
            // The hovered square was removed or deactivated, so the bar is told to stop hovering;
            // any exception from it is ignored.
            if (hoveredBar != null && (hoveredSquare == null || !hoveredSquare.gameObject.activeInHierarchy))
            {
                try { hoveredBar.StopHover(); } catch (Exception) { }
                hoveredBar = null;
                hoveredSquare = null;
            }

            if (!inGame)
            {
                UpdateSidebar(dt, speed, false);
                return;
            }

            bool folded = Folded;
            var bars = BarsRef(handler);
            if (bars == null)
            {
                UpdateSidebar(dt, speed, false);
                return;
            }

            // Bars added, removed or swapped since the last rebuild.
            if (BarsChanged(bars))
            {
                RebuildRows();
            }

            var mouse = (Vector2)Input.mousePosition;

            foreach (var r in rows)
            {
                if (r.bar == null)
                {
                    continue;
                }

                // The source square was not ready when the row was built; the chip is retried
                // here, and -1 forces RefreshCards to rescan so the new chip gets its color and
                // count.
                if (r.chip == null)
                {
                    BuildChip(r);
                    r.lastChildCount = -1;
                }

                bool barActive = r.bar.gameObject.activeInHierarchy;
                // The chip is shown and hidden together with its bar.
                if (r.chip != null && r.chip.gameObject.activeSelf != barActive)
                {
                    r.chip.gameObject.SetActive(barActive);
                }

                RefreshCards(r);

                // RefreshCards sets 3 and this line counts down in the same frame, so FitIcons
                // runs two frames after a card-list change: 3 to 2, 2 to 1, then 1 to 0 fires.
                if (r.fitFrames > 0 && --r.fitFrames == 0)
                {
                    FitIcons(r);
                }

                bool hasCards = r.cards.Count > 0;
                if (folded && hasCards)
                {
                    // The chip's screen rect is captured only while the row is closed and the chip
                    // fully shown, so the hit area does not shrink as the chip scales away.
                    if (r.chip != null && r.open == 0f && r.chipShown == 1f)
                    {
                        r.chipScreen = ScreenRect(r.chip, r.cam);
                    }

                    // The chip's rect is taken while it is fully shown; once the
                    // row is mostly open, a card under the cursor counts too.
                    bool hov = r.chipScreen.Contains(mouse);
                    if (!hov && r.open > 0.5f)
                    {
                        foreach (var t in r.cards)
                        {
                            if (t != null && Contains(t as RectTransform, mouse, r.cam))
                            {
                                hov = true;
                                break;
                            }
                        }
                    }

                    // Hovering resets the grace timer, and leaving lets it run down to 0.
                    r.hoverTimer = hov ? HoverGrace : Mathf.Max(0f, r.hoverTimer - dt);
                }
                else
                {
                    r.hoverTimer = 0f;
                }

                // Unfolded rows always open; folded rows open only while their grace timer runs.
                float openTarget = !folded || r.hoverTimer > 0f ? 1f : 0f;
                float chipTarget = folded && hasCards ? 1f : 0f;

                // Rows are only laid out while animating or dirty. After RefreshCards sets
                // layoutFrames to 2, ApplyRow still runs for three frames after the targets are
                // reached before dirty is cleared.
                if (r.open != openTarget || r.chipShown != chipTarget || r.dirty)
                {
                    r.open = Mathf.MoveTowards(r.open, openTarget, dt * speed);
                    r.chipShown = Mathf.MoveTowards(r.chipShown, chipTarget, dt * speed * 1.6f);
                    ApplyRow(r);
                    if (r.layoutFrames > 0)
                    {
                        r.layoutFrames--; // keep laying out for a few more frames
                    }
                    else
                    {
                        r.dirty = false;
                    }
                }
            }

            UpdateSidebar(dt, speed, true);
        }

        /// <summary>
        /// Scratch buffer for GetWorldCorners, reused by every ScreenRect call.
        /// </summary>
        private static readonly Vector3[] corners = new Vector3[4];

        /// <summary>
        /// Corners 0 and 2 are bottom-left and top-right; min and max are taken again so a flipped
        /// or rotated rect still gives a positive size.
        /// </summary>
        internal static Rect ScreenRect(RectTransform rt, Camera cam)
        {
            rt.GetWorldCorners(corners);
            var min = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
            var max = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
            return Rect.MinMaxRect(
                Mathf.Min(min.x, max.x), Mathf.Min(min.y, max.y),
                Mathf.Max(min.x, max.x), Mathf.Max(min.y, max.y));
        }

        private static bool Contains(RectTransform rt, Vector2 p, Camera cam)
        {
            return rt != null && rt.gameObject.activeInHierarchy
                && RectTransformUtility.RectangleContainsScreenPoint(rt, p, cam);
        }

        /// <summary>
        /// True if the array object, its length or any element differs from the snapshot taken in
        /// RebuildRows.
        /// </summary>
        private bool BarsChanged(CardBar[] bars)
        {
            if (bars != lastBars || bars.Length != lastBarCount || lastBarItems.Length != bars.Length)
            {
                return true;
            }

            for (int i = 0; i < bars.Length; i++)
            {
                if (bars[i] != lastBarItems[i])
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Destroys all chips and starts over. Null bars are skipped, but each row keeps its array
        /// index, which PlayerColor later treats as a player id.
        /// </summary>
        private void RebuildRows()
        {
            foreach (var r in rows)
            {
                if (r.chip != null)
                {
                    Destroy(r.chip.gameObject);
                }
            }

            rows.Clear();
            lastBars = null;
            lastBarCount = -1;
            lastBarItems = new CardBar[0];
            if (handler == null)
            {
                return;
            }

            var bars = BarsRef(handler);
            if (bars == null)
            {
                return;
            }

            lastBars = bars;
            lastBarCount = bars.Length;
            lastBarItems = (CardBar[])bars.Clone();
            for (int i = 0; i < bars.Length; i++)
            {
                if (bars[i] == null)
                {
                    continue;
                }

                // A new row starts in the state the setting asks for, so rebuilding does not
                // animate the bar open or shut.
                var r = new Row { bar = bars[i], index = i, open = Folded ? 0f : 1f };
                var c = bars[i].GetComponentInParent<Canvas>();
                r.cam = c == null || c.renderMode == RenderMode.ScreenSpaceOverlay ? null : c.worldCamera;
                BuildChip(r);
                rows.Add(r);
            }
        }

        /// <summary>
        /// Clones the bar's source square under the bar's parent and not the bar itself, so the
        /// chip is not one of the bar's children and stays out of its card list. ignoreLayout keeps
        /// it from shifting siblings. Does nothing if the source is not set yet.
        /// </summary>
        private void BuildChip(Row r)
        {
            var src = SourceRef(r.bar);
            if (src == null)
            {
                return;
            }

            var parent = r.bar.transform.parent != null ? r.bar.transform.parent : r.bar.transform;
            var go = Instantiate(src, src.transform.position, src.transform.rotation, parent);
            go.name = "CollapseChip";

            // Cloned buttons would fire the bar while being clicked.
            foreach (var b in go.GetComponentsInChildren<CardBarButton>(true))
            {
                // DestroyImmediate removes the cloned buttons now, not at the end of the frame.
                DestroyImmediate(b);
            }

            var le = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
            le.ignoreLayout = true;
            go.SetActive(true); // it is a clone of a prefab that is inactive
            r.chip = (RectTransform)go.transform;
            // Last sibling, so it draws above the other children of the parent.
            r.chip.SetAsLastSibling();

            r.chipText = go.GetComponentInChildren<TextMeshProUGUI>(true);

            // The square's background, for per-player color: the biggest image
            // on the chip.
            r.chipImage = null;
            float best = -1f;
            foreach (var img in go.GetComponentsInChildren<Image>(true))
            {
                float area = img.rectTransform.rect.width * img.rectTransform.rect.height;
                if (area > best)
                {
                    best = area;
                    r.chipImage = img;
                }
            }

            if (r.chipImage != null)
            {
                r.chipImage.color = PlayerColor(r.index);
            }

            // The chip starts invisible; ApplyRow scales it in through chipShown.
            r.chip.localScale = Vector3.zero;
        }

        // Each player's own skin color.
        private static Color PlayerColor(int playerId)
        {
            try
            {
                var pm = PlayerManager.instance;
                if (pm != null)
                {
                    foreach (var pl in pm.players)
                    {
                        if (pl != null && pl.playerID == playerId)
                        {
                            return ExtraPlayerSkins.GetPlayerSkinColors(pl.colorID()).color;
                        }
                    }
                }

                // No matching player yet: the bar index is used as the player id.
                return ExtraPlayerSkins.GetPlayerSkinColors(playerId).color;
            }
            catch
            {
                return Color.gray;
            }
        }

        /// <summary>
        /// Stale when the child count changed, a listed card was destroyed, or the last child is a
        /// different object even though the count is the same.
        /// </summary>
        private static bool CardsStale(Row r, Transform t)
        {
            if (t.childCount != r.lastChildCount)
            {
                return true;
            }

            for (int i = 0; i < r.cards.Count; i++)
            {
                if (r.cards[i] == null)
                {
                    return true;
                }
            }

            return t.childCount > 0 && t.GetChild(t.childCount - 1) != r.lastChild;
        }

        /// <summary>
        /// Rebuilds the card list from the bar's children, keeping only those with a CardBarButton
        /// and leaving out the source square, then updates the chip's color and count text and
        /// schedules icon fitting and extra layout frames.
        /// </summary>
        private void RefreshCards(Row r)
        {
            var t = r.bar.transform;
            if (!CardsStale(r, t))
            {
                return;
            }

            var src = SourceRef(r.bar);
            if (src == null)
            {
                // Leaves the cache invalid so CardsStale reports stale again next frame.
                r.lastChildCount = -1; // not filled yet: look again next frame
                return;
            }

            r.lastChildCount = t.childCount;
            r.lastChild = t.childCount > 0 ? t.GetChild(t.childCount - 1) : null;
            r.cards.Clear();
            for (int i = 0; i < t.childCount; i++)
            {
                var card = t.GetChild(i);
                if (src != null && card.gameObject == src)
                {
                    continue;
                }

                if (card.GetComponent<CardBarButton>() == null)
                {
                    continue;
                }

                r.cards.Add(card);
            }

            if (r.chip != null)
            {
                if (r.chipImage != null)
                {
                    r.chipImage.color = PlayerColor(r.index);
                }

                if (r.chipText != null)
                {
                    // Empty text when counts are turned off.
                    r.chipText.text = CardBarCollapsePlugin.ShowCount.Value ? r.cards.Count.ToString() : "";
                }
            }

            r.fitFrames = 3; // sizes settle over a few frames
            r.dirty = true;
            r.layoutFrames = 2;
        }

        /// <summary>
        /// Finds each new card's icon by its 0.15 local scale and resizes it so the visible art
        /// fills its parent frame. Three cases are handled: art drawn small inside a frame-sized
        /// rect is reset to scale 1, art already near the frame size is left alone, and anything
        /// else is enlarged.
        /// </summary>
        private void FitIcons(Row r)
        {
            // The icon is the first part under the card drawn at a 0.15 scale.
            foreach (var card in r.cards)
            {
                // HashSet.Add is false for a card already handled, so each card is processed once
                // per controller.
                if (card == null || !fittedIcons.Add(card.GetInstanceID()))
                {
                    continue;
                }

                Transform icon = null;
                foreach (var t in card.GetComponentsInChildren<Transform>(true))
                {
                    // A match needs both x and y scale within 0.001 of 0.15; the first match in
                    // hierarchy order wins.
                    if (t != card && Mathf.Abs(t.localScale.x - 0.15f) < 0.001f
                        && Mathf.Abs(t.localScale.y - 0.15f) < 0.001f)
                    {
                        icon = t;
                        break;
                    }
                }

                // The icon's parent is the frame it must fill, so it has to be a RectTransform.
                if (icon == null || !(icon.parent is RectTransform frame))
                {
                    continue;
                }

                try
                {
                    var fs = frame.rect.size;
                    var art = MeasureArt(frame, icon);

                    if (art.size.x < 0.01f || art.size.y < 0.01f || fs.x < 1f)
                    {
                        if (fitLogs++ < 6)
                        {
                            Log.LogInfo($"icon '{icon.name}': could not measure the picture");
                        }

                        if (dumpLogs++ < 2)
                        {
                            Dump(card, "", 0);
                        }

                        continue;
                    }

                    string state;
                    var iconRT = icon as RectTransform;
                    // Drawn well inside the frame while its rect already matches the
                    // frame: put it back to full size, centred on the frame.
                    bool smallerThanFrame = art.size.x <= fs.x * 0.6f && art.size.y <= fs.y * 0.6f;
                    bool rectOnFrame = iconRT != null
                        && Mathf.Abs(iconRT.rect.width - fs.x) <= fs.x * 0.02f
                        && Mathf.Abs(iconRT.rect.height - fs.y) <= fs.y * 0.02f;
                    // Scale is reset to 1 and the icon is offset by the gap between the frame's
                    // and its own rect centres, which centres it on the frame.
                    if (smallerThanFrame && rectOnFrame)
                    {
                        icon.localScale = Vector3.one;
                        var drawnCenter = frame.rect.center;
                        var rectCenter = iconRT.rect.center;
                        icon.localPosition = new Vector3(
                            drawnCenter.x - rectCenter.x, drawnCenter.y - rectCenter.y,
                            icon.localPosition.z);
                        state = "drawn at frame size, restored to full size";
                    }
                    else if (Mathf.Min(fs.x / art.size.x, fs.y / art.size.y) <= 1.1f)
                    {
                        state = "already fills the frame, left as is";
                    }
                    else
                    {
                        // Enlarged to fill the frame, at most tenfold; never shrunk.
                        float factor = Mathf.Min(Mathf.Min(fs.x / art.size.x, fs.y / art.size.y), 10f);
                        var pos = icon.localPosition;
                        var artCenter = art.center;
                        var frameCenter = frame.rect.center;
                        // Example: a 100×100 frame with 20×25 art gives min(5, 4) = 4. The new
                        // position keeps the art's centre on the frame's centre: frameCenter −
                        // (artCenter − pos) × factor.
                        icon.localScale *= factor;
                        icon.localPosition = new Vector3(
                            frameCenter.x - (artCenter.x - pos.x) * factor,
                            frameCenter.y - (artCenter.y - pos.y) * factor,
                            pos.z);
                        state = $"enlarged x{factor:F2}";
                    }

                    if (fitLogs++ < 8)
                    {
                        Log.LogInfo($"icon '{icon.name}': picture {art.size.x:F1} x {art.size.y:F1} in a {fs.x:F0} x {fs.y:F0} frame -> {state}");
                    }
                }
                catch (Exception e)
                {
                    if (fitLogs++ < 8)
                    {
                        Log.LogWarning("icon sizing failed: " + e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Bounds of the visible graphics under art, in the frame's local space. Each graphic's
        /// four rect corners are carried up through every local transform until the frame is
        /// reached. Corner order is (xMin, yMin), (xMin, yMax), (xMax, yMin), (xMax, yMax). With
        /// nothing visible it returns zero-size bounds at the origin, which FitIcons treats as
        /// unmeasurable.
        /// </summary>
        private static Bounds MeasureArt(RectTransform frame, Transform art)
        {
            bool any = false;
            var bounds = new Bounds();
            foreach (var g in art.GetComponentsInChildren<Graphic>(true))
            {
                if (!g.enabled || !g.gameObject.activeSelf || g.color.a < 0.02f)
                {
                    continue;
                }

                var r = g.rectTransform.rect;
                for (int i = 0; i < 4; i++)
                {
                    var p = new Vector3(i < 2 ? r.xMin : r.xMax, i % 2 == 0 ? r.yMin : r.yMax, 0f);
                    for (var t = g.transform; t != null && t != frame; t = t.parent)
                    {
                        // Moves a point from a child's space into its parent's: scale, then
                        // rotate, then translate.
                        p = t.localRotation * Vector3.Scale(p, t.localScale) + t.localPosition;
                    }

                    // Depth is dropped so the bounds are flat in the frame's plane.
                    p.z = 0f;
                    if (!any)
                    {
                        bounds = new Bounds(p, Vector3.zero);
                        any = true;
                    }
                    else
                    {
                        bounds.Encapsulate(p);
                    }
                }
            }

            return any ? bounds : new Bounds(Vector3.zero, Vector3.zero);
        }

        // Logs where the square's parts actually live: what they are, how big,
        // their scale and whether they are on.
        private void Dump(Transform t, string indent, int depth)
        {
            // Output is limited to 6 levels deep and, further down, to the first 8 children of
            // each node.
            if (depth > 5)
            {
                return;
            }

            string comps = "";
            foreach (var c in t.GetComponents<Component>())
            {
                if (c == null || c is Transform || c is CanvasRenderer)
                {
                    continue;
                }

                comps += c.GetType().Name + " ";
            }

            var rt = t as RectTransform;
            Log.LogInfo($"square> {indent}{t.name} scale={t.localScale.x:F3} size={(rt != null ? rt.rect.size.ToString("F0") : "-")} active={t.gameObject.activeSelf} [{comps.Trim()}]");
            int n = 0;
            foreach (Transform ch in t)
            {
                if (n++ >= 8)
                {
                    return;
                }

                Dump(ch, indent + "  ", depth + 1);
            }
        }

        /// <summary>
        /// Scales each card from the row's open value, starting with the rightmost card. With n =
        /// 3, the rightmost card grows while open goes from 0.15 to 0.45 and the leftmost from 0.7
        /// to 1.0; closing runs the same schedule backward, so the leftmost card shrinks first. It
        /// then places the chip on the last card and shrinks it away as the row opens.
        /// </summary>
        private void ApplyRow(Row r)
        {
            int n = r.cards.Count;
            const float staggerFrac = 0.55f;
            for (int i = 0; i < n; i++)
            {
                var card = r.cards[i];
                if (card == null)
                {
                    continue;
                }

                int fromRight = n - 1 - i;
                float start = 0.15f + (n > 1 ? staggerFrac * fromRight / (n - 1) : 0f);
                float cardT = Mathf.Clamp01((r.open - start) / 0.3f);
                // Exact 0 and 1 at the ends avoid EaseOutBack's tiny overshoot at rest.
                float s = cardT >= 1f ? 1f : cardT <= 0f ? 0f : EaseOutBack(cardT);
                if (cardT >= 1f && card == hoveredSquare)
                {
                    s = HoverScale;
                }

                card.localScale = new Vector3(s, s, 1f);
            }

            if (r.chip != null)
            {
                var src = SourceRef(r.bar);
                // The chip sits on the last card, or on the source square when the row has no
                // cards.
                var anchor = n > 0 && r.cards[n - 1] != null ? r.cards[n - 1] : (src != null ? src.transform : null);
                if (anchor != null)
                {
                    r.chip.position = anchor.position;
                    r.chip.rotation = anchor.rotation;
                    if (anchor is RectTransform rt && rt.rect.width > 1f)
                    {
                        r.chip.sizeDelta = rt.rect.size;
                    }
                }

                var parent = r.chip.parent;
                var barScale = r.bar.transform.lossyScale;
                var parentScale = parent != null ? parent.lossyScale : Vector3.one;
                // The chip lives under the bar's parent, so bar scale / parent scale gives it the
                // bar's world scale; SafeRatio returns 1 when the parent scale is near zero.
                float fx = SafeRatio(barScale.x, parentScale.x);
                float fy = SafeRatio(barScale.y, parentScale.y);

                // Shrinks away over the first quarter of the row opening.
                float chipT = Mathf.Clamp01(r.open / 0.25f);
                // The chip pops in with chipShown and then shrinks to zero by the time open
                // reaches 0.25, before the first card starts at 0.15 + 0.3.
                float pop = EaseOutBack(r.chipShown) * (1f - EaseInCubic(chipT));

                r.chip.localScale = new Vector3(fx * pop, fy * pop, 1f);
            }
        }

        private static float SafeRatio(float a, float b) => Mathf.Abs(b) < 1e-6f ? 1f : a / b;

        private static float EaseInCubic(float x) => x * x * x;

        /// <summary>
        /// Ease with overshoot: x = 0 gives 0 and x = 1 gives 1, peaking at about 1.053 near x ≈
        /// 0.64, where the derivative a·(6.6a + 2.4) is zero.
        /// </summary>
        private static float EaseOutBack(float x)
        {
            const float o = 1.2f;
            float a = x - 1f;
            return 1f + (o + 1f) * a * a * a + o * a * a;
        }

        /// <summary>
        /// Chips are destroyed and every card's scale is set back to 1, so no card stays folded at
        /// scale 0.
        /// </summary>
        private void OnDestroy()
        {
            // Leave the squares as we found them.
            foreach (var r in rows)
            {
                if (r.chip != null)
                {
                    Destroy(r.chip.gameObject);
                }

                foreach (var t in r.cards)
                {
                    if (t != null)
                    {
                        t.localScale = Vector3.one;
                    }
                }
            }
        }

        /// <summary>
        /// Per-bar animation and cache state, created only in RebuildRows and updated each frame by
        /// Update.
        /// </summary>
        private class Row
        {
            public CardBar bar;
            public RectTransform chip;
            public Image chipImage;
            public TextMeshProUGUI chipText;
            /// <summary>
            /// Position in the handler's bar array, also used as the player id for colors.
            /// </summary>
            public int index;
            public readonly List<Transform> cards = new List<Transform>();
            /// <summary>
            /// -1 forces the next CardsStale check to report stale.
            /// </summary>
            public int lastChildCount = -1;
            /// <summary>
            /// Row openness from 0 (folded into the chip) to 1 (all cards shown).
            /// </summary>
            public float open = 1f;
            public float chipShown;
            public float hoverTimer;
            public int layoutFrames;
            /// <summary>
            /// The chip's hit area in screen pixels, refreshed only while the chip is fully shown
            /// and the row closed.
            /// </summary>
            public Rect chipScreen;
            public int fitFrames;
            public Camera cam;
            public Transform lastChild;
            /// <summary>
            /// Smoothed 0..1 height of this row's sidebar arm; raiseVel is its SmoothDamp velocity.
            /// </summary>
            public float raise;
            public float raiseVel;
            public float spanTop;
            public float spanBottom;
            /// <summary>
            /// Starts true so every new row is laid out at least once.
            /// </summary>
            public bool dirty = true;
        }
    }
}
