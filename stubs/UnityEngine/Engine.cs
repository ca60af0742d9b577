// Stand-in for Unity's player loop, screen, input, cameras and canvases (UnityEngine.Time,
// Screen, Input, Camera, Canvas, RenderMode and RectTransformUtility). Engine.Frame is the one
// call that runs a frame; the example and the tests drive it. Nothing is rendered.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class Engine
    {
        // Start, Update, LateUpdate and OnGUI for enabled behaviours on active objects, then the
        // dirty graphics are rebuilt and destroyed objects go.
        public static void Frame(float deltaTime)
        {
            Time.unscaledDeltaTime = deltaTime;
            foreach (var canvas in Live<Canvas>())
            {
                canvas.FitScreen();
            }

            foreach (var b in Live<MonoBehaviour>().Where(b => !b.started))
            {
                b.started = true;
                b.Send("Start");
            }

            foreach (var message in new[] { "Update", "LateUpdate", "OnGUI" })
            {
                foreach (var b in Live<MonoBehaviour>())
                {
                    if (b.started && b.isActiveAndEnabled)
                    {
                        b.Send(message);
                    }
                }
            }

            foreach (var g in Live<Graphic>())
            {
                g.Rebuild();
            }

            Object.DestroyPending();
        }

        // Unloads the whole scene at once; a host that starts again after another uses it.
        public static void Clear()
        {
            foreach (var root in Transform.Roots.ToArray())
            {
                Object.DestroyImmediate(root.gameObject);
            }

            Object.DestroyPending();
        }

        // The enabled behaviours on active objects, in hierarchy order.
        public static List<T> Live<T>() where T : Behaviour =>
            Transform.Roots.ToArray().SelectMany(r => r.GetComponentsInChildren<T>()).Where(b => b.enabled).ToList();
    }

    public static class Time
    {
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Input
    {
        public static Vector3 mousePosition { get; set; }
    }

    // An orthographic camera looking along +z.
    public class Camera : Behaviour
    {
        public float orthographicSize { get; set; } = 5f;
        public float aspect => (float)Screen.width / Screen.height;
        public static Camera main => Engine.Live<Camera>().FirstOrDefault();

        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var c = transform.position;
            float perUnit = Screen.height * 0.5f / orthographicSize;
            return new Vector3(Screen.width * 0.5f + (p.x - c.x) * perUnit, Screen.height * 0.5f + (p.y - c.y) * perUnit, p.z - c.z);
        }

        // z is the distance in front of the camera.
        public Vector3 ScreenToWorldPoint(Vector3 s)
        {
            var c = transform.position;
            float perUnit = Screen.height * 0.5f / orthographicSize;
            return new Vector3(c.x + (s.x - Screen.width * 0.5f) / perUnit, c.y + (s.y - Screen.height * 0.5f) / perUnit, c.z + s.z);
        }
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace,
    }

    public class Canvas : Behaviour
    {
        private float ownScale = 1f;
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public string sortingLayerName { get; set; } = "Default";

        // 1, or what its CanvasScaler gives for this screen.
        public float scaleFactor
        {
            get
            {
                var s = GetComponent<CanvasScaler>();
                if (s == null || !s.enabled || s.uiScaleMode != CanvasScaler.ScaleMode.ScaleWithScreenSize)
                {
                    return ownScale;
                }

                return Mathf.Pow(Screen.width / s.referenceResolution.x, 1f - s.matchWidthOrHeight)
                    * Mathf.Pow(Screen.height / s.referenceResolution.y, s.matchWidthOrHeight);
            }
            set => ownScale = value;
        }

        // A root overlay canvas lies over the screen, so a world unit under it is a screen pixel.
        internal void FitScreen()
        {
            if (renderMode != RenderMode.ScreenSpaceOverlay || (transform.parent != null && transform.parent.GetComponentInParent<Canvas>() != null))
            {
                return;
            }

            var rt = (RectTransform)transform;
            float sf = scaleFactor;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(Screen.width / sf, Screen.height / sf);
            rt.localScale = new Vector3(sf, sf, 1f);
            rt.position = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
        }
    }

    public static class RectTransformUtility
    {
        private static readonly Vector3[] Corners = new Vector3[4];

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) =>
            cam == null ? (Vector2)worldPoint : (Vector2)cam.WorldToScreenPoint(worldPoint);

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam = null)
        {
            rect.GetWorldCorners(Corners);
            var min = WorldToScreenPoint(cam, Corners[0]);
            var max = WorldToScreenPoint(cam, Corners[2]);
            return Rect.MinMaxRect(Mathf.Min(min.x, max.x), Mathf.Min(min.y, max.y), Mathf.Max(min.x, max.x), Mathf.Max(min.y, max.y)).Contains(screenPoint);
        }
    }
}
