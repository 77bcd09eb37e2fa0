// Stand-in for Unity's scene types that the converter scripts touch (Bounds, Color32, Camera, Light, GraphicsBuffer): data only, nothing is rendered.
using System;

namespace UnityEngine
{
    public struct Bounds
    {
        public Vector3 center, extents;

        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }

        public Vector3 size => extents * 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public void SetMinMax(Vector3 min, Vector3 max) { extents = (max - min) * 0.5f; center = min + extents; }
        public void Encapsulate(Vector3 point) => SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));
        public void Encapsulate(Bounds bounds) { Encapsulate(bounds.center - bounds.extents); Encapsulate(bounds.center + bounds.extents); }
        public override string ToString() => $"Center: {center}, Extents: {extents}";
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color32(Color c) => new Color32(To(c.r), To(c.g), To(c.b), To(c.a));
        static byte To(float f) => (byte)Math.Round(Mathf.Clamp01(f) * 255f);
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Unlike Unity, where both clip planes can be set, these are read-only and fixed at 0.3
        /// and 1000; Light's three properties below are fixed in the same way.
        /// </summary>
        public float nearClipPlane { get; } = 0.3f;
        public float farClipPlane { get; } = 1000f;
    }

    public enum LightType { Spot, Directional, Point }

    public class Light : Behaviour
    {
        public LightType type { get; } = LightType.Point;
        public Color color { get; } = Color.white;
        public float intensity { get; } = 1f;
    }

    public sealed class GraphicsBuffer { }
}
