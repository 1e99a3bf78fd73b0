/*
 * Supplies a fixed set of twenty built-in chat stickers: it resolves ids without regard to case
 * into items with display labels and error text, and renders each sticker on demand as a 192-pixel
 * RGBA PNG. Png looks the id up through TryGet. Draw then paints shapes onto a Canvas with
 * anti-aliased fill and stroke helpers whose coordinates are fractions of the canvas side.
 * EncodePng packs the pixels into a zlib-compressed PNG made of CRC-checked chunks. Encoded images
 * are kept in a shared cache guarded by a lock, so each sticker is drawn at most once per process.
 */
using System.IO.Compression;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VelnoZo.Core;

public static class FriendChatSticker
{
    /// <summary>
    /// Immutable pair of a canonical lower-case id and the label text that LabelOf returns; the id
    /// is used for lookup and to choose the drawing in Draw.
    /// </summary>
    public sealed class Item
    {
        public Item(string id, string label)
        {
            Id = id;
            Label = label;
        }

        public string Id { get; }
        public string Label { get; }
    }

    public const string KindSticker = "sticker";
    public const string SendAction = "表情";
    public const string Preview = "表情";
    public const string Missing = "没有这个表情";
    /// <summary>
    /// Side length in pixels of both the Canvas and the encoded image; every drawing coordinate is
    /// multiplied by this value, so .5f lands at pixel 96.
    /// </summary>
    public const int PixelSize = 192;
    public const int DisplaySize = 96;

    /// <summary>
    /// Static initializers run in textual order, so this list must stay above ById, which is built
    /// from it; the order here is the order callers see when listing stickers.
    /// </summary>
    public static IReadOnlyList<Item> All { get; } =
    [
        new Item("smile", "微笑"), new Item("laugh", "大笑"), new Item("wink", "眨眼"), new Item("love", "喜欢"),
        new Item("kiss", "亲亲"), new Item("sad", "难过"), new Item("cry", "哭"), new Item("angry", "生气"),
        new Item("shock", "惊讶"), new Item("think", "思考"), new Item("cool", "酷"), new Item("sleepy", "困"),
        new Item("thumb", "赞"), new Item("clap", "鼓掌"), new Item("wave", "打招呼"), new Item("ok", "好的"),
        new Item("heart", "爱心"), new Item("party", "庆祝"), new Item("yes", "对"), new Item("no", "不对")
    ];

    /// <summary>
    /// ToDictionary throws on duplicate keys, and with the case-insensitive comparer two ids that
    /// differ only in case also collide, which would make the type fail to initialize.
    /// </summary>
    private static readonly Dictionary<string, Item> ById = All.ToDictionary(item => item.Id, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by canonical id; it is only read or written inside the lock in Png, because Dictionary
    /// does not support concurrent writers.
    /// </summary>
    private static readonly Dictionary<string, byte[]> PngCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// True when the trimmed kind equals the sticker kind in any letter case, so " Sticker "
    /// matches; a null kind is treated as empty and yields false.
    /// </summary>
    public static bool IsSticker(string kind)
        => string.Equals(NormalizeId(kind), KindSticker, StringComparison.Ordinal)
           || string.Equals((kind ?? "").Trim(), KindSticker, StringComparison.OrdinalIgnoreCase);

    public static bool IsKnown(string id)
        => TryGet(id, out Item? item);

    /// <summary>
    /// Validates a user-supplied id. On success it returns null and outputs the canonical id, so "
    /// Smile " gives "smile"; on failure it returns the Missing message and leaves stickerId empty.
    /// </summary>
    public static string? CheckId(string id, out string stickerId)
    {
        stickerId = "";
        if (!TryGet(id, out Item? item) || item is null)
            return Missing;
        stickerId = item.Id;
        return null;
    }

    /// <summary>
    /// Unknown, empty or null ids fall back to the generic Preview text rather than failing.
    /// </summary>
    public static string LabelOf(string id)
        => TryGet(id, out Item? item) && item is not null ? item.Label : Preview;

    public static string DisplayBody(string id)
        => LabelOf(id);

    /// <summary>
    /// Returns an empty array for an unknown id, and that result is not cached. A known id is drawn
    /// and encoded on its first request while the lock is held, so concurrent first calls for the
    /// same id encode only once; later calls return the same array instance from the cache.
    /// </summary>
    public static byte[] Png(string id)
    {
        if (!TryGet(id, out Item? item) || item is null)
            return Array.Empty<byte>();
        lock (PngCache)
        {
            if (PngCache.TryGetValue(item.Id, out byte[]? cached))
                return cached;
            byte[] encoded = EncodePng(Draw(item.Id));
            PngCache[item.Id] = encoded;
            return encoded;
        }
    }

    /// <summary>
    /// Null becomes empty and surrounding whitespace is removed before the lookup; an empty result
    /// short-circuits to false with item left null.
    /// </summary>
    private static bool TryGet(string id, out Item? item)
    {
        item = null;
        string normalized = (id ?? "").Trim().ToLowerInvariant();
        return normalized.Length > 0 && ById.TryGetValue(normalized, out item);
    }

    private static string NormalizeId(string kind)
        => (kind ?? "").Trim().ToLowerInvariant();

    /// <summary>
    /// Starts from a fully transparent canvas and paints shapes in order. Each shape is blended
    /// over the ones before it, so later calls sit on top, as with the pupils on the white eyes of
    /// shock. An id with no case leaves the canvas transparent.
    /// </summary>
    private static uint[] Draw(string id)
    {
        var canvas = new Canvas(PixelSize);
        switch (id)
        {
            case "smile":
                DrawFace(canvas, Color(0xFF, 0xD5, 0x6A));
                DrawEyes(canvas, .36f, .42f, .045f);
                // Angles are measured with y growing downward, so 90 degrees points straight down
                // and the 28 to 152 span draws the lower part of the circle, a smile below the
                // arc's center.
                StrokeArc(canvas, .5f, .48f, .22f, 28, 152, .045f, Ink());
                break;
            case "laugh":
                DrawFace(canvas, Color(0xFF, 0xD5, 0x6A));
                // The 200 to 340 span is the upper part of a small circle, which gives a
                // closed-eye arc.
                StrokeArc(canvas, .36f, .44f, .08f, 200, 340, .036f, Ink());
                StrokeArc(canvas, .64f, .44f, .08f, 200, 340, .036f, Ink());
                FillEllipse(canvas, .5f, .62f, .16f, .11f, Color(0x3A, 0x2E, 0x28));
                FillEllipse(canvas, .5f, .66f, .1f, .06f, Color(0xE8, 0x7A, 0x7A));
                break;
            case "wink":
                DrawFace(canvas, Color(0xFF, 0xD5, 0x6A));
                FillCircle(canvas, .36f, .42f, .045f, Ink());
                StrokeArc(canvas, .64f, .44f, .08f, 200, 340, .036f, Ink());
                StrokeArc(canvas, .5f, .48f, .22f, 28, 152, .045f, Ink());
                break;
            case "love":
                DrawFace(canvas, Color(0xFF, 0xD5, 0x6A));
                DrawHeart(canvas, .36f, .42f, .1f, Color(0xE8, 0x5D, 0x6C));
                DrawHeart(canvas, .64f, .42f, .1f, Color(0xE8, 0x5D, 0x6C));
                StrokeArc(canvas, .5f, .5f, .2f, 28, 152, .045f, Ink());
                break;
            case "kiss":
                DrawFace(canvas, Color(0xFF, 0xD5, 0x6A));
                StrokeArc(canvas, .36f, .44f, .08f, 200, 340, .036f, Ink());
                StrokeArc(canvas, .64f, .44f, .08f, 200, 340, .036f, Ink());
                DrawHeart(canvas, .5f, .62f, .09f, Color(0xE8, 0x5D, 0x6C));
                break;
            case "sad":
                DrawFace(canvas, Color(0x8F, 0xB3, 0xD9));
                DrawEyes(canvas, .36f, .44f, .042f);
                // The center is placed low at .76 and only the upper 208 to 332 span is drawn, so
                // the curve bends down at its ends, a frown.
                StrokeArc(canvas, .5f, .76f, .2f, 208, 332, .045f, Ink());
                break;
            case "cry":
                DrawFace(canvas, Color(0x7B, 0xA3, 0xD0));
                DrawEyes(canvas, .36f, .42f, .042f);
                StrokeArc(canvas, .5f, .76f, .2f, 208, 332, .045f, Ink());
                FillEllipse(canvas, .34f, .58f, .035f, .08f, Color(0x6A, 0xB0, 0xE8));
                FillEllipse(canvas, .66f, .58f, .035f, .08f, Color(0x6A, 0xB0, 0xE8));
                break;
            case "angry":
                DrawFace(canvas, Color(0xF0, 0x8A, 0x6B));
                DrawEyes(canvas, .36f, .46f, .042f);
                StrokeLine(canvas, .24f, .32f, .44f, .4f, .04f, Ink());
                StrokeLine(canvas, .76f, .32f, .56f, .4f, .04f, Ink());
                StrokeArc(canvas, .5f, .76f, .18f, 208, 332, .045f, Ink());
                break;
            case "shock":
                DrawFace(canvas, Color(0xF5, 0xE6, 0xC8));
                FillCircle(canvas, .36f, .42f, .08f, Color(0xFF, 0xFF, 0xFF));
                FillCircle(canvas, .64f, .42f, .08f, Color(0xFF, 0xFF, 0xFF));
                FillCircle(canvas, .36f, .42f, .045f, Ink());
                FillCircle(canvas, .64f, .42f, .045f, Ink());
                FillEllipse(canvas, .5f, .64f, .07f, .09f, Ink());
                break;
            case "think":
                DrawFace(canvas, Color(0xC5, 0xB4, 0xE3));
                DrawEyes(canvas, .36f, .42f, .042f);
                FillEllipse(canvas, .5f, .62f, .06f, .035f, Ink());
                FillCircle(canvas, .78f, .78f, .055f, Color(0xFF, 0xFF, 0xFF));
                FillCircle(canvas, .86f, .86f, .032f, Color(0xFF, 0xFF, 0xFF));
                FillCircle(canvas, .76f, .76f, .012f, Ink());
                FillCircle(canvas, .8f, .78f, .012f, Ink());
                FillCircle(canvas, .78f, .8f, .012f, Ink());
                break;
            case "cool":
                DrawFace(canvas, Color(0x5B, 0x6B, 0x7A));
                FillRound(canvas, .22f, .34f, .26f, .18f, .08f, Color(0x1A, 0x1A, 0x1A));
                FillRound(canvas, .52f, .34f, .26f, .18f, .08f, Color(0x1A, 0x1A, 0x1A));
                FillRound(canvas, .44f, .4f, .12f, .05f, .02f, Color(0x1A, 0x1A, 0x1A));
                StrokeArc(canvas, .5f, .5f, .2f, 28, 152, .04f, Color(0xFF, 0xFF, 0xFF));
                break;
            case "sleepy":
                DrawFace(canvas, Color(0xC9, 0xB8, 0xD4));
                StrokeArc(canvas, .36f, .44f, .08f, 200, 340, .036f, Ink());
                StrokeArc(canvas, .64f, .44f, .08f, 200, 340, .036f, Ink());
                FillEllipse(canvas, .5f, .62f, .08f, .03f, Ink());
                DrawZed(canvas, .76f, .22f, .09f, Color(0x7A, 0x6A, 0x8A));
                DrawZed(canvas, .86f, .14f, .07f, Color(0x7A, 0x6A, 0x8A));
                break;
            case "thumb":
                // Rounded square badge background with a margin of .16 on each side, since .16 +
                // .68 = .84.
                FillRound(canvas, .16f, .16f, .68f, .68f, .22f, Color(0x6F, 0xCF, 0x97));
                FillRound(canvas, .3f, .48f, .4f, .28f, .08f, Color(0xFF, 0xFF, 0xFF));
                FillRound(canvas, .48f, .26f, .16f, .32f, .08f, Color(0xFF, 0xFF, 0xFF));
                break;
            case "clap":
                FillRound(canvas, .16f, .16f, .68f, .68f, .22f, Color(0xF3, 0xC0, 0x9B));
                FillRound(canvas, .22f, .36f, .3f, .34f, .14f, Color(0xFF, 0xFF, 0xFF));
                FillRound(canvas, .48f, .3f, .3f, .34f, .14f, Color(0xFF, 0xF4, 0xE8));
                break;
            case "wave":
                FillRound(canvas, .16f, .16f, .68f, .68f, .22f, Color(0xF3, 0xC0, 0x9B));
                FillCircle(canvas, .5f, .38f, .1f, Color(0xFF, 0xFF, 0xFF));
                FillRound(canvas, .34f, .44f, .32f, .28f, .12f, Color(0xFF, 0xFF, 0xFF));
                FillRound(canvas, .58f, .22f, .1f, .22f, .05f, Color(0xFF, 0xFF, 0xFF));
                break;
            case "ok":
                FillCircle(canvas, .5f, .5f, .42f, Color(0x6B, 0xA6, 0xE8));
                StrokeLine(canvas, .32f, .52f, .46f, .66f, .07f, Color(0xFF, 0xFF, 0xFF));
                StrokeLine(canvas, .46f, .66f, .7f, .36f, .07f, Color(0xFF, 0xFF, 0xFF));
                break;
            case "heart":
                DrawHeart(canvas, .5f, .5f, .38f, Color(0xE8, 0x5D, 0x6C));
                break;
            case "party":
                DrawFace(canvas, Color(0xFF, 0xD5, 0x6A));
                DrawEyes(canvas, .36f, .44f, .042f);
                StrokeArc(canvas, .5f, .5f, .2f, 28, 152, .045f, Ink());
                FillCircle(canvas, .16f, .22f, .04f, Color(0xE8, 0x5D, 0x6C));
                FillCircle(canvas, .84f, .2f, .035f, Color(0x6B, 0xA6, 0xE8));
                FillCircle(canvas, .18f, .78f, .035f, Color(0x6F, 0xCF, 0x97));
                FillCircle(canvas, .86f, .76f, .04f, Color(0xC5, 0xB4, 0xE3));
                FillRound(canvas, .08f, .46f, .07f, .03f, .01f, Color(0xF0, 0x8A, 0x6B));
                FillRound(canvas, .86f, .5f, .07f, .03f, .01f, Color(0xFF, 0xD5, 0x6A));
                break;
            case "yes":
                FillCircle(canvas, .5f, .5f, .42f, Color(0x5F, 0xCB, 0x86));
                StrokeLine(canvas, .32f, .52f, .46f, .66f, .07f, Color(0xFF, 0xFF, 0xFF));
                StrokeLine(canvas, .46f, .66f, .7f, .36f, .07f, Color(0xFF, 0xFF, 0xFF));
                break;
            case "no":
                FillCircle(canvas, .5f, .5f, .42f, Color(0xE3, 0x6A, 0x6A));
                StrokeLine(canvas, .36f, .36f, .64f, .64f, .07f, Color(0xFF, 0xFF, 0xFF));
                StrokeLine(canvas, .64f, .36f, .36f, .64f, .07f, Color(0xFF, 0xFF, 0xFF));
                break;
        }
        return canvas.Pixels;
    }

    /// <summary>
    /// The base disc of radius .42, centered on the canvas, leaves an .08 margin per side. The two
    /// cheek circles use alpha 0x90, so Blend mixes them with the face color.
    /// </summary>
    private static void DrawFace(Canvas canvas, uint fill)
    {
        FillCircle(canvas, .5f, .5f, .42f, fill);
        FillCircle(canvas, .34f, .58f, .07f, Color(0xF4, 0xA9, 0xA0, 0x90));
        FillCircle(canvas, .66f, .58f, .07f, Color(0xF4, 0xA9, 0xA0, 0x90));
    }

    /// <summary>
    /// Draws the right eye mirrored about the vertical center line, so a leftX of .36 puts the
    /// other eye at .64.
    /// </summary>
    private static void DrawEyes(Canvas canvas, float leftX, float y, float radius)
    {
        FillCircle(canvas, leftX, y, radius, Ink());
        FillCircle(canvas, 1f - leftX, y, radius, Ink());
    }

    /// <summary>
    /// Builds the heart from two overlapping lobes raised .18 of size above cy and a downward
    /// triangle whose tip sits .78 of size below cy; with size .38 at the center, the tip reaches
    /// .5 + .2964 ≈ .80.
    /// </summary>
    private static void DrawHeart(Canvas canvas, float cx, float cy, float size, uint color)
    {
        float top = cy - size * 0.18f;
        FillCircle(canvas, cx - size * 0.36f, top, size * 0.42f, color);
        FillCircle(canvas, cx + size * 0.36f, top, size * 0.42f, color);
        FillTriangle(canvas, cx - size * 0.78f, top + size * 0.1f, cx + size * 0.78f, top + size * 0.1f, cx, cy + size * 0.78f, color);
    }

    /// <summary>
    /// Three thin strokes (the top edge, a diagonal from top right to bottom left, and the bottom
    /// edge) inside a size-by-size square whose top-left corner is (x, y).
    /// </summary>
    private static void DrawZed(Canvas canvas, float x, float y, float size, uint color)
    {
        StrokeLine(canvas, x, y, x + size, y, 0.018f, color);
        StrokeLine(canvas, x + size, y, x, y + size, 0.018f, color);
        StrokeLine(canvas, x, y + size, x + size, y + size, 0.018f, color);
    }

    /// <summary>
    /// Shared dark stroke color for eyes, mouths and brows.
    /// </summary>
    private static uint Ink() => Color(0x3A, 0x2E, 0x28);

    /// <summary>
    /// Packs the channels as ARGB in one uint with alpha in the top byte, the layout that
    /// Canvas.Blend and EncodePng read back. Alpha defaults to opaque, so Color(0xFF, 0xD5, 0x6A)
    /// is 0xFFFFD56A.
    /// </summary>
    private static uint Color(byte r, byte g, byte b, byte a = 0xFF)
        => ((uint)a << 24) | ((uint)r << 16) | ((uint)g << 8) | b;

    private static void FillCircle(Canvas canvas, float cx, float cy, float radius, uint color)
        => FillEllipse(canvas, cx, cy, radius, radius, color);

    /// <summary>
    /// Inputs are fractions of the canvas; the scan box is widened by two pixels and clamped to the
    /// canvas so the soft edge is not cut off.
    /// </summary>
    private static void FillEllipse(Canvas canvas, float cx, float cy, float rx, float ry, uint color)
    {
        int size = canvas.Size;
        float left = (cx - rx) * size;
        float right = (cx + rx) * size;
        float top = (cy - ry) * size;
        float bottom = (cy + ry) * size;
        int x0 = Math.Max(0, (int)MathF.Floor(left - 2f));
        int x1 = Math.Min(size - 1, (int)MathF.Ceiling(right + 2f));
        int y0 = Math.Max(0, (int)MathF.Floor(top - 2f));
        int y1 = Math.Min(size - 1, (int)MathF.Ceiling(bottom + 2f));
        float centerX = cx * size;
        float centerY = cy * size;
        // Guards against division by zero for a degenerate radius.
        float invRx = 1f / Math.Max(0.0001f, rx * size);
        float invRy = 1f / Math.Max(0.0001f, ry * size);
        for (int y = y0; y <= y1; y++)
        {
            float dy = ((y + 0.5f) - centerY) * invRy;
            for (int x = x0; x <= x1; x++)
            {
                float dx = ((x + 0.5f) - centerX) * invRx;
                // Normalized distance: 1 on the ellipse outline and below 1 inside.
                float distance = MathF.Sqrt(dx * dx + dy * dy);
                float delta = Math.Max(invRx, invRy);
                // Coverage is .5 exactly on the outline and ramps over about 1.4 pixels. For the
                // face radius .42 at 192 pixels, rx is 80.64 px and delta is about .0124, so
                // coverage reaches 0 about .7 px outside the outline and 1 about .7 px inside.
                float coverage = Math.Clamp((1f - distance) / (delta * 1.4f) + .5f, 0f, 1f);
                if (coverage > 0f) canvas.Blend(x, y, color, coverage);
            }
        }
    }

    /// <summary>
    /// Rounded rectangle given by its top-left corner, width and height as canvas fractions.
    /// Math.Clamp throws when its minimum exceeds its maximum, so w and h must each cover at least
    /// twice the corner radius.
    /// </summary>
    private static void FillRound(Canvas canvas, float x, float y, float w, float h, float radius, uint color)
    {
        int size = canvas.Size;
        float left = x * size;
        float top = y * size;
        float right = (x + w) * size;
        float bottom = (y + h) * size;
        float r = Math.Max(1f, radius * size);
        int x0 = Math.Max(0, (int)MathF.Floor(left - 1f));
        int x1 = Math.Min(size - 1, (int)MathF.Ceiling(right + 1f));
        int y0 = Math.Max(0, (int)MathF.Floor(top - 1f));
        int y1 = Math.Min(size - 1, (int)MathF.Ceiling(bottom + 1f));
        for (int py = y0; py <= y1; py++)
        {
            for (int px = x0; px <= x1; px++)
            {
                // Clamping the pixel center into the rectangle shrunk by r gives the nearest point
                // on that inner core. Inside the core the distance is 0; near a corner it is the
                // distance to that corner's circle center, which rounds the corners.
                float cornerX = Math.Clamp(px + 0.5f, left + r, right - r);
                float cornerY = Math.Clamp(py + 0.5f, top + r, bottom - r);
                float dx = px + 0.5f - cornerX;
                float dy = py + 0.5f - cornerY;
                float distance = MathF.Sqrt(dx * dx + dy * dy);
                // Full coverage up to .45 px inside the rounded edge, fading to zero .65 px
                // outside it.
                float coverage = Math.Clamp((r + .65f - distance) / 1.1f, 0f, 1f);
                // The extra bounds test keeps the fade from spilling past the rectangle's straight
                // edges, so those edges stay hard while the corners stay soft.
                if (px + 0.5f >= left && px + 0.5f <= right && py + 0.5f >= top && py + 0.5f <= bottom && coverage > 0f)
                    canvas.Blend(px, py, color, coverage);
            }
        }
    }

    /// <summary>
    /// Fills a triangle using the barycentric weights of each pixel center; the bounding box is
    /// padded by one pixel and clamped to the canvas.
    /// </summary>
    private static void FillTriangle(Canvas canvas, float x1, float y1, float x2, float y2, float x3, float y3, uint color)
    {
        int size = canvas.Size;
        float ax = x1 * size, ay = y1 * size, bx = x2 * size, by = y2 * size, cx = x3 * size, cy = y3 * size;
        int left = Math.Max(0, (int)MathF.Floor(MathF.Min(ax, MathF.Min(bx, cx)) - 1f));
        int right = Math.Min(size - 1, (int)MathF.Ceiling(MathF.Max(ax, MathF.Max(bx, cx)) + 1f));
        int top = Math.Max(0, (int)MathF.Floor(MathF.Min(ay, MathF.Min(by, cy)) - 1f));
        int bottom = Math.Min(size - 1, (int)MathF.Ceiling(MathF.Max(ay, MathF.Max(by, cy)) + 1f));
        float denom = (by - cy) * (ax - cx) + (cx - bx) * (ay - cy);
        // A near-zero denominator means the three points are collinear, so there is nothing to
        // fill.
        if (MathF.Abs(denom) < 0.0001f) return;
        for (int py = top; py <= bottom; py++)
        {
            for (int px = left; px <= right; px++)
            {
                float x = px + .5f, y = py + .5f;
                float w1 = ((by - cy) * (x - cx) + (cx - bx) * (y - cy)) / denom;
                float w2 = ((cy - ay) * (x - cx) + (ax - cx) * (y - cy)) / denom;
                float w3 = 1f - w1 - w2;
                // The smallest weight is negative outside the triangle. Coverage is 0 at -.012 and
                // 1 at .008, so the soft edge is measured in weight units and spans more pixels on
                // larger triangles.
                float coverage = Math.Clamp((MathF.Min(w1, MathF.Min(w2, w3)) + .012f) / .02f, 0f, 1f);
                if (coverage > 0f) canvas.Blend(px, py, color, coverage);
            }
        }
    }

    /// <summary>
    /// Strokes a segment with round ends. The half-width r is at least one pixel; for example,
    /// width .07 gives 192 × .07 × .5 = 6.72 px.
    /// </summary>
    private static void StrokeLine(Canvas canvas, float x1, float y1, float x2, float y2, float width, uint color)
    {
        int size = canvas.Size;
        float ax = x1 * size, ay = y1 * size, bx = x2 * size, by = y2 * size;
        float r = Math.Max(1f, width * size * .5f);
        float minX = MathF.Min(ax, bx) - r - 1f, maxX = MathF.Max(ax, bx) + r + 1f;
        float minY = MathF.Min(ay, by) - r - 1f, maxY = MathF.Max(ay, by) + r + 1f;
        int x0 = Math.Max(0, (int)MathF.Floor(minX)), x1i = Math.Min(size - 1, (int)MathF.Ceiling(maxX));
        int y0 = Math.Max(0, (int)MathF.Floor(minY)), y1i = Math.Min(size - 1, (int)MathF.Ceiling(maxY));
        float dx = bx - ax, dy = by - ay;
        float len2 = dx * dx + dy * dy;
        for (int py = y0; py <= y1i; py++)
        {
            for (int px = x0; px <= x1i; px++)
            {
                float x = px + .5f, y = py + .5f;
                // Projects the pixel center onto the segment and clamps t to [0, 1], so beyond
                // either end the nearest point is the endpoint, which rounds the caps. A
                // zero-length segment uses its start point and draws a dot.
                float t = len2 <= .0001f ? 0f : Math.Clamp(((x - ax) * dx + (y - ay) * dy) / len2, 0f, 1f);
                float cx = ax + t * dx, cy = ay + t * dy;
                float distance = MathF.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
                // Same edge ramp as FillRound: solid to .45 px inside the half-width, zero at .65
                // px outside it.
                float coverage = Math.Clamp((r + .65f - distance) / 1.1f, 0f, 1f);
                if (coverage > 0f) canvas.Blend(px, py, color, coverage);
            }
        }
    }

    /// <summary>
    /// Strokes part of a circular ring. Angles are in degrees from the positive x axis and turn
    /// clockwise on screen because y grows downward. When endDeg is below startDeg, the end is
    /// moved up by 360 so the span wraps: 300 to 60 becomes 300 to 420, and a pixel at 10 degrees
    /// is accepted through its 370 alias.
    /// </summary>
    private static void StrokeArc(Canvas canvas, float cx, float cy, float radius, float startDeg, float endDeg, float width, uint color)
    {
        int size = canvas.Size;
        float centerX = cx * size, centerY = cy * size, r = radius * size, half = Math.Max(1f, width * size * .5f);
        float start = startDeg, end = endDeg;
        if (end < start) end += 360f;
        int x0 = Math.Max(0, (int)MathF.Floor(centerX - r - half - 1f));
        int x1 = Math.Min(size - 1, (int)MathF.Ceiling(centerX + r + half + 1f));
        int y0 = Math.Max(0, (int)MathF.Floor(centerY - r - half - 1f));
        int y1 = Math.Min(size - 1, (int)MathF.Ceiling(centerY + r + half + 1f));
        for (int py = y0; py <= y1; py++)
        {
            for (int px = x0; px <= x1; px++)
            {
                float dx = px + .5f - centerX, dy = py + .5f - centerY;
                float radial = MathF.Sqrt(dx * dx + dy * dy);
                // Skips the exact center, where the angle is undefined.
                if (radial < .0001f) continue;
                float angle = MathF.Atan2(dy, dx) * 180f / MathF.PI;
                if (angle < 0f) angle += 360f;
                bool acceptsAngle = (angle >= start && angle <= end) || (angle + 360f >= start && angle + 360f <= end);
                if (!acceptsAngle) continue;
                // Coverage depends only on the distance from the ring radius, with the same .65 px
                // outer fade as the other strokes.
                float coverage = Math.Clamp((half + .65f - MathF.Abs(radial - r)) / 1.1f, 0f, 1f);
                if (coverage > 0f) canvas.Blend(px, py, color, coverage);
            }
        }
    }

    /// <summary>
    /// Serializes the canvas as an 8-bit RGBA, non-interlaced PNG. Each scanline is prefixed by
    /// filter type 0 (None), so raw holds (192 × 4 + 1) × 192 = 147648 bytes.
    /// </summary>
    private static byte[] EncodePng(uint[] pixels)
    {
        int size = PixelSize;
        var raw = new byte[(size * 4 + 1) * size];
        int offset = 0;
        for (int y = 0; y < size; y++)
        {
            raw[offset++] = 0;
            int row = y * size;
            for (int x = 0; x < size; x++)
            {
                // Pixels are stored as ARGB, but PNG wants R, G, B, A, so alpha moves from the top
                // byte to the last position.
                uint color = pixels[row + x];
                raw[offset++] = (byte)((color >> 16) & 0xFF);
                raw[offset++] = (byte)((color >> 8) & 0xFF);
                raw[offset++] = (byte)(color & 0xFF);
                raw[offset++] = (byte)((color >> 24) & 0xFF);
            }
        }
        byte[] compressed;
        using (var compressedStream = new MemoryStream())
        {
            // The zlib stream must be disposed before ToArray so its final block and checksum are
            // flushed; leaveOpen keeps the memory stream usable after that.
            using (var zlib = new ZLibStream(compressedStream, CompressionLevel.SmallestSize, true))
                zlib.Write(raw, 0, raw.Length);
            compressed = compressedStream.ToArray();
        }
        using var png = new MemoryStream();
        // Fixed eight-byte PNG signature that every PNG file begins with.
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        // IHDR holds width and height as big-endian 32-bit values, followed by bit depth 8, color
        // type 6 (RGBA), and compression, filter and interlace methods that are all 0.
        WriteChunk(png, "IHDR", new byte[]
        {
            (byte)(size >> 24), (byte)(size >> 16), (byte)(size >> 8), (byte)size,
            (byte)(size >> 24), (byte)(size >> 16), (byte)(size >> 8), (byte)size,
            8, 6, 0, 0, 0
        });
        WriteChunk(png, "IDAT", compressed);
        WriteChunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    /// <summary>
    /// Writes one PNG chunk: the big-endian data length, the ASCII type, the data, then a
    /// big-endian CRC computed over the type and data but not the length, as PNG requires.
    /// </summary>
    private static void WriteChunk(Stream stream, string type, byte[] data)
    {
        var length = new[] { (byte)(data.Length >> 24), (byte)(data.Length >> 16), (byte)(data.Length >> 8), (byte)data.Length };
        stream.Write(length);
        var typeBytes = System.Text.Encoding.ASCII.GetBytes(type);
        stream.Write(typeBytes);
        stream.Write(data);
        uint crc = Crc32(typeBytes, data);
        stream.Write(new[] { (byte)(crc >> 24), (byte)(crc >> 16), (byte)(crc >> 8), (byte)crc });
    }

    private static readonly uint[] CrcTable = CreateCrcTable();

    /// <summary>
    /// CRC-32 as PNG uses it: start from all ones, fold in each byte through the table, and invert
    /// at the end. Type and data are fed in sequence, so no combined buffer is needed.
    /// </summary>
    private static uint Crc32(byte[] type, byte[] data)
    {
        uint crc = uint.MaxValue;
        foreach (byte b in type) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        foreach (byte b in data) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc ^ uint.MaxValue;
    }

    /// <summary>
    /// Builds the byte-wise lookup table for the reflected CRC-32 polynomial 0xEDB88320 by shifting
    /// each possible byte value eight times.
    /// </summary>
    private static uint[] CreateCrcTable()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            for (int k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            table[n] = c;
        }
        return table;
    }

    /// <summary>Mutable ARGB pixel surface used for the built-in stickers.</summary>
    private sealed class Canvas
    {
        /// <summary>
        /// Pixels start as zero, which is fully transparent black in ARGB.
        /// </summary>
        public Canvas(int size)
        {
            Size = size;
            Pixels = new uint[size * size];
        }

        public int Size { get; }
        public uint[] Pixels { get; }

        /// <summary>
        /// Composites color over the existing pixel with source-over on straight
        /// (non-premultiplied) alpha; cover scales the source alpha for anti-aliasing. The unsigned
        /// casts turn negative coordinates into huge values, so one comparison per axis rejects
        /// anything off the canvas.
        /// </summary>
        public void Blend(int x, int y, uint color, float cover)
        {
            if ((uint)x >= (uint)Size || (uint)y >= (uint)Size || cover <= 0f) return;
            cover = Math.Clamp(cover, 0f, 1f);
            int index = y * Size + x;
            uint dst = Pixels[index];
            float srcA = ((color >> 24) & 0xFF) / 255f * cover;
            if (srcA <= 0f) return;
            float dstA = ((dst >> 24) & 0xFF) / 255f;
            // Resulting alpha. For the cheek color, with alpha 0x90 at full cover over an opaque
            // face, srcA is about .565 and outA is 1.
            float outA = srcA + dstA * (1f - srcA);
            if (outA <= 0f)
            {
                Pixels[index] = 0;
                return;
            }
            float srcR = ((color >> 16) & 0xFF) / 255f;
            float srcG = ((color >> 8) & 0xFF) / 255f;
            float srcB = (color & 0xFF) / 255f;
            float dstR = ((dst >> 16) & 0xFF) / 255f;
            float dstG = ((dst >> 8) & 0xFF) / 255f;
            float dstB = (dst & 0xFF) / 255f;
            byte a = (byte)Math.Clamp((int)MathF.Round(outA * 255f), 0, 255);
            // Color channels are weighted by their alphas and divided by outA to return to
            // straight alpha; in the cheek case each channel comes out at about .565 × cheek +
            // .435 × face.
            byte r = (byte)Math.Clamp((int)MathF.Round((srcR * srcA + dstR * dstA * (1f - srcA)) / outA * 255f), 0, 255);
            byte g = (byte)Math.Clamp((int)MathF.Round((srcG * srcA + dstG * dstA * (1f - srcA)) / outA * 255f), 0, 255);
            byte b = (byte)Math.Clamp((int)MathF.Round((srcB * srcA + dstB * dstA * (1f - srcA)) / outA * 255f), 0, 255);
            Pixels[index] = ((uint)a << 24) | ((uint)r << 16) | ((uint)g << 8) | b;
        }
    }
}
