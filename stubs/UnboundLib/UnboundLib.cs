// Stand-in for UnboundLib, the game's mod library: its own plugin, the Mod Options pages that
// mods register (listed from the main menu, or from the pause menu when a page allows it), the
// menu controls that pages are built from, the player colour id and the players' skin colours.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using TMPro;
using UnboundLib.Utils.UI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnboundLib
{
    [BepInPlugin("com.willis.rounds.unbound", "UnboundLib", "3.2.0")]
    public class Unbound : BaseUnityPlugin
    {
        public static void RegisterMenu(string name, UnityAction buttonAction, Action<GameObject> guiAction, GameObject menu = null, bool showInPauseMenu = false)
        {
            ModOptions.RegisterMenu(name, buttonAction, guiAction, menu, showInPauseMenu);
        }
    }
}

namespace UnboundLib.Extensions
{
    public static class PlayerExtensions
    {
        // Without extra colours, a player's colour id is its id.
        public static int colorID(this Player player) => player.playerID;
    }
}

namespace UnboundLib.Utils
{
    public static class ExtraPlayerSkins
    {
        // Hues a golden-ratio step apart, so that neighbouring ids differ.
        public static PlayerSkin GetPlayerSkinColors(int colorID)
        {
            float h = colorID * 0.618034f % 1f * 6f;
            float x = 1f - Mathf.Abs(h % 2f - 1f);
            var c = h < 1f ? new Color(1f, x, 0f) : h < 2f ? new Color(x, 1f, 0f) : h < 3f ? new Color(0f, 1f, x)
                : h < 4f ? new Color(0f, x, 1f) : h < 5f ? new Color(x, 0f, 1f) : new Color(1f, 0f, x);
            return new PlayerSkin { color = c };
        }
    }
}

namespace UnboundLib.Utils.UI
{
    public class ModOptions
    {
        // True while Mod Options is opened from the pause menu.
        public static bool inPauseMenu;

        public static readonly List<Page> Pages = new List<Page>();
        private static GameObject shown;

        public class Page
        {
            public string name;
            public UnityAction buttonAction;
            public Action<GameObject> guiAction;
            public bool showInPauseMenu;
            public GameObject menu;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RegisterMenu(string name, UnityAction buttonAction, Action<GameObject> guiAction, GameObject menu = null, bool showInPauseMenu = false)
        {
            Pages.Add(new Page { name = name, buttonAction = buttonAction, guiAction = guiAction, showInPauseMenu = showInPauseMenu });
        }

        // Builds the listed pages: each an object with a GoBack and a "Group" holding a "Back"
        // button, handed to the page's builder. From the pause menu they lie under "EscapeMenu".
        public static List<Page> Open(bool fromPauseMenu)
        {
            inPauseMenu = fromPauseMenu;
            UnityEngine.Object.Destroy(shown);
            shown = new GameObject(fromPauseMenu ? "EscapeMenu" : "MainMenu");
            var listed = Pages.FindAll(p => p.showInPauseMenu || !fromPauseMenu);
            foreach (var page in listed)
            {
                page.menu = new GameObject(page.name);
                page.menu.transform.SetParent(shown.transform, false);
                var back = page.menu.AddComponent<GoBack>();
                var group = new GameObject("Group");
                group.transform.SetParent(page.menu.transform, false);
                var button = new GameObject("Back", typeof(Button));
                button.transform.SetParent(group.transform, false);
                button.GetComponent<Button>().onClick.AddListener(back.goBackEvent.Invoke);
                page.guiAction?.Invoke(page.menu);
            }

            return listed;
        }
    }

    public static class MenuHandler
    {
        public static GameObject CreateText(string text, GameObject parent, out TextMeshProUGUI uGUI, int fontSize = 60)
        {
            var go = new GameObject("Text", typeof(TextMeshProUGUI));
            go.transform.SetParent(parent.transform, false);
            uGUI = go.GetComponent<TextMeshProUGUI>();
            uGUI.text = text;
            uGUI.fontSize = fontSize;
            return go;
        }

        public static GameObject CreateToggle(bool value, string text, GameObject parent, UnityAction<bool> onValueChangedAction = null, int fontSize = 60)
        {
            var toggle = Control<Toggle>(text, parent, fontSize);
            toggle.isOn = value;
            toggle.onValueChanged.AddListener(onValueChangedAction);
            return toggle.gameObject;
        }

        public static GameObject CreateSlider(string text, GameObject parent, int fontSize, float minValue, float maxValue, float defaultValue, UnityAction<float> onValueChangedAction, out Slider slider)
        {
            slider = Control<Slider>(text, parent, fontSize);
            slider.minValue = minValue;
            slider.maxValue = maxValue;
            slider.value = defaultValue;
            slider.onValueChanged.AddListener(onValueChangedAction);
            return slider.gameObject;
        }

        // A control with its label under parent.
        private static T Control<T>(string text, GameObject parent, int fontSize) where T : Component
        {
            var go = new GameObject(text, typeof(T));
            go.transform.SetParent(parent.transform, false);
            CreateText(text, go, out _, fontSize);
            return go.GetComponent<T>();
        }
    }
}
