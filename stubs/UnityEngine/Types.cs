// Stand-in for the Unity engine's value types, clock, randomness and the components that the plug-in
// and the stand-in game read or write (only the state they use).
using System;

namespace UnityEngine
{
    /// <summary>
    /// Plain value types, a seedable Random and the component state the game reads; most members
    /// only store what is set, and Quaternion has no operations.
    /// </summary>
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new(1f, 1f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public override string ToString() => $"({x:0.##}, {y:0.##}, {z:0.##})";
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new() { w = 1f };
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color clear => new(0f, 0f, 0f, 0f);
    }

    public struct Bounds
    {
        public Vector3 min, max;
        public Bounds(Vector3 min, Vector3 max) { this.min = min; this.max = max; }
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
    }

    public static class Random
    {
        internal static System.Random source = new();
        public static float value => (float)source.NextDouble();
        /// <summary>An int from min (inclusive) to max (exclusive).</summary>
        public static int Range(int min, int max) => max <= min ? min : source.Next(min, max);
        public static void InitState(int seed) => source = new System.Random(seed);
    }

    public static class Time
    {
        /// <summary>Advanced by Engine.Frame; a test may set it.</summary>
        public static float realtimeSinceStartup { get; set; }
        public static float deltaTime { get; internal set; }
    }

    public static class LayerMask
    {
        /// <summary>
        /// Only Default and piece are known here, with piece fixed at 10; Unity reads layer names
        /// from the project's settings.
        /// </summary>
        public static int NameToLayer(string name) => name switch { "Default" => 0, "piece" => 10, _ => -1 };
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public class Rigidbody : Component { }

    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class LODGroup : Component
    {
        public Vector3 localReferencePoint { get; set; }
        /// <summary>
        /// An empty body: Unity recomputes the group's bounds from its renderers, while this stub
        /// does nothing.
        /// </summary>
        public void RecalculateBounds() { }
    }

    public class Light : Behaviour
    {
        public float intensity { get; set; } = 1f;
    }

    public class ParticleSystemForceField : Component
    {
        public float endRange { get; set; }
    }

    public class Texture2D : Object
    {
        private Color[] pixels;
        public int width { get; private set; }
        public int height { get; private set; }
        public Texture2D(int width, int height) => Reinitialize(width, height);
        public void Reinitialize(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color; }
        public Color GetPixel(int x, int y) => pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Reads a PNG: the stand-in keeps only its size, from the IHDR header; the pixels stay blank.
        /// False for anything that is not a PNG.
        /// </summary>
        public static bool LoadImage(this Texture2D texture, byte[] data)
        {
            if (data == null || data.Length < 24 || data[0] != 0x89 || data[1] != (byte)'P' || data[12] != (byte)'I' || data[15] != (byte)'R')
                return false;
            int width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            int height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            if (width <= 0 || height <= 0 || width > 8192 || height > 8192)
                return false;
            texture.Reinitialize(width, height);
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture, name = texture.name };
    }
}
