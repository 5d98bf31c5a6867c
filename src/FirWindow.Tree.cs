/*
 * Creates, removes, reorders and lays out decorations and the tree base. Each decoration in
 * scene.Items has a visual in visuals, and every one except a topper also has a Swing in swings. A
 * visual sits on the toppers canvas or on one of three ornament canvases chosen by its plane, with
 * a ZIndex equal to its index in scene.Items. The actions here that change the scene push an undo
 * closure onto history and then call SaveScene. A strand takes two clicks: Place keeps a
 * translucent preview between them, and each further click adds a segment to the same chain.
 * Planes come from foliage depth queries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Media = System.Windows.Media;

namespace DesktopFir {
    internal sealed partial class FirWindow {
        private void Place(string shape, Point at, int plane = -1) {
            // CanPlace may move the point onto a supported spot, and the adjusted point replaces
            // at.
            if (!CanPlace(at, out at)) return;
            if (styleTarget != null)
                // A new decoration must not inherit a still-open style target.
                SelectTarget(null);
            lastDepthChoice = null;
            var style = editor.TemplateFor(shape);
            var toy = new Decoration {
                Shape = shape, Color = Catalog.ColorOf(shape), Anchor = at, Plane = plane,
                Style = style.Material, LampBrightness = style.Glow,
                LampMode = style.Mode,
                Scale = style.Scale > 0 ? style.Scale : 1
            };
            // Stockings and snowmen alternate between their original and
            // mirrored view.
            if (shape.StartsWith("eu-stocking-", StringComparison.Ordinal)
                || shape.StartsWith("eu-snowman-", StringComparison.Ordinal))
                toy.Mirrored = NextMirrored(shape);
            // The first click, or a click with a different strand shape, starts a new chain. Each
            // later click adds a segment from firstEnd to the click and makes the click the next
            // firstEnd, so the segments share one Chain id and join end to end.
            if (Catalog.IsStrand(shape)) {
                if (preview == null || shape != previewId) {
                    CancelStrand();
                    previewId = shape; activeChain = Guid.NewGuid().ToString("N");
                    firstEnd = hoverEnd = at;
                    preview = new StrandArt(shape, toy.Color, default, default)
                        { Opacity = 0.85, IsHitTestVisible = false };
                    if (Catalog.IsLightStrand(shape))
                        preview.SetLampStyle(toy.LampBrightness, toy.Color);
                    preview.SetStyle(toy.Style);
                    preview.SetLightMode(toy.LampMode);
                    preview.SetAmbient(scene.Darkness);
                    preview.SetLighting(scene.LightDirection, scene.ShadowDepth);
                    preview.SetCanopyLight(foliage, scene.ShadowDepth);
                    Panel.SetZIndex(preview, int.MaxValue);
                    ornaments[2].Children.Add(preview);
                    editor.SetPlacementHint(true);
                    RefreshRibbonEnds(); PositionPreview();
                    // The first click only fixes the strand's first end.
                    return;
                }
                // The length is measured in crown pixels. A segment shorter than 8 pixels is
                // ignored and keeps the current first end.
                double span = (AtCrown(firstEnd, -1) - AtCrown(at, -1)).Length;
                if (span < 8) return;  // nudge/double-click: no near-zero-length strands
                toy.Anchor = firstEnd; toy.End = at; toy.Chain = activeChain;
                toy.Plane = StrandPlane(firstEnd, at);
                firstEnd = hoverEnd = at;
                PositionPreview();
            }
            // Appending puts the new decoration at the top of the drawing order.
            scene.Items.Add(toy);
            AddVisual(toy);
            RefreshRibbonEnds();
            // Undo removes the decoration, and if its chain is still being drawn it moves the
            // preview's first end back to the removed segment's anchor.
            history.Push(() => {
                RemoveToy(toy);
                if (preview != null && toy.Chain == activeChain) {
                    firstEnd = toy.Anchor;
                    PositionPreview();
                }
            });
            SaveScene();
        }

        // The translucent preview spans from the fixed first end to the
        // hovered end, on the plane a real strand there would take.
        private void PositionPreview() {
            if (preview == null) return;
            preview.Width = crown.ActualWidth; preview.Height = crown.ActualHeight;
            preview.DetailScale = StrandScale();
            int plane = StrandPlane(firstEnd, hoverEnd);
            preview.SetPlane(plane);
            // The preview is moved to another canvas only when its plane changes.
            if (!ReferenceEquals(preview.Parent, ornaments[plane])) {
                Detach(preview); ornaments[plane].Children.Add(preview);
            }
            preview.SetCanopySpan(firstEnd, hoverEnd);
            preview.SetEnds(AtCrown(firstEnd, plane), AtCrown(hoverEnd, plane));
            RefreshTips();
        }

        // Drops the strand preview; spans already placed stay.
        private void CancelStrand() {
            if (preview == null) return;
            Detach(preview); preview = null; activeChain = null;
            RefreshRibbonEnds(); RefreshTips();
            editor.SetPlacementHint(false);
            // Segments placed while the chain was open are saved now if the scene is dirty.
            if (dirty) SaveScene();
        }

        private void RemoveToy(Decoration toy) {
            // References to the removed decoration from the style target and lastDepthChoice are
            // cleared, so neither holds a detached item.
            if (styleTarget == toy) SelectTarget(null);
            // The snow is detached while visuals still maps the decoration to its visual.
            snow.Detach(visuals[toy]);
            Detach(visuals[toy]); visuals.Remove(toy); swings.Remove(toy);
            scene.Items.Remove(toy);
            if (Catalog.IsTopper(toy.Shape)) FitBaseInWindow();
            RefreshTargets();
            if (Catalog.IsStrand(toy.Shape)) RefreshRibbonEnds();
            RefreshTips();
            if (ReferenceEquals(lastDepthChoice, toy)) lastDepthChoice = null;
            lampLight.RequestUpdate();
        }

        // A second depth tap near the last one and shortly after it continues
        // with the same decoration.
        private bool IsRepeatDepth(Point screen) {
            // A repeat must land within 4 screen pixels and 1.3 seconds of the last depth tap.
            return lastDepthChoice != null
                && (screen - lastDepthPoint).Length < 4
                && (DateTime.UtcNow - lastDepthTime).TotalSeconds < 1.3;
        }

        // Depth moves the decoration's whole group to the next plane (or to
        // the front) and to the top of the drawing order.
        private void CycleDepth(Decoration toy, Point screen, bool toFront = false) {
            var group = GroupOf(toy);
            var order = group.Select(d => scene.Items.IndexOf(d)).ToArray();
            var planes = group.Select(d => d.Plane).ToArray();
            // Planes cycle 2 to 1 to 0 and back to 2, because (p+2)%3 maps 2→1, 1→0 and 0→2. The
            // whole group takes the plane computed from the tapped decoration.
            int plane = toFront ? 2 : (toy.Plane + 2) % 3;
            foreach (var d in group) {
                // Each member moves to the end of scene.Items in group order, so the group draws
                // above everything else.
                scene.Items.Remove(d); scene.Items.Add(d); d.Plane = plane;
            }
            foreach (var d in group) { AttachVisual(d); SizeToy(d); PositionToy(d, true); }
            UpdateOrder();
            // Undo restores the original planes and order.
            history.Push(() => {
                // Undo removes the group first, then reinserts each member at its recorded index
                // with its recorded plane.
                foreach (var d in group) scene.Items.Remove(d);
                for (int i = 0; i < group.Count; i++) {
                    group[i].Plane = planes[i];
                    scene.Items.Insert(order[i], group[i]);
                    AttachVisual(group[i]);
                }
                UpdateOrder();
            });
            // The tap is recorded so IsRepeatDepth can tell whether the next tap is a repeat.
            lastDepthChoice = toy; lastDepthPoint = screen;
            lastDepthTime = DateTime.UtcNow;
            SaveScene();
        }

        // Switches a topper's light on or off.
        private void ToggleTopper(Decoration toy) {
            bool was = toy.Lit;
            // The undo closure captures the state from before the toggle.
            history.Push(() => { toy.Lit = was; FitBaseInWindow(); });
            toy.Lit = !was;
            FitBaseInWindow();
            PositionToy(toy, true);
            SaveScene();
        }

        private void AddVisual(Decoration toy) {
            FrameworkElement art;
            if (Catalog.IsStrand(toy.Shape)) {
                var ribbon = new StrandArt(toy.Shape, toy.Color, default, default);
                if (Catalog.IsLightStrand(toy.Shape))
                    ribbon.SetLampStyle(toy.LampBrightness, toy.Color);
                // The piece count is computed only when none is stored, and it is written back to
                // the decoration so it persists.
                if (toy.PieceCount <= 0)
                    toy.PieceCount = StrandArt.RecommendedCount(
                        toy.Shape, toy.Anchor, toy.End, imageAspect);
                ribbon.SetPieceCount(toy.PieceCount);
                ribbon.SetStyle(toy.Style);
                ribbon.SetLightMode(toy.LampMode);
                ribbon.SetAmbient(scene.Darkness);
                ribbon.SetLighting(scene.LightDirection, scene.ShadowDepth);
                ribbon.SetCanopyLight(foliage, scene.ShadowDepth);
                art = ribbon;
            } else {
                // A cached lit texture is used when one exists, otherwise the original picture.
                if (!litItems.TryGetValue(TextureKey(toy), out var source))
                    source = OriginalPicture(toy);
                var photo = new PhotoOrnament { Source = source };
                photo.SetMaterialShape(toy.Shape);
                photo.SetMirrored(toy.Mirrored);
                photo.SetStyle(toy.Style);
                art = photo;
            }
            art.Tag = toy;
            art.Cursor = System.Windows.Input.Cursors.Hand;
            // Toppers never swing. Only hanging pictures rotate, around their hanger point.
            if (!Catalog.IsTopper(toy.Shape)) swings.Add(toy, new Swing());
            if (!Catalog.IsStrand(toy.Shape) && !Catalog.IsTopper(toy.Shape)) {
                art.RenderTransformOrigin = ItemHanger(toy);
                art.RenderTransform = new RotateTransform();
            }
            visuals.Add(toy, art);
            // A negative plane, for example from a drop with no preview plane, is resolved here
            // from the anchor.
            if (toy.Plane < 0)
                toy.Plane = Catalog.IsStrand(toy.Shape)
                    ? StrandPlane(toy.Anchor, toy.End) : PlaneAt(toy.Shape, toy.Anchor, -1);
            AttachVisual(toy);
            SizeToy(toy);
            PositionToy(toy, true);
            snow.Attach(art, toy, Catalog.IsStrand(toy.Shape)
                ? null : OriginalPicture(toy));
            if (Catalog.IsTopper(toy.Shape)) FitBaseInWindow();
            RefreshTips();
            if (editing && !rebuildingSavedTree) RefreshTargets();
            // A new picture with no cached lit texture triggers a lighting pass.
            if (IsLoaded && !Catalog.IsStrand(toy.Shape) && !litItems.ContainsKey(TextureKey(toy)))
                QueueLight(); // no lit texture cached for this picture yet
        }

        private static void Detach(FrameworkElement art) {
            if (art.Parent is Canvas parent) parent.Children.Remove(art);
        }

        private void AttachVisual(Decoration toy) {
            var art = visuals[toy];
            var parent = Catalog.IsTopper(toy.Shape) ? toppers : ornaments[toy.Plane];
            // The ZIndex is refreshed on every call, but the visual changes canvas only when its
            // parent differs.
            Panel.SetZIndex(art, scene.Items.IndexOf(toy));
            if (ReferenceEquals(art.Parent, parent)) return;
            Detach(art); parent.Children.Add(art);
            RefreshTips();
        }

        private void RefreshTips() => tips.Refresh();

        private void UpdateOrder() {
            // Each visual's ZIndex is set to its index in scene.Items, keeping drawing order equal
            // to list order.
            for (int i = 0; i < scene.Items.Count; i++)
                Panel.SetZIndex(visuals[scene.Items[i]], i);
            RefreshRibbonEnds();
        }

        private void SizeToy(Decoration toy) {
            var art = visuals[toy];
            if (art is StrandArt strand) {
                strand.Width = crown.ActualWidth; strand.Height = crown.ActualHeight;
                strand.DetailScale = StrandScale();
                return;
            }
            // The height is crown height times OrnamentHeight times the decoration's own Scale,
            // and the width follows the picture's pixel aspect.
            double h = crown.ActualHeight * OrnamentHeight(toy.Shape, toy.Anchor, toy.Plane)
                * toy.Scale;
            var image = OriginalPicture(toy);
            double aspect = (double)image.PixelWidth / image.PixelHeight;
            art.Width = h * aspect; art.Height = h;
            if (art is PhotoOrnament photo)
                // A resize must recompute the opaque body pose for the new size.
                photo.RefreshOpaqueBodyPose();
        }

        /// <summary>
        /// For example, a crown 295 high gives 0.5. The result is kept within 0.46 to 1.65.
        /// </summary>
        private double StrandScale()
            => Clamp(crown.ActualHeight / 590, 0.46, 1.65);

        /// <summary>
        /// Seven evenly spaced points from a to b are sampled. At least two samples on plane 2 give
        /// 2. Otherwise at least two samples on plane 1 or 2 give 1, and anything less gives 0. For
        /// example, samples 2, 1, 0, 0, 0, 0, 0 count one front and two behind, so the result is 1.
        /// </summary>
        private int StrandPlane(Point a, Point b) {
            int front = 0, behind = 0;
            for (int i = 0; i <= 6; i++) {
                double t = i / 6.0;
                int plane = foliage.ResolveDepth(a + t * (b - a), -1);
                if (plane == 2) front++;
                if (plane >= 1) behind++;
            }
            return front >= 2 ? 2 : behind >= 2 ? 1 : 0;
        }

        private int PlaneAt(string shape, Point at, int previous) {
            // Toppers and strands always sit on the front plane.
            if (Catalog.IsTopper(shape) || Catalog.IsStrand(shape)) return 2;
            // The previous plane is passed as a hint, and the height is the one this shape would
            // have on the front plane.
            return foliage.ResolveDepth(at, previous,
                OrnamentHeight(shape, at, 2));
        }

        private static double OrnamentHeight(string shape, Point at, int plane) {
            if (Catalog.IsTopper(shape)) return 0.075 * 1.53;
            // The factor for the plane is 0.78, 0.89 or 1.00 for planes 0, 1 and 2. With size and
            // perspective factors of 1, plane 0 gives 0.07275*0.78 ≈ 0.0567 of the crown height.
            return 0.07275 * Catalog.SizeFactor(shape) * TreePerspective.ScaleAt(at)
                * (0.78 + 0.11 * plane);
        }

        // Hang point as fractions of the picture; toppers sit near their
        // bottom centre.
        private static Point Hanger(string shape) {
            return Catalog.IsTopper(shape)
                ? new Point(0.5, 0.94) : CollectionArt.Hanger(shape);
        }

        private static Point ItemHanger(Decoration toy) {
            var hanger = Hanger(toy.Shape);
            // A mirrored decoration flips the hang point horizontally, so it still sits under its
            // anchor.
            if (toy.Mirrored) hanger.X = 1 - hanger.X;
            return hanger;
        }

        // Stockings and snowmen alternate: a new one is mirrored when the
        // last one of the same shape was not. Other artworks are never mirrored.
        private bool NextMirrored(string shape) {
            if (!shape.StartsWith("eu-stocking-", StringComparison.Ordinal)
                && !shape.StartsWith("eu-snowman-", StringComparison.Ordinal))
                return false;
            // Only the most recent decoration of the exact same shape counts, so the first one of
            // a shape is not mirrored.
            var previous = scene.Items.LastOrDefault(d => d.Shape == shape);
            return previous != null && !previous.Mirrored;
        }

        // Changing the base is itself reversible.
        private void ChangeBase(string style) {
            // The style is committed even when the base does not change. The undo calls SetBase
            // directly, so undoing pushes no new history.
            CommitStyle();
            if (style == scene.BaseStyle) return;
            string previous = scene.BaseStyle;
            history.Push(() => SetBase(previous));
            SetBase(style);
            SaveScene();
        }

        private void SetBase(string style) {
            scene.BaseStyle = style;
            baseImage.Source = BaseArt.Picture(style);
            // The base "none" has no image to receive lamp light.
            lampLight.SetBaseReceiver(style == "none" ? null : baseImage);
            AttachBaseSnow();
            editor.SetBase(style);
            editor.SetBaseStyle(scene.BaseStyleSettings);
            editor.SetBaseRibbonTint(scene.BaseRibbonTint);
            if (scene.BaseStyle == "none" && Equals(styleTarget, SceneSurface.Base))
                SelectTarget(null);
            else RefreshTargets();
            FitBaseInWindow(); LayoutBase(); ShadeBase();
        }

        private void AttachBaseSnow() {
            snow.Detach(baseImage);
            // The snow is detached first so it is never attached twice. The "snow" and "none"
            // bases get no snow layer.
            if (scene.BaseStyle != "snow" && scene.BaseStyle != "none")
                snow.Attach(baseImage, new Decoration { Shape = "base", Plane = 0 },
                    BaseArt.Picture(scene.BaseStyle));
        }

        // Moves the base; relighting is deferred to a timer.
        private void SetBaseOffset(Vector offset) {
            // An equal offset returns early, so it neither relays out the base nor starts the
            // timer.
            if (scene.BaseOffset == offset) return;
            scene.BaseOffset = offset;
            FitBaseInWindow(); LayoutBase();
            // Motion is high frequency. Absorb reshades while it continues.
            if (!baseLightTimer.IsEnabled) baseLightTimer.Start();
        }

        private void SetBaseScale(double value) {
            // The value is clamped to 0.1 to 4 and rounded to two decimals, so 1.234 becomes 1.23
            // and 5 becomes 4.
            scene.BaseScale = Math.Round(Clamp(value, 0.1, 4d), 2);
            editor.SetBaseScale(scene.BaseScale);
            FitBaseInWindow(); LayoutBase(); ShadeBase();
        }

        // Compute the rendered base's rectangle as fractions of the crown so
        // foliage can be re-evaluated in its own coordinate space.
        private void ShadeBase() {
            if (scene.BaseStyle == "none") {
                lampLight.RequestUpdate();
                return;
            }
            double h = treeHeight * 0.79, w = FrameWidth * 0.9;
            // Writing the tests as !(h > 0) also rejects NaN sizes, as well as zero and negative
            // ones.
            if (!(h > 0) || !(w > 0)) return;
            var bounds = BaseBounds(w, h);
            // The bounds are divided by the base layout area. For example, X 45 with w 450 gives
            // 0.1.
            var fractions = new Rect(
                bounds.X / w, bounds.Y / h, bounds.Width / w, bounds.Height / h);
            baseImage.SetBaseMaterial(scene.BaseStyle, scene.BaseStyleSettings,
                scene.BaseRibbonTint);
            var shaded = BaseArt.Shade(scene.BaseStyle, fractions, foliage,
                scene.LightDirection, scene.ShadowDepth);
            // The snow exposure source is the shaded base, dimmed without the base style. The
            // visible source has the style applied before dimming.
            baseImage.SnowExposureSource = SceneLighting.Dim(shaded, scene.Darkness);
            baseImage.Source = SceneLighting.Dim(
                BaseArt.ApplyStyle(scene.BaseStyle, shaded,
                    scene.BaseStyleSettings, scene.BaseRibbonTint),
                scene.Darkness);
            lampLight.RequestUpdate();
        }

        private void LayoutBase() {
            // The layout uses the crown's actual size, while ShadeBase measures against the base
            // layout area.
            var bounds = BaseBounds(crown.ActualWidth, crown.ActualHeight);
            baseImage.Width = bounds.Width;
            baseImage.Height = bounds.Height;
            Canvas.SetLeft(baseImage, bounds.X);
            Canvas.SetTop(baseImage, bounds.Y);
            snow.BaseMoved();
            lampLight.RequestUpdate();
        }

        // Legacy decorations key their lit texture by shape and colour.
        private static string TextureKey(Decoration toy)
            => toy.Legacy
                ? toy.Shape + "|" + toy.Color.ToString() : toy.Shape;
    }
}
