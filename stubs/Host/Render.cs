// Stand-in for Unity's textures, immediate-mode GUI, camera and physics. Nothing is rendered:
// GUI keeps each frame's draws for the host to read, and the world is one ground plane.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }

    public enum TextureWrapMode { Repeat, Clamp }

    public enum FilterMode { Point, Bilinear }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        readonly Color32[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }

        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = new Color32(
            Byte(color.r), Byte(color.g), Byte(color.b), Byte(color.a));

        static byte Byte(float value) => (byte)Mathf.RoundToInt(Mathf.Clamp01(value) * 255f);

        public void SetPixels32(Color32[] colors) => colors.CopyTo(pixels, 0);

        // Uploads to the GPU in Unity; the pixels here are already where GetPixels32 reads them.
        public void Apply() { }

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
    }

    public enum EventType { Repaint = 7, Layout = 8 }

    public sealed class Event
    {
        public EventType type;

        public static Event current { get; internal set; }
    }

    public sealed record GUIDraw(Rect Rect, Color Color, Matrix4x4 Matrix, Texture Texture);

    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        // Host side: this frame's draws, in order.
        public static readonly List<GUIDraw> draws = new List<GUIDraw>();

        public static void DrawTexture(Rect position, Texture image) => draws.Add(new GUIDraw(position, color, matrix, image));
    }

    public static class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivot)
        {
            float c = MathF.Cos(angle * Mathf.Deg2Rad), s = MathF.Sin(angle * Mathf.Deg2Rad);
            var turn = new Matrix4x4
            {
                m00 = c, m01 = -s, m03 = pivot.x - c * pivot.x + s * pivot.y,
                m10 = s, m11 = c, m13 = pivot.y - s * pivot.x - c * pivot.y,
            };
            GUI.matrix = turn * GUI.matrix;
        }
    }

    public sealed class Camera : Component
    {
        // A 60 degree field of view; screen points count from the bottom-left corner.
        public Ray ScreenPointToRay(Vector3 position)
        {
            float tan = MathF.Tan(30f * Mathf.Deg2Rad);
            var local = new Vector3(
                (position.x / Screen.width * 2f - 1f) * tan * Screen.width / Screen.height,
                (position.y / Screen.height * 2f - 1f) * tan, 1f);
            return new Ray(transform.position, transform.rotation * local);
        }
    }

    public static class Physics
    {
        // The world is one ground plane, y = 0, on layer 0.
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            float distance = -ray.origin.y / ray.direction.y;
            if ((layerMask & 1) == 0 || !(distance >= 0f && distance <= maxDistance)) return false;
            hitInfo.point = ray.GetPoint(distance);
            return true;
        }
    }
}
