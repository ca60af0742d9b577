// Stand-ins for two other mods that the plugin works with: Card Bar Patch, which registers its own
// Mod Options page, and Jeustice Chaos, which draws a language button in OnGUI.
using BepInEx;
using TMPro;
using UnboundLib;
using UnboundLib.Utils.UI;
using UnityEngine;
using UnityEngine.UI;

namespace CardBarPatch
{
    [BepInPlugin("cardbarpatch.standin", "Card Bar Patch", "1.0.0")]
    public class CardBarPatchPlugin : BaseUnityPlugin
    {
        private float size = 1f;
        private bool hideKey = true;

        private void Start()
        {
            Unbound.RegisterMenu("Card Bar Patch", () => Logger.LogInfo("previewing the card bar"), menu =>
            {
                MenuHandler.CreateText("Card Bar Patch", menu, out TextMeshProUGUI _, 60);
                MenuHandler.CreateToggle(hideKey, "Hide Key", menu, v => hideKey = v, 30);
                MenuHandler.CreateSlider("Bar Size", menu, 30, 0.5f, 2f, size, v => size = v, out Slider _);
            });
        }
    }
}

namespace JeusticeChaos
{
    [BepInPlugin("com.jeustice.rounds.chaos", "Jeustice Chaos", "1.0.0")]
    public class JeusticeChaosPlugin : BaseUnityPlugin
    {
        private void Awake() => gameObject.AddComponent<LanguageToggle>();
    }

    public class LanguageToggle : MonoBehaviour
    {
        // How often the language button was drawn.
        public static int Draws;

        private void OnGUI() => Draws++;
    }
}
