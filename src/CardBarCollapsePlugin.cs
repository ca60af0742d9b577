/*
 * Loads the plugin and wires its parts together. Awake binds five settings and creates a
 * scene-surviving object carrying CollapseController. It then applies this assembly's Harmony
 * patches and hooks mod-options registration through CardBarPatchMenu.Install, and when the plugin
 * under JeusticeGuid is loaded it also stops that plugin's OnGUI from running. Start registers
 * this plugin's mod-options page. The page's widgets write the same static ConfigEntry fields that
 * other classes read, such as PreviewSize in CardPreview, and its open and build steps hand over
 * to CardBarPatchMenu.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnboundLib;
using UnboundLib.Utils.UI;

namespace CardBarCollapse
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("com.willis.rounds.unbound", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(JeusticeGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInProcess("Rounds.exe")]
    public class CardBarCollapsePlugin : BaseUnityPlugin
    {
        public const string Guid = "com.bravilin.rounds.cardbarcollapse";
        public const string Name = "CardBarCollapse";
        public const string Version = "1.3.0";

        /// <summary>
        /// Static so the patches and the controller can read the settings without a plugin
        /// reference; they stay null until Awake has bound them.
        /// </summary>
        internal static ConfigEntry<bool> Collapsed;
        internal static ConfigEntry<float> SidebarWidth;
        internal static ConfigEntry<float> AnimSpeed;
        internal static ConfigEntry<bool> ShowCount;
        internal static ConfigEntry<float> PreviewSize;
        internal const string JeusticeGuid = "com.jeustice.rounds.chaos";

        private void Awake()
        {
            Collapsed = Config.Bind("State", "CollapseRows", true, "Card rows are collapsed into player-colored boxes (click the sidebar beside the rows to switch).");
            // Only this entry gets a range from BepInEx; AnimSpeed and PreviewSize accept any
            // value from the config file, and CardPreview clamps PreviewSize to 0.3..3 itself.
            SidebarWidth = Config.Bind("General", "SidebarWidth", 1.0f, new ConfigDescription("Width of the sidebar beside the card rows (1 = normal).", new AcceptableValueRange<float>(0.5f, 2.0f)));
            AnimSpeed = Config.Bind("General", "AnimationSpeed", 1.0f, "Open/close animation speed multiplier.");
            ShowCount = Config.Bind("General", "ShowCardCount", true, "Show the number of cards on each collapsed box.");
            PreviewSize = Config.Bind("General", "CardPreviewSize", 1.0f, "Size of the card that pops up when you hover a card square (1 = the game's normal size).");

            GameObject host = new GameObject(Name);
            // Kept across scene loads, so the controller lives for the whole session rather than
            // for one scene.
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.AddComponent<CollapseController>();

            var harmony = new Harmony(Guid);
            // PatchAll applies the attribute patches in this assembly, such as the card-square
            // hover prefixes. Install follows while Awake is still running, because only menu
            // registrations made after its hook is in place can be caught.
            harmony.PatchAll();
            CardBarPatchMenu.Install(harmony);

            if (Chainloader.PluginInfos.ContainsKey(JeusticeGuid))
            {
                // Hide Jeustice Chaos's language button by skipping its OnGUI.
                try
                {
                    var t = AccessTools.TypeByName("JeusticeChaos.LanguageToggle");
                    var m = AccessTools.Method(t, "OnGUI");
                    if (m != null)
                    {
                        // A Harmony prefix that returns false skips the original method, so that
                        // OnGUI body never runs.
                        harmony.Patch(m, prefix: new HarmonyMethod(typeof(CardBarCollapsePlugin), nameof(LanguageButtonPrefix)));
                        Logger.LogInfo("Jeustice Chaos found: language button hook installed.");
                    }
                    else Logger.LogInfo("Jeustice Chaos found, but its language button code was not where expected.");
                }
                catch (Exception e) { Logger.LogWarning("Jeustice Chaos language button hook failed: " + e.Message); }
            }
            Logger.LogInfo($"{Name} {Version} loaded.");
        }

        // The language button is never drawn.
        private static bool LanguageButtonPrefix() => false;

        private void Start()
        {
            // Opening the page calls CardBarPatchMenu.Opened; building it adds this plugin's own
            // controls first and then lets AddTo append the caught page's controls below them.
            Unbound.RegisterMenu(Name, () => CardBarPatchMenu.Opened(), delegate (GameObject menu)
            {
                MenuHandler.CreateText(Name, menu, out TextMeshProUGUI _, 60);
                MenuHandler.CreateText(" ", menu, out TextMeshProUGUI _, 20);
                MenuHandler.CreateToggle(Collapsed.Value, "Collapsed", menu, (bool v) => { Collapsed.Value = v; }, 30);
                MenuHandler.CreateToggle(ShowCount.Value, "Show Card Count On Boxes", menu, (bool v) => { ShowCount.Value = v; }, 30);
                MenuHandler.CreateSlider("Sidebar Width", menu, 30, 0.5f, 2.0f, SidebarWidth.Value, (float v) => { SidebarWidth.Value = v; }, out Slider _);
                // The slider alone limits animation speed to 0.25..3; Sidebar Width's slider
                // matches its config range.
                MenuHandler.CreateSlider("Animation Speed", menu, 30, 0.25f, 3.0f, AnimSpeed.Value, (float v) => { AnimSpeed.Value = v; }, out Slider _);
                MenuHandler.CreateSlider("Card Preview Size", menu, 30, 0.5f, 2.0f, PreviewSize.Value, (float v) => { PreviewSize.Value = v; }, out Slider _);
                CardBarPatchMenu.AddTo(menu);
            }, null, true);
        }
    }
}
