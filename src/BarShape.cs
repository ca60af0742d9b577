using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace CardBarCollapse
{
    /// <summary>
    /// The sidebar's drawn shape: a rounded bar in the card square's own layers, drawn leftwards
    /// from x = 0 and centred on y = 0, whose left edge bends outward beside each raised row.
    /// </summary>
    internal class BarShape : MaskableGraphic
    {
        /// <summary>
        /// One row's span, its centre measured from the bar's vertical middle, and how far the bar
        /// bends outward (left) over it, in canvas units.
        /// </summary>
        internal struct Bend
        {
            public float centre;
            public float half;
            public float amount;
        }

        private const int CornerSteps = 6;
        private const int Slices = 24;
        private readonly List<Color> layers = new List<Color>();
        private readonly List<Bend> bends = new List<Bend>();
        private float expand;
        private float inner;
        private float height;
        private float radius;
        private float edge;
        private float glow;
        private float alpha = 1f;

        // The square's drawn layers, back first.
        internal void SetLayers(List<Color> colors)
        {
            layers.Clear();
            layers.AddRange(colors);
            SetVerticesDirty();
        }

        internal void Set(float expand, float inner, float height, float radius, float edge, List<Bend> bends, float glow, float alpha)
        {
            // Called every frame, so the mesh is rebuilt only when something changed.
            if (expand == this.expand && inner == this.inner && height == this.height && radius == this.radius
                && edge == this.edge && glow == this.glow && alpha == this.alpha && bends.SequenceEqual(this.bends))
            {
                return;
            }

            this.expand = expand;
            this.inner = inner;
            this.height = height;
            this.radius = radius;
            this.edge = edge;
            this.glow = glow;
            this.alpha = alpha;
            this.bends.Clear();
            this.bends.AddRange(bends);
            SetVerticesDirty();
        }

        // How far the left edge moves out at y: the full amount over a bend's span, easing to
        // nothing over half a span beyond it, so the arm never steps.
        private float Bulge(float y)
        {
            float most = 0f;
            foreach (var b in bends)
            {
                float ease = Mathf.Max(b.half * 0.5f, 0.01f);
                float s = Mathf.Clamp01(1f - (Mathf.Abs(y - b.centre) - b.half) / ease);
                most = Mathf.Max(most, b.amount * s * s * (3f - 2f * s));
            }

            return most;
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            float width = inner + expand;
            float r = Mathf.Max(0f, Mathf.Min(radius, Mathf.Min(width, height) * 0.5f));
            for (int i = 0; i < layers.Count; i++)
            {
                // Each later layer sits one rim inside the one before, so the square's design
                // shows around it.
                float inset = i * edge;
                float top = height * 0.5f - inset;
                float bottom = -top;
                float right = -inset;
                float ri = Mathf.Max(0f, r - inset);
                if (top <= bottom || width - 2f * inset <= 0f)
                {
                    break;
                }

                var c = Color.Lerp(layers[i], Color.white, glow);
                c.a = layers[i].a * alpha;

                // Rows down the bar: the corner arcs, even steps between them, and each bend's
                // ends and centre, so the full bend is always reached.
                var ys = new List<float>();
                for (int k = 0; k <= CornerSteps; k++)
                {
                    float arc = ri * Mathf.Sin(k * Mathf.PI * 0.5f / CornerSteps);
                    ys.Add(top - ri + arc);
                    ys.Add(bottom + ri - arc);
                }

                for (int k = 1; k < Slices; k++)
                {
                    ys.Add(bottom + ri + (top - bottom - 2f * ri) * k / Slices);
                }

                foreach (var b in bends)
                {
                    ys.Add(b.centre - b.half);
                    ys.Add(b.centre);
                    ys.Add(b.centre + b.half);
                }

                int first = vh.currentVertCount;
                foreach (float y in ys.Select(y => Mathf.Clamp(y, bottom, top)).Distinct().OrderBy(y => y))
                {
                    // Inside a corner both edges draw in along the arc.
                    float dy = Mathf.Max(0f, Mathf.Max(y - (top - ri), bottom + ri - y));
                    float cut = ri - Mathf.Sqrt(Mathf.Max(0f, ri * ri - dy * dy));
                    float left = -width + inset - Bulge(y) + cut;
                    int v = vh.currentVertCount;
                    vh.AddVert(new Vector3(left, y, 0f), c, Vector2.zero);
                    vh.AddVert(new Vector3(right - cut, y, 0f), c, Vector2.zero);
                    if (v > first)
                    {
                        vh.AddTriangle(v - 2, v - 1, v + 1);
                        vh.AddTriangle(v - 2, v + 1, v);
                    }
                }
            }
        }
    }
}
