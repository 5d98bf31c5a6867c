/*
 * Composes a fixed 200×245 card bitmap: a cached backdrop for one of three themes, with the tree
 * image scaled to fit and anchored near the bottom. Encode passes the frozen result to the
 * thumbnail encoder.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DesktopFir {
internal static class MarketCardRenderer {
    internal static readonly string[] Backgrounds = new[] { "night", "day", "paper" };
    private static readonly Dictionary<string, BitmapSource> backdrops = new Dictionary<string, BitmapSource>();

    /// <summary>
    /// Each theme's backdrop is built once and cached under a lock. The background is drawn at
    /// 64×80, then scaled up with high-quality scaling to 200×245. Both bitmaps are frozen, so the
    /// cached one can be reused by any caller.
    /// </summary>
    private static BitmapSource Backdrop(string theme) {
        lock (backdrops) {
            BitmapSource result;
            if (backdrops.TryGetValue(theme, out result)) return result;
            DrawingVisual scene = new DrawingVisual();
            using (DrawingContext context = scene.RenderOpen()) ShareCardRenderer.DrawBackground(context, theme, new Rect(0, 0, 64, 80));
            RenderTargetBitmap compact = new RenderTargetBitmap(64, 80, 96, 96, PixelFormats.Pbgra32);
            compact.Render(scene);
            compact.Freeze();
            DrawingVisual up = new DrawingVisual();
            RenderOptions.SetBitmapScalingMode(up, BitmapScalingMode.HighQuality);
            using (DrawingContext context = up.RenderOpen()) context.DrawImage(compact, new Rect(0, 0, 200, 245));
            RenderTargetBitmap bitmap = new RenderTargetBitmap(200, 245, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(up);
            bitmap.Freeze();
            result = bitmap;
            backdrops.Add(theme, result);
            return result;
        }
    }

    internal static BitmapSource Render(BitmapSource tree, string background) {
        // The check also limits the backdrop cache to the three keys in Backgrounds.
        if (tree == null || Array.IndexOf(Backgrounds, background) < 0)
            throw new ArgumentException("Invalid market card.");
        DrawingVisual visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        using (DrawingContext context = visual.RenderOpen()) {
            context.DrawImage(Backdrop(background), new Rect(0, 0, 200, 245));
            // The tree fits inside a 178×221 box with its aspect ratio kept. For example, a
            // 356×221 tree gets scale min(0.5, 1.0) = 0.5, so it is drawn at 178×110.5 at x = 11
            // and y = 245 − 110.5 − 8 = 126.5.
            double scale = Math.Min(178.0 / tree.PixelWidth, 221.0 / tree.PixelHeight);
            double width = tree.PixelWidth * scale, height = tree.PixelHeight * scale;
            context.DrawImage(tree, new Rect((200 - width) / 2, 245 - height - 8, width, height));
        }
        RenderTargetBitmap result = new RenderTargetBitmap(200, 245, 96, 96, PixelFormats.Pbgra32);
        result.Render(visual);
        result.Freeze();
        return result;
    }

    internal static string Encode(BitmapSource tree, string background) {
        return MarketThumbnail.Encode(Render(tree, background));
    }
}
}
