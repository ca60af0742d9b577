/*
 * Intercepts mod-options registration so the page named PageName does not get its own entry.
 * Install patches RegisterMenu with Catch, which stores that page's open and build callbacks.
 * Later, this plugin's page calls Opened when it is opened and AddTo while it is being built. Both
 * replay the stored callbacks only outside the pause menu, so the caught controls appear under
 * this plugin's heading. Previewing turns true in Opened and false on a back action from the built
 * menu, for other code to read.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnboundLib.Utils.UI;

namespace CardBarCollapse
{
    // Card Bar Patch's mod-options page is caught when it registers and is shown on this
    // plugin's page instead, but only outside the pause menu. It is found by the page's name.
    internal static class CardBarPatchMenu
    {
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("CardBarCollapse.Menu");
        private const string PageName = "Card Bar Patch";

        private static UnityEngine.Events.UnityAction openAction;
        private static Action<GameObject> buildAction;
        private static FieldInfo inPauseMenu;
        internal static bool Previewing;

        internal static void Install(Harmony harmony)
        {
            try
            {
                var api = AccessTools.TypeByName("UnboundLib.Utils.UI.ModOptions");
                var register = AccessTools.Method(api, "RegisterMenu");
                // Cached for InPauseMenu; if the field is absent it stays null and the
                // running-game fallback is used instead.
                inPauseMenu = AccessTools.Field(api, "inPauseMenu");
                if (register != null)
                    harmony.Patch(register, prefix: new HarmonyMethod(typeof(CardBarPatchMenu), nameof(Catch)));
            }
            catch (Exception e) { Log.LogWarning("Could not move Card Bar Patch's settings: " + e.Message); }
        }

        private static bool Catch(string name, UnityEngine.Events.UnityAction buttonAction, Action<GameObject> guiAction)
        {
            // Harmony binds these parameters by name to RegisterMenu's arguments; any other page,
            // or one without a build callback, registers normally.
            if (name != PageName || guiAction == null) return true;
            openAction = buttonAction;
            buildAction = guiAction;
            Log.LogInfo("Card Bar Patch's settings are on CardBarCollapse's page in Mod Options.");
            // Skipping the original keeps the page out of the menu list; a second registration
            // under this name would replace the stored callbacks.
            return false;
        }

        // Read from the mod options when possible, otherwise from whether a game is running.
        private static bool InPauseMenu()
        {
            try
            {
                if (inPauseMenu != null) return (bool)inPauseMenu.GetValue(null);
            }
            catch { }
            // Reached when the field is missing or when reading or casting it throws.
            return GameManager.instance != null && GameManager.instance.isPlaying;
        }

        private static bool UnderPauseMenu(Transform t)
        {
            while (t != null)
            {
                // The menu object itself counts, then each parent up to the root.
                if (t.name == "EscapeMenu") return true;
                t = t.parent;
            }
            return false;
        }

        internal static void Opened()
        {
            if (openAction == null || InPauseMenu()) return;
            Previewing = true;
            try { openAction(); }
            catch (Exception e) { Log.LogWarning("Card Bar Patch's preview failed: " + e.Message); }
        }

        internal static void AddTo(GameObject menu)
        {
            if (buildAction == null || UnderPauseMenu(menu.transform)) return;
            MenuHandler.CreateText(" ", menu, out TextMeshProUGUI _, 30);
            MenuHandler.CreateText(PageName, menu, out TextMeshProUGUI _, 50);
            MenuHandler.CreateText("the card bar's hide key, position, size, spacing and opacity", menu, out TextMeshProUGUI _, 20);
            try { buildAction(menu); }
            catch (Exception e) { Log.LogWarning("Could not add Card Bar Patch's settings: " + e); }

            var back = menu.GetComponentInChildren<GoBack>(true);
            // Clearing Previewing from both the GoBack event and the Back button means leaving by
            // either path ends the preview state.
            if (back != null) back.goBackEvent.AddListener(delegate { Previewing = false; });
            var backButton = menu.transform.Find("Group/Back");
            var button = backButton != null ? backButton.GetComponent<Button>() : null;
            if (button != null) button.onClick.AddListener(delegate { Previewing = false; });
        }
    }
}
