// Stand-in for Unity's mesh, material, renderer, physics and UI-rect types that the converter scripts call: they hold data; nothing is drawn, and with no physics engine a ray hits nothing.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        Vector3[] _normals = new Vector3[0];
        // Like the engine, a mesh without normals gives an empty array.
        public Vector3[] normals { get => _normals; set => _normals = value ?? new Vector3[0]; }
        public int[] triangles { get; set; } = new int[0];
        public Bounds bounds { get; set; }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public partial class Material : Object
    {
        readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

        public Material() { }

        public Material(Material source)
        {
            name = source.name;
            color = source.color;
            foreach (var p in source._properties) _properties[p.Key] = p.Value;
        }

        /// <summary>
        /// Only names given to SetColor or SetFloat count here, unlike Unity, which answers from
        /// the shader.
        /// </summary>
        public bool HasProperty(string nameID) => _properties.ContainsKey(nameID);
        public void SetColor(string nameID, Color value) => _properties[nameID] = value;
        public void SetFloat(string nameID, float value) => _properties[nameID] = value;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool receiveShadows { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public Rendering.LightProbeUsage lightProbeUsage { get; set; }
        public Rendering.ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public Material[] materials { get; set; } = new Material[0];
        public Material material { get => materials.FirstOrDefault(); set => materials = new[] { value }; }

        // The mesh's box carried into world space.
        public Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = mesh.bounds, world = new Bounds(transform.TransformPoint(local.min), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    world.Encapsulate(transform.TransformPoint(new Vector3((i & 1) == 0 ? local.min.x : local.max.x, (i & 2) == 0 ? local.min.y : local.max.y, (i & 4) == 0 ? local.min.z : local.max.z)));
                return world;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MeshCollider : Collider
    {
        /// <summary>
        /// Always null here, unlike Unity, where it can be set.
        /// </summary>
        public Mesh sharedMesh { get; }
    }

    public struct RaycastHit
    {
        public Collider collider { get; }
    }

    public struct LayerMask
    {
        static readonly List<string> layers = new List<string> { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames)
            {
                // An unknown name is added and takes the next bit, so the first gives 1 << 6 = 64,
                // unlike Unity, which leaves undefined names out.
                if (!layers.Contains(n)) layers.Add(n);
                mask |= 1 << layers.IndexOf(n);
            }
            return mask;
        }
    }

    public static class Physics
    {
        // No physics engine stands in here: a ray hits nothing.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            return false;
        }
    }

    public struct Rect
    {
        public float width;
    }

    public partial class RectTransform
    {
        /// <summary>
        /// Every rect is 100 wide here, unlike Unity, where it follows the RectTransform's size.
        /// </summary>
        public Rect rect { get; } = new Rect { width = 100 };
        public Vector2 anchoredPosition { get; set; }
    }

    public partial struct Vector2
    {
        public static float Distance(Vector2 a, Vector2 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));
    }

    public partial struct Color
    {
        public static Color operator *(Color c, float f) => new Color(c.r * f, c.g * f, c.b * f, c.a * f);
    }

    public static partial class Mathf
    {
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
    }

    public partial class Object
    {
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false) => Destroy(obj);
        public static T[] FindObjectsOfType<T>() where T : Object => Engine.objects.SelectMany(g => g.components).OfType<T>().ToArray();
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off }
    public enum LightProbeUsage { Off }
    public enum ReflectionProbeUsage { Off }
}
