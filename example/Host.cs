/*
 * Builds a small game scene around the CardBarCollapse plugin and drives it one text command at a
 * time. The constructor loads the plugins through Chainloader in dependency order. It then creates
 * the camera, the game and player managers, and one card bar per player under a shared rows parent
 * that gets the CardBarHandler, and runs one frame before returning. Run maps each command word to
 * one public method: adding cards, moving the mouse, running frames with pointer enter and exit on
 * the squares, clicking buttons, and opening Mod Options pages and setting their toggles and
 * sliders. Show and Describe turn the resulting layout and settings into text. Much of what Host
 * touches is static (Paths.ConfigPath, Chainloader.PluginInfos, ModOptions pages, Harmony
 * patches), so Dispose must run before another Host is built in the same process.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using CardBarCollapse;
using HarmonyLib;
using TMPro;
using UnboundLib;
using UnboundLib.Utils.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Example
{
    /// <summary>
    /// Plays the host's part around the plugin, with the stand-ins: the loader, the game's scene
    /// and card bars, the engine's frame loop, the mouse and Mod Options. Each command of the
    /// example is one call here; the tests drive the same calls.
    /// </summary>
    public sealed class Host : IDisposable
    {
        /// <summary>
        /// Every frame advances by 1/60 s, about 0.0167, so "frames 60" moves time on by one
        /// second.
        /// </summary>
        public const float FrameTime = 1f / 60f;
        public readonly List<CardBar> Bars = new List<CardBar>();
        /// <summary>
        /// Reads CardBar's private field by its name, so Preview only works while CardBar keeps a
        /// GameObject field called currentCard.
        /// </summary>
        private static readonly AccessTools.FieldRef<CardBar, GameObject> CurrentCard =
            AccessTools.FieldRefAccess<CardBar, GameObject>("currentCard");
        /// <summary>
        /// Cards are cached by name, so when two players pick the same card name, both bars receive
        /// the same CardInfo object.
        /// </summary>
        private readonly Dictionary<string, CardInfo> cards = new Dictionary<string, CardInfo>();
        private readonly Transform rowsParent;
        private readonly bool jeustice;
        /// <summary>
        /// The square that last got pointer enter; Frames compares against it so that enter and
        /// exit fire only when the square under the mouse changes.
        /// </summary>
        private Transform hovered;
        private bool paused;
        /// <summary>
        /// Pages from the last Menu call; Open searches only these, so Open before any Menu finds
        /// nothing.
        /// </summary>
        private List<ModOptions.Page> listed = new List<ModOptions.Page>();
        /// <summary>
        /// The open page, which Set and Back act on; while it is null, Set answers "no control" and
        /// Back does nothing.
        /// </summary>
        private ModOptions.Page page;

        public Host(int players = 2, bool cardBarPatch = false, bool jeustice = false, string configFolder = null)
        {
            this.jeustice = jeustice;
            // Beside the example's build output, so that settings survive a restart.
            Paths.ConfigPath = configFolder ?? Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
            // Chainloader.Start pulls a plugin's dependencies in ahead of it, but plugins
            // independent of each other load, and run Awake, in this list order.
            var plugins = new List<Type> { typeof(Unbound) };
            if (jeustice)
            {
                plugins.Add(typeof(JeusticeChaos.JeusticeChaosPlugin));
            }

            plugins.Add(typeof(CardBarCollapsePlugin));
            if (cardBarPatch)
            {
                plugins.Add(typeof(CardBarPatch.CardBarPatchPlugin));
            }

            // Paths.ConfigPath has to be set first, because each plugin's base constructor opens
            // its .cfg file under that folder.
            Chainloader.Start(plugins.ToArray());

            var camera = new GameObject("Main Camera", typeof(Camera));
            camera.transform.position = new Vector3(0f, 0f, -10f);
            camera.GetComponent<Camera>().orthographicSize = 20f;
            camera.AddComponent<MainCam>();
            new GameObject("GameManager").AddComponent<GameManager>().isPlaying = true;
            var playerManager = new GameObject("PlayerManager").AddComponent<PlayerManager>();
            // Players are added in ID order, so an index into playerManager.players equals that
            // player's playerID.
            for (int i = 0; i < players; i++)
            {
                var player = new GameObject("Player " + i).AddComponent<Player>();
                player.playerID = i;
                playerManager.players.Add(player);
            }

            // Rows one under another near the top left of a screen-space overlay canvas.
            var canvas = new GameObject("Canvas", typeof(Canvas));
            rowsParent = new GameObject("CardBars", typeof(RectTransform)).transform;
            rowsParent.SetParent(canvas.transform, false);
            var full = (RectTransform)rowsParent;
            // Anchors from 0 to 1 with a zero sizeDelta stretch the rows parent over the whole
            // canvas.
            full.anchorMin = Vector2.zero;
            full.anchorMax = new Vector2(1f, 1f);
            full.sizeDelta = Vector2.zero;
            for (int i = 0; i < players; i++)
            {
                var bar = new GameObject("CardBar " + i, typeof(RectTransform));
                var rt = (RectTransform)bar.transform;
                rt.SetParent(rowsParent, false);
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                rt.sizeDelta = new Vector2(40f, 40f);
                // Each bar is anchored to the top left; row i sits at x 140 and y -80 - 50i, so
                // player 0 is at -80 and player 1 at -130, leaving a 10 unit gap between the 40
                // unit tall bars.
                rt.anchoredPosition = new Vector2(140f, -80f - 50f * i);
                Square().transform.SetParent(rt, false);
                var cardBar = bar.AddComponent<CardBar>();
                cardBar.cardPos = new GameObject("CardPos " + i);
                cardBar.cardPos.transform.position = new Vector3(0f, 5f, 0f);
                Bars.Add(cardBar);
            }

            // The handler goes on the shared parent only after every bar exists.
            rowsParent.gameObject.AddComponent<CardBarHandler>();
            // One frame runs before the constructor returns, so the first command meets a scene
            // that has already been ticked once.
            Frames(1);
        }

        // The bar's square template: a rounded background, a smaller inner image, a text, and an
        // icon at 0.15 scale drawn smaller than the square.
        private static GameObject Square()
        {
            var square = Ui("Square", new Vector2(40f, 40f), typeof(Image), typeof(CardBarButton));
            square.GetComponent<Image>().color = new Color(0.15f, 0.15f, 0.2f);
            square.AddComponent<UniformModifier>().Radius = 8f;
            Ui("Inner", new Vector2(32f, 32f), typeof(Image)).transform.SetParent(square.transform, false);
            Ui("Text", new Vector2(40f, 40f), typeof(TextMeshProUGUI)).transform.SetParent(square.transform, false);
            var icon = Ui("Icon", new Vector2(30f, 30f), typeof(Image));
            icon.transform.SetParent(square.transform, false);
            // At 0.15 scale, the 30 unit icon draws 4.5 units wide inside the 40 unit square.
            icon.transform.localScale = new Vector3(0.15f, 0.15f, 1f);
            square.SetActive(false);
            return square;
        }

        /// <summary>
        /// The cast needs the transform to be a RectTransform, so parts must include a UI component
        /// such as Image or TextMeshProUGUI.
        /// </summary>
        private static GameObject Ui(string name, Vector2 size, params Type[] parts)
        {
            var go = new GameObject(name, parts);
            ((RectTransform)go.transform).sizeDelta = size;
            return go;
        }

        // A card as the game keeps it: an inactive world-space object with a card canvas.
        private CardInfo Card(string name)
        {
            if (!cards.TryGetValue(name, out var info))
            {
                // The canvas is 400 by 560 at 0.02 scale, which makes the card face 8 by 11.2
                // world units.
                var card = new GameObject(name, typeof(CardInfo), typeof(CardVisuals), typeof(Collider2D));
                var pop = new GameObject("Pop", typeof(SetScaleToZero));
                pop.transform.SetParent(card.transform, false);
                var canvas = new GameObject("CardCanvas", typeof(Canvas), typeof(GraphicRaycaster));
                canvas.GetComponent<Canvas>().renderMode = RenderMode.WorldSpace;
                ((RectTransform)canvas.transform).sizeDelta = new Vector2(400f, 560f);
                canvas.transform.SetParent(pop.transform, false);
                canvas.transform.localScale = new Vector3(0.02f, 0.02f, 1f);
                card.SetActive(false);
                // The same CardInfo is cached and returned, so setting cardName after storing it
                // still affects the cached entry.
                info = cards[name] = card.GetComponent<CardInfo>();
                info.cardName = name;
            }

            return info;
        }

        public void AddCard(int player, string name) => Bars[player].AddCard(Card(name));

        /// <summary>
        /// Only records the position; hover changes take effect on the next Frames call, and Click
        /// reads the position directly.
        /// </summary>
        public void Mouse(float x, float y) => Input.mousePosition = new Vector3(x, y, 0f);

        // Each frame the card square under the mouse gets pointer enter and exit as that changes.
        public void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                // If several squares contain the point, the last one in Engine.Live's order is
                // taken.
                var under = Engine.Live<CardBarButton>().LastOrDefault(b =>
                    RectTransformUtility.RectangleContainsScreenPoint((RectTransform)b.transform, Input.mousePosition));
                // Transforms are compared, so moving within one square sends nothing; moving off
                // every square sends exit to the old square and sets hovered to null.
                if (under?.transform != hovered)
                {
                    if (hovered != null)
                    {
                        hovered.GetComponent<CardBarButton>().OnPointerExit(new PointerEventData());
                    }

                    hovered = under?.transform;
                    under?.OnPointerEnter(new PointerEventData());
                }

                // Pointer events are sent before the frame ticks, so that frame already sees the
                // new hover.
                Engine.Frame(FrameTime);
            }
        }

        // Presses the topmost button under the mouse on a canvas.
        public string Click()
        {
            // Buttons without a parent Canvas are skipped; OrderBy is stable, so among buttons
            // containing the point the highest sortingOrder wins, with ties going to the later one
            // in Live order.
            var button = Engine.Live<Button>()
                .Where(b => b.GetComponentInParent<Canvas>() != null)
                .OrderBy(b => b.GetComponentInParent<Canvas>().sortingOrder)
                .LastOrDefault(b => RectTransformUtility.RectangleContainsScreenPoint((RectTransform)b.transform, Input.mousePosition));
            button?.onClick.Invoke();
            return button == null ? "nothing to click" : "clicked " + button.name;
        }

        /// <summary>
        /// Only records the flag; it takes effect on the next Menu call through ModOptions.Open.
        /// </summary>
        public void Pause(bool open) => paused = open;

        public List<ModOptions.Page> Menu()
        {
            page = null;
            // Clears the open page and remembers the listed pages for Open.
            return listed = ModOptions.Open(paused);
        }

        public bool Open(string name)
        {
            // Names must match exactly; a page whose buttonAction is null still counts as opened
            // and returns true.
            page = listed.Find(p => p.name == name);
            page?.buttonAction?.Invoke();
            return page != null;
        }

        public string Set(string label, string value)
        {
            // Looks for the first Selectable under the page's menu whose object name equals the
            // label.
            var control = page?.menu.transform.GetComponentsInChildren<Selectable>().FirstOrDefault(c => c.name == label);
            if (control is Toggle toggle)
            {
                // Any value except "on" turns the toggle off, so "set Show yes" gives off; the
                // reply reads isOn back after the set.
                toggle.isOn = value == "on";
                return $"{label} = {(toggle.isOn ? "on" : "off")}";
            }

            if (control is Slider slider)
            {
                // Parsed with the invariant culture, so a decimal point is required. The reply
                // prints slider.value after the slider has applied it, in the 0.## format, so
                // 0.333 reads 0.33.
                slider.value = float.Parse(value, CultureInfo.InvariantCulture);
                return $"{label} = {slider.value:0.##}";
            }

            return "no control " + label;
        }

        public void Back()
        {
            // Presses the Back button at Group/Back under the page's menu, then forgets the page.
            page?.menu.transform.Find("Group/Back").GetComponent<Button>().onClick.Invoke();
            page = null;
        }

        // Every rectangle here lies on a screen-space overlay canvas, so no camera is needed.
        public static Rect ScreenRect(Transform t) => CollapseController.ScreenRect((RectTransform)t, null);

        /// <summary>
        /// Squares come in hierarchy order, which is the order Show prints them in.
        /// </summary>
        public List<Transform> Squares(int player) => Bars[player].GetComponentsInChildren<CardBarButton>().Select(b => b.transform).ToList();

        // The chips lie beside the bars, one a bar in the bars' order.
        public RectTransform Chip(int player) =>
            rowsParent.Cast<Transform>().Where(t => t.name == "CollapseChip").Select(t => (RectTransform)t).ElementAtOrDefault(player);

        public RectTransform Sidebar => (RectTransform)CollapseController.Instance.transform.Find("CardBarCollapseCanvas/Sidebar");

        /// <summary>
        /// Null while the bar has no current card, which is when Show omits the preview line.
        /// </summary>
        public GameObject Preview(int player) => CurrentCard(Bars[player]);

        public string Show()
        {
            var w = new StringWriter();
            // The 0.## format drops trailing zeros, so 1.50 prints as 1.5 and 2.00 as 2.
            w.WriteLine($"settings: CollapseRows={CardBarCollapsePlugin.Collapsed.Value} SidebarWidth={CardBarCollapsePlugin.SidebarWidth.Value:0.##} AnimationSpeed={CardBarCollapsePlugin.AnimSpeed.Value:0.##} ShowCardCount={CardBarCollapsePlugin.ShowCount.Value} CardPreviewSize={CardBarCollapsePlugin.PreviewSize.Value:0.##}");
            for (int i = 0; i < Bars.Count; i++)
            {
                var squares = Squares(i);
                w.WriteLine($"row {i}: cards {string.Join(" ", squares.Select(s => $"{ScreenRect(s)} scale {s.localScale.x:0.##}"))}");
                var chip = Chip(i);
                if (chip != null)
                {
                    w.WriteLine($"  chip {ScreenRect(chip)} scale {chip.localScale.x:0.##} shown={chip.gameObject.activeInHierarchy} text \"{chip.GetComponentInChildren<TMP_Text>(true).text}\" colour {chip.GetComponent<Image>().color}");
                }

                w.WriteLine($"  icons {string.Join(" ", squares.Select(s => s.Find("Icon").localScale.x.ToString("0.##")))}");
                var preview = Preview(i);
                if (preview != null)
                {
                    w.WriteLine($"  preview {preview.name} at {preview.transform.position} scale {preview.transform.localScale.x:0.##}");
                }
            }

            var sidebar = Sidebar;
            // A missing BarShape gives an empty list, so the line reads "0 vertices" and the
            // ranges are left out, because Min and Max would throw on an empty list.
            var mesh = sidebar.GetComponentInChildren<BarShape>(true)?.mesh.positions ?? new List<Vector3>();
            w.WriteLine($"sidebar {ScreenRect(sidebar)} {(sidebar.gameObject.activeInHierarchy ? "shown" : "hidden")}; shape {mesh.Count} vertices"
                + (mesh.Count > 0 ? $" x {mesh.Min(v => v.x):0.##}..{mesh.Max(v => v.x):0.##} y {mesh.Min(v => v.y):0.##}..{mesh.Max(v => v.y):0.##}" : ""));
            if (jeustice)
            {
                w.WriteLine($"language button drawn {JeusticeChaos.LanguageToggle.Draws} times");
            }

            return w.ToString();
        }

        public static string Describe(ModOptions.Page page)
        {
            var w = new StringWriter();
            w.WriteLine("page " + page.name);
            // Walks every MonoBehaviour under the menu in hierarchy order; a text whose parent is
            // a Selectable is skipped, so a toggle's or slider's own label is not printed twice.
            foreach (var part in page.menu.GetComponentsInChildren<MonoBehaviour>())
            {
                if (part is Toggle t)
                {
                    w.WriteLine($"  toggle {t.name} = {(t.isOn ? "on" : "off")}");
                }
                else if (part is Slider s)
                {
                    w.WriteLine($"  slider {s.name} = {s.value:0.##} ({s.minValue:0.##}..{s.maxValue:0.##})");
                }
                else if (part is TMP_Text text && part.transform.parent.GetComponent<Selectable>() == null)
                {
                    w.WriteLine($"  text \"{text.text}\"");
                }
            }

            return w.ToString();
        }

        // Destroys the plugin's object, as when the game closes, and returns the squares' scales.
        public string Unload()
        {
            UnityEngine.Object.Destroy(CollapseController.Instance.gameObject);
            // Unity delays Destroy until the end of the frame, so one frame runs before the
            // squares' scales are read.
            Engine.Frame(FrameTime);
            // Scales of every bar's squares in bar order, joined by spaces, such as "1 1 0.5".
            return string.Join(" ", Bars.SelectMany((b, i) => Squares(i)).Select(s => s.localScale.x.ToString("0.##")));
        }

        // Leaves nothing behind for a host started after this one in the same process.
        public void Dispose()
        {
            Engine.Clear();
            // Removes only the patches registered under CardBarCollapsePlugin.Guid.
            new Harmony(CardBarCollapsePlugin.Guid).UnpatchAll(CardBarCollapsePlugin.Guid);
            Chainloader.PluginInfos.Clear();
            ModOptions.Pages.Clear();
            ModOptions.inPauseMenu = false;
            JeusticeChaos.LanguageToggle.Draws = 0;
            Input.mousePosition = Vector3.zero;
            // Also undoes a screen width that an earlier command or test changed.
            Screen.width = 1920;
        }

        // Plays one command of the example and returns what it printed.
        public string Run(string line)
        {
            // Runs of spaces collapse; an empty line gives a null first word, which falls to the
            // default branch.
            var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (words.FirstOrDefault())
            {
                case "card":
                    // Everything after the player number is the card name, so "card 1 Big Gun"
                    // gives player 1 the card "Big Gun".
                    var card = string.Join(" ", words.Skip(2));
                    AddCard(int.Parse(words[1]), card);
                    return $"player {words[1]} picked {card}";
                case "frames":
                    Frames(int.Parse(words[1]));
                    return $"ran {words[1]} frames";
                case "mouse":
                    Mouse(float.Parse(words[1], CultureInfo.InvariantCulture), float.Parse(words[2], CultureInfo.InvariantCulture));
                    return $"mouse at {words[1]}, {words[2]}";
                case "click":
                    return Click();
                case "menu":
                    return string.Concat(Menu().Select(Describe)).TrimEnd();
                case "open":
                    var name = string.Join(" ", words.Skip(1));
                    return Open(name) ? "opened " + name : "no page " + name;
                case "set":
                    // The label is every word between "set" and the last word, and the value is
                    // the last word: "set Sidebar Width 3" sets "Sidebar Width" to 3. With a bare
                    // "set", Take(-1) yields nothing and the value is "set" itself.
                    return Set(string.Join(" ", words.Skip(1).Take(words.Length - 2)), words.Last());
                case "back":
                    Back();
                    return "back";
                case "pause":
                case "resume":
                    // Pause and resume share one case; the word itself picks the flag and the
                    // reply.
                    Pause(words[0] == "pause");
                    return words[0] == "pause" ? "paused" : "resumed";
                case "show":
                    return Show().TrimEnd();
                default:
                    return "unknown command: " + line;
            }
        }
    }
}
