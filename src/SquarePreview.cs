/*
 * Replaces the game's hover handling on card-bar squares. The two Harmony prefixes skip
 * CardBarButton's own enter and exit methods and call CardPreview instead. Enter runs the game's
 * CardBar.OnHover, then creates and finishes a card copy if the bar's currentCard field is still
 * empty. It moves the card next to the rows box reported by CollapseController and reports the
 * hovered square to it; Exit stops the hover and clears the hovered square. PlaceBeside records
 * the placed card, its position and its scale in shared static fields, and Hold reapplies them on
 * later calls. Measure sizes the card from its largest canvas.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CardBarCollapse
{
    // Hovering a card square shows the card, placed beside or below the card rows, and tells the
    // collapse controller which square is hovered; leaving it stops the hover again.

    [HarmonyPatch(typeof(CardBarButton), nameof(CardBarButton.OnPointerEnter))]
    internal static class SquareEnterPatch
    {
        /// <summary>
        /// Returning false skips the game's OnPointerEnter; Harmony injects ___card from the
        /// button's private card field by name.
        /// </summary>
        private static bool Prefix(CardBarButton __instance, CardInfo ___card)
        {
            CardPreview.Enter(__instance, ___card);
            return false;
        }
    }

    [HarmonyPatch(typeof(CardBarButton), nameof(CardBarButton.OnPointerExit))]
    internal static class SquareExitPatch
    {
        private static bool Prefix(CardBarButton __instance)
        {
            CardPreview.Exit(__instance);
            return false;
        }
    }

    internal static class CardPreview
    {
        /// <summary>
        /// Reads and writes the bar's private currentCard field, so a copy made here is stored
        /// where the game's hover and StopHover keep their card.
        /// </summary>
        private static readonly AccessTools.FieldRef<CardBar, GameObject> CurrentCardRef = AccessTools.FieldRefAccess<CardBar, GameObject>("currentCard");
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("CardBarCollapse.Preview");
        /// <summary>
        /// Log caps: Enter writes four info lines at most and warns only while the shared count is
        /// below eight; layoutLogs does the same for placement.
        /// </summary>
        private static int logs = 0;
        private static int layoutLogs = 0;

        /// <summary>
        /// Every step is inside one try, so a failed preview is logged and never escapes the
        /// pointer event.
        /// </summary>
        internal static void Enter(CardBarButton btn, CardInfo card)
        {
            try
            {
                var bar = btn.GetComponentInParent<CardBar>();
                if (bar == null || card == null) return;

                // The game's own hover first; when it leaves no card, one is created here.
                Exception gameError = null;
                // A throw from the game's hover is kept rather than rethrown, so the copy can
                // still be made and finished below.
                try { bar.OnHover(card, btn.transform.position); }
                catch (Exception e) { gameError = e; }
                var cc = CurrentCardRef(bar);
                bool created = false;
                if (cc == null)
                {
                    cc = Create(bar, card, btn.transform.position);
                    CurrentCardRef(bar) = cc;
                    created = true;
                }
                bool wasActive = cc != null && cc.activeInHierarchy;
                // Finish runs when the game threw, the card was made here, or the card is
                // inactive. For example, the game succeeds and leaves an inactive card, so it is
                // finished; the game succeeds with an active card, so it is left as it is.
                if (cc != null && (gameError != null || created || !wasActive)) Finish(cc);

                if (logs++ < 4) Log.LogInfo($"preview '{card.cardName}': game code {(gameError == null ? "ok" : "threw " + gameError.GetType().Name)}, card object {(cc == null ? "MISSING" : created ? "created by mod" : "from game")}, was active={wasActive}, now active={cc != null && cc.activeInHierarchy}");
                // Placement runs on every Enter that has a card, even when Finish did not run.
                if (cc != null) PlaceBeside(cc, btn.transform);
                CollapseController.Instance?.SetHovered(btn.transform, bar);
            }
            catch (Exception e)
            {
                if (logs++ < 8) Log.LogWarning("preview failed: " + e);
            }
        }

        internal static void Exit(CardBarButton btn)
        {
            try
            {
                var bar = btn.GetComponentInParent<CardBar>();
                // Errors from the bar are swallowed so the controller's hover is still cleared
                // below, even when no bar is found.
                if (bar != null) bar.StopHover();
            }
            catch (Exception) { }
            CollapseController.Instance?.ClearHovered(btn.transform);
        }

        // Scale the card to the preview size, then put it beside the card rows on the side with
        // more room, or below them when neither side fits; shrink it to fit and keep it on screen.
        private static readonly Vector3[] corners = new Vector3[4];

        private static void PlaceBeside(GameObject cc, Transform square)
        {
            try
            {
                var cam = MainCam.instance != null ? MainCam.instance.cam : Camera.main;
                var barCtrl = CollapseController.Instance;
                // Without a camera, the controller or a rows box for this bar, the card stays
                // wherever the game or Create put it.
                if (cam == null || barCtrl == null || !barCtrl.TryGetRowsBox(square.GetComponentInParent<CardBar>(), out Rect rows)) return;

                foreach (var canvas in cc.GetComponentsInChildren<Canvas>(true))
                {
                    // Drawn in front of everything else.
                    canvas.overrideSorting = true;
                    canvas.sortingLayerName = "MostFront";
                    // Keeps the last two digits of each canvas's order above 30000, so 5 becomes
                    // 30005 and 112 becomes 30012.
                    canvas.sortingOrder = 30000 + canvas.sortingOrder % 100;
                }

                // The card's distance from the camera, so the screen corners map to world points
                // in the card's own plane; bl and tr are the visible area's lower-left and
                // upper-right.
                float depth = Mathf.Abs(cam.transform.position.z - cc.transform.position.z);
                var bl = cam.ScreenToWorldPoint(new Vector3(0f, 0f, depth));
                var tr = cam.ScreenToWorldPoint(new Vector3(Screen.width, Screen.height, depth));
                // A border just inside every limit, so the card is never pressed against one.
                float margin = (tr.y - bl.y) * 0.02f;

                var root = cc.transform;
                var baseScale = root.localScale;
                // Its own scale first, then measure, so every limit below applies to the size it
                // really will be.
                float scale = Mathf.Clamp(CardBarCollapsePlugin.PreviewSize.Value, 0.3f, 3f);
                // Example: a base scale of 1 with PreviewSize 1.5 gives 1.5; setting values
                // outside 0.3..3 are clamped first.
                root.localScale = baseScale * scale;
                var b = Measure(cc);

                // rows is in screen pixels; its lower-left and upper-right corners are converted
                // to world points in the card's plane.
                var worldRows = cam.ScreenToWorldPoint(new Vector3(rows.xMin, rows.yMin, depth));
                var worldRowsTop = cam.ScreenToWorldPoint(new Vector3(rows.xMax, rows.yMax, depth));
                float freeRight = tr.x - worldRowsTop.x - margin * 2f;
                float freeLeft = worldRows.x - bl.x - margin * 2f;
                // Each free width leaves a margin on both sides of the card; a tie goes to the
                // right.
                bool right = freeRight >= freeLeft;
                float free = Mathf.Max(freeRight, freeLeft);

                // Beside the rows only when the roomier side holds at least 45% of the card's width.
                bool side = free >= b.size.x * 0.45f;
                // Example: a card 10 units wide with 6 free goes beside the rows (6 >= 4.5) and is
                // scaled by 0.6 to fit; with 4 free it goes below unscaled.
                if (side && b.size.x > free) { root.localScale *= free / b.size.x; b = Measure(cc); }
                // Never taller than the screen.
                float belowSpace = tr.y - bl.y - margin * 2f;
                // This check follows any width shrink and applies in both placements; Measure is
                // rerun so the extents used below match the final scale.
                if (b.size.y > belowSpace) { root.localScale *= belowSpace / b.size.y; b = Measure(cc); }

                Vector3 centre;
                if (side)
                {
                    // On the right, the card's left edge sits one margin past the rows; on the
                    // left, its right edge sits one margin before them; either way its top lines
                    // up with the rows' top.
                    centre.x = right ? worldRowsTop.x + margin + b.extents.x : worldRows.x - margin - b.extents.x;
                    centre.y = worldRowsTop.y - b.extents.y;
                }
                else
                {
                    // Below the rows, the card is centred on them but clamped so both edges stay a
                    // margin inside the screen, with its top one margin under the rows.
                    centre.x = Mathf.Clamp((worldRows.x + worldRowsTop.x) * 0.5f, bl.x + b.extents.x + margin, tr.x - b.extents.x - margin);
                    centre.y = worldRows.y - margin - b.extents.y;
                }
                // Keep it on screen vertically.
                centre.y = Mathf.Clamp(centre.y, bl.y + margin + b.extents.y, tr.y - margin - b.extents.y);

                // Moves the card by the gap between its measured bounds centre and the target,
                // since its pivot need not be its visual centre; z is unchanged.
                root.position += new Vector3(centre.x - b.center.x, centre.y - b.center.y, 0f);

                // Remembered so Hold can keep the preview where it was placed.
                held = cc;
                heldPos = root.position;
                heldScale = root.localScale;

                if (layoutLogs++ < 4)
                    Log.LogInfo($"preview spot: rows box x {worldRows.x:F1}..{worldRowsTop.x:F1}, y {worldRows.y:F1}..{worldRowsTop.y:F1}; screen x {bl.x:F1}..{tr.x:F1}; card {b.size.x:F1} x {b.size.y:F1} (size {scale:F2}); {(side ? (right ? "right of rows" : "left of rows") : "below rows")} at ({centre.x:F1}, {centre.y:F1})");
            }
            catch (Exception e)
            {
                if (layoutLogs++ < 8) Log.LogWarning("preview placement failed: " + e.Message);
            }
        }

        // The last placed preview, with its position and scale.
        private static GameObject held;
        private static Vector3 heldPos;
        private static Vector3 heldScale;

        /// <summary>
        /// Restores the recorded position and scale if something else changed them, writing only
        /// when they differ; a destroyed card compares equal to null in Unity, which ends the hold.
        /// </summary>
        internal static void Hold()
        {
            if (held == null) return;
            var t = held.transform;
            if (t.position != heldPos) t.position = heldPos;
            if (t.localScale != heldScale) t.localScale = heldScale;
        }

        private static void Layout(GameObject cc, Transform square)
        {
            try
            {
                var cam = MainCam.instance != null ? MainCam.instance.cam : Camera.main;
                if (cam == null) return;

                // Scale the card's pop-out part (or the card itself) by the preview size.
                var pop = cc.GetComponentInChildren<SetScaleToZero>(true);
                var root = pop != null ? pop.transform : cc.transform;
                root.localScale *= Mathf.Clamp(CardBarCollapsePlugin.PreviewSize.Value, 0.3f, 3f);

                foreach (var canvas in cc.GetComponentsInChildren<Canvas>(true))
                {
                    canvas.overrideSorting = true;
                    canvas.sortingLayerName = "MostFront";
                    canvas.sortingOrder = 30000 + canvas.sortingOrder % 100;
                }

                // Under the card rows, centred on the square's x, shrunk (to no less than 45%)
                // to fit the space below the rows.
                float depth = Mathf.Abs(cam.transform.position.z - cc.transform.position.z);
                var bl = cam.ScreenToWorldPoint(new Vector3(0f, 0f, depth));
                var tr = cam.ScreenToWorldPoint(new Vector3(Screen.width, Screen.height, depth));
                float margin = (tr.y - bl.y) * 0.015f;

                // The rows' bottom edge from the controller, otherwise just below the square.
                float squareBottom = Screen.height;
                var barCtrl = CollapseController.Instance;
                if (barCtrl == null || !barCtrl.TryGetRowsBottom(out squareBottom))
                    squareBottom = RectTransformUtility.WorldToScreenPoint(null, square.position).y - 30f;
                float squareBottomWorld = cam.ScreenToWorldPoint(new Vector3(0f, squareBottom, depth)).y;
                float squareX = cam.ScreenToWorldPoint(new Vector3(CollapseController.ScreenX(square), 0f, depth)).x;

                var b = Measure(cc);
                float free = squareBottomWorld - bl.y - margin * 2f;
                if (b.size.y > free && free > 0f)
                {
                    root.localScale *= Mathf.Max(0.45f, free / b.size.y);
                    b = Measure(cc);
                }
                float cx = Mathf.Clamp(squareX, bl.x + b.extents.x + margin, tr.x - b.extents.x - margin);
                float cy = squareBottomWorld - margin - b.extents.y;
                // Taller than that free space (shrinking stops at 45%): keep what fits on screen.
                if (cy - b.extents.y < bl.y + margin)
                    cy = bl.y + margin + b.extents.y;
                cc.transform.position += new Vector3(cx - b.center.x, cy - b.center.y, 0f);

                if (layoutLogs++ < 3)
                    Log.LogInfo($"preview layout: card {b.size.x:F1} x {b.size.y:F1} world units, rows end at {squareBottomWorld:F1}, screen {bl.y:F1}..{tr.y:F1}, placed at ({cx:F1}, {cy:F1})");
            }
            catch (Exception e)
            {
                if (layoutLogs++ < 6) Log.LogWarning("preview layout failed: " + e.Message);
            }
        }

        // The card's bounds are those of its largest canvas; 8 x 12 world units when it has none.
        private static Bounds Measure(GameObject cc)
        {
            // Area comes from opposite world corners 0 and 2; bestArea starts below zero so even a
            // zero-area canvas is chosen over none.
            RectTransform best = null;
            float bestArea = -1f;
            foreach (var canvas in cc.GetComponentsInChildren<Canvas>(true))
            {
                var rt = canvas.transform as RectTransform;
                if (rt == null) continue;
                rt.GetWorldCorners(corners);
                float area = Mathf.Abs((corners[2].x - corners[0].x) * (corners[2].y - corners[0].y));
                if (area > bestArea) { bestArea = area; best = rt; }
            }
            if (best == null) return new Bounds(cc.transform.position, new Vector3(8f, 12f, 0f));
            best.GetWorldCorners(corners);
            // Starts at one corner with zero size and grows to hold the other three, giving an
            // axis-aligned box even for a rotated canvas.
            var b = new Bounds(corners[0], Vector3.zero);
            for (int i = 1; i < 4; i++) b.Encapsulate(corners[i]);
            return b;
        }

        private static GameObject Create(CardBar bar, CardInfo card, Vector3 fallbackPos)
        {
            // The copy starts at the bar's cardPos when that is set, otherwise at the square's
            // position; PlaceBeside moves it afterwards.
            Vector3 pos = bar.cardPos != null ? bar.cardPos.transform.position : fallbackPos;
            var cc = UnityEngine.Object.Instantiate(card.gameObject, pos, Quaternion.identity);
            var visuals = cc.GetComponentInChildren<CardVisuals>(true);
            if (visuals != null) visuals.firstValueToSet = true;
            return cc;
        }

        private static void Finish(GameObject cc)
        {
            if (!cc.activeSelf) cc.SetActive(true);
            // Every 2D collider under the card's topmost parent is disabled, not only those on the
            // card itself.
            foreach (var col in cc.transform.root.GetComponentsInChildren<Collider2D>(true)) col.enabled = false;
            var canvas = cc.GetComponentInChildren<Canvas>(true);
            if (canvas != null) canvas.sortingLayerName = "MostFront";
            var raycaster = cc.GetComponentInChildren<UnityEngine.UI.GraphicRaycaster>(true);
            // With its GraphicRaycaster off, the card's UI receives no pointer raycasts.
            if (raycaster != null) raycaster.enabled = false;
            var pop = cc.GetComponentInChildren<SetScaleToZero>(true);
            if (pop != null)
            {
                pop.enabled = false;
                // Scaled with the camera's zoom.
                float ortho = 1f;
                if (MainCam.instance != null && MainCam.instance.cam != null) ortho = MainCam.instance.cam.orthographicSize / 20f;
                // The pop-out part gets a fixed scale of 1.15 times the orthographic size over 20,
                // for example 1.15 at size 20 and 1.725 at size 30, or 1.15 without a camera.
                pop.transform.localScale = Vector3.one * 1.15f * ortho;
            }
        }
    }
}
