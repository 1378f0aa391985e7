using UnityEngine;

namespace GarreRel.FateAiming;

/// <summary>
/// Rasterizes a preview of the crosshair and ring with the configured rotation, scale,
/// colors and opacities into a Texture2D, cached by key.
/// </summary>
internal static class ReticlePreview
{
    private const int Size = 160;
    private static string cachedKey;
    private static Texture2D cached;

    internal static Texture2D Render(string key, float rotation, float scale,
        Color crosshair, float crosshairOpacity,
        float ringScale, Color ring, float ringOpacity, float thicknessShare)
    {
        // A hit compares only the key, not the other arguments, so callers must change the key
        // whenever any setting changes or a stale image is returned.
        if (cached != null && cachedKey == key)
            return cached;
        // The previous texture is destroyed before being replaced so each miss does not leave an
        // orphaned texture alive.
        if (cached != null)
            UnityEngine.Object.Destroy(cached);
        cached = Raster(rotation, scale, crosshair, crosshairOpacity,
            ringScale, ring, ringOpacity, thicknessShare);
        cachedKey = key;
        return cached;
    }

    private static Texture2D Raster(float rotation, float scale,
        Color crosshair, float crosshairOpacity,
        float ringScale, Color ring, float ringOpacity, float thicknessShare)
    {
        Texture2D texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear
        };
        Color32[] pixels = new Color32[Size * Size];
        // The centre is 79.5, so pixel centres sit symmetrically around it.
        float center = (Size - 1) / 2f;
        float limit = center - 4f;

        // Scale crosshair and ring down together when either would leave the texture.
        float arm0 = 12f * scale, outer0 = arm0 * ringScale;
        // A bar reaches gap + arm + half its thickness, 0.4 + 1 + 0.125 = 1.525 arms from the
        // centre. Max with 1 keeps the divisor positive at scale 0. For example, scale 10 and
        // ringScale 1.5 give arm0 120 (reaching 183) and outer0 180; limit is 75.5, so fit is about
        // 0.41, giving an arm of about 49.5 and an outer radius of about 74.
        float fit = Mathf.Min(1f, limit / Mathf.Max(arm0 * 1.525f, Mathf.Max(outer0, 1f)));
        float arm = arm0 * fit;
        float outer = outer0 * fit;
        float band = Mathf.Clamp01(thicknessShare) * outer;
        float inner = outer - band;

        float gap = arm * 0.4f;
        float thickness = Mathf.Max(2f, arm / 4f);
        // The angle is negated to rotate each pixel back into the unrotated crosshair frame.
        float sin = Mathf.Sin(-rotation * Mathf.Deg2Rad);
        float cos = Mathf.Cos(-rotation * Mathf.Deg2Rad);
        float crossAlpha = Mathf.Clamp01(crosshairOpacity) * 0.95f;
        float ringAlpha = Mathf.Clamp01(ringOpacity);
        for (int py = 0; py < Size; py++)
        {
            for (int px = 0; px < Size; px++)
            {
                float dx = px - center;
                float dy = py - center;
                float rx = dx * cos - dy * sin;
                float ry = dx * sin + dy * cos;
                float armCoverage = Arms(rx, ry, gap, thickness, arm);
                float distance = Mathf.Sqrt(dx * dx + dy * dy);
                // Both radii get a 1px soft edge; when band is 0, the inner test is dropped and a
                // filled disc is drawn.
                float ringCoverage = Mathf.Clamp01(outer - distance + 0.5f)
                    * (band <= 0f ? 1f : Mathf.Clamp01(distance - inner + 0.5f));
                Color armColor = new Color(crosshair.r, crosshair.g, crosshair.b, armCoverage * crossAlpha);
                Color ringColor = new Color(ring.r, ring.g, ring.b, ringCoverage * ringAlpha);
                // The ring is composited in front of the crosshair.
                pixels[py * Size + px] = Over(ringColor, armColor);
            }
        }
        texture.SetPixels32(pixels);
        texture.Apply();
        return texture;
    }

    // Four bars forming a plus around an open gap, with a square dot in the middle.
    private static float Arms(float x, float y, float gap, float thickness, float arm)
    {
        float half = thickness * 0.5f;
        return Mathf.Max(
            Mathf.Max(
                Mathf.Max(Bar(x, y, gap, gap + arm, -half, half), Bar(x, y, -gap - arm, -gap, -half, half)),
                Mathf.Max(Bar(x, y, -half, half, gap, gap + arm), Bar(x, y, -half, half, -gap - arm, -gap))),
            Bar(x, y, -half, half, -half, half));
    }

    // Distance from a point to a rectangle, as 1px-feathered coverage.
    private static float Bar(float x, float y, float left, float right, float bottom, float top)
    {
        float cx = Mathf.Clamp(x, left, right);
        float cy = Mathf.Clamp(y, bottom, top);
        float dx = x - cx;
        float dy = y - cy;
        return Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
    }

    private static Color32 Over(Color front, Color behind)
    {
        float alpha = front.a + behind.a * (1f - front.a);
        // Near-zero alpha would divide by almost nothing, so transparent black is returned
        // instead.
        if (alpha <= 0.001f)
            return new Color32(0, 0, 0, 0);
        float r = (front.r * front.a + behind.r * behind.a * (1f - front.a)) / alpha;
        float g = (front.g * front.a + behind.g * behind.a * (1f - front.a)) / alpha;
        float b = (front.b * front.a + behind.b * behind.a * (1f - front.a)) / alpha;
        return new Color32(ToByte(r), ToByte(g), ToByte(b), ToByte(alpha));
    }

    private static byte ToByte(float value) => (byte)Mathf.RoundToInt(Mathf.Clamp01(value) * 255f);
}
