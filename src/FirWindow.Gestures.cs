/*
 * Turns pointer presses, right clicks and catalog drag-and-drop into edits of the tree scene.
 * While the pointer moves, AdvanceGesture waits for the system drag threshold and then moves one
 * of three things: the base offset, the held decoration group, or the whole window. FinishGesture
 * does a final advance and copies the press fields into locals, because ReleaseGesture clears
 * held, clicked, gestureItems, dragged and baseDrag. It then records one undo entry for a drag, or
 * handles a tap by painting, toggling a topper, cycling depth or placing a shape. CancelGesture
 * reverts a drag without touching history, and drops commit through Place.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DesktopFir {
    internal sealed partial class FirWindow {
        // AdvanceGesture below evaluates the complete movement without changing
        // the scene. A selected span must also satisfy every grown end against
        // the existing tree support surface within the placement reach;
        // otherwise the pointer remains at the deformation boundary.
        // Mutation begins only after that validation, committing once.
        private void AdvanceGesture(Point screen, bool finalMove = false) {
            // While a strand is half placed (its first end is fixed and preview exists), pointer
            // movement drags nothing.
            if (preview != null) return;
            // The offset is measured from the press point and converted from device pixels to
            // DIPs, so every later step works in layout units.
            var dip = dragPixelsToDip.Transform(screen - downScreen);
            // A drag starts once either axis reaches its system minimum. After that dragged stays
            // true, so small moves back toward the press point still update the drag.
            if (!dragged && Math.Abs(dip.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(dip.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            // This runs only on the first crossing of the threshold, because dragged is set just
            // below. Shaking the whole tree removes the surface clip, stops the branch animation
            // and tells the snow that a tree drag has begun.
            if (!dragged && treeDragCandidate) {
                shakingTree = true;
                surface.Clip = null;
                branches.Stop();
                decorationPointer.Reset();
                if (scene.SnowEnabled) snow.BeginTreeDrag(FrameOrigin, SnowFlight.Now);
            }
            dragged = true;
            if (baseDrag) {
                // The offset is a fraction of the base layout area, the same FrameWidth*0.9 by
                // treeHeight*0.79 that ShadeBase uses, added to baseStart. For example, dip.X 90
                // with FrameWidth 500 adds 90/450 = 0.2.
                SetBaseOffset(baseStart + new Vector(
                    dip.X / (FrameWidth * 0.9), dip.Y / (treeHeight * 0.79)));
            }
            else if (held != null) {
                // The shift is a fraction of the crown, so 100 DIPs on a crown 400 wide gives
                // 0.25. It is always measured from the press, not added up from move to move.
                double shiftX = dip.X / crown.ActualWidth;
                double shiftY = dip.Y / crown.ActualHeight;
                // This keeps a group spanning gestureBounds inside the unit square. For example,
                // Left 0.2 and Right 0.7 allow shiftX from -0.2 to 0.3.
                shiftX = Clamp(shiftX, -gestureBounds.Left, 1 - gestureBounds.Right);
                shiftY = Clamp(shiftY, -gestureBounds.Top, 1 - gestureBounds.Bottom);
                double reach = PlacementReach;
                // This first pass only validates the move. If any moved end has no support within
                // reach, the method returns and the group keeps its last accepted position.
                foreach (var item in gestureItems) {
                    Point landed;
                    if ((item.MoveA && !foliage.Support(Shift(item.A, shiftX, shiftY), reach, out landed))
                        || (item.MoveB && !foliage.Support(Shift(item.B, shiftX, shiftY), reach, out landed)))
                        return;
                }
                // This pass repeats the same Support queries that all passed above, and this time
                // stores the landed points.
                foreach (var item in gestureItems) {
                    if (item.MoveA) {
                        // Shift starts from item.A, the snapshot taken at the press, and not from
                        // the current Anchor, so repeated moves never add up.
                        foliage.Support(Shift(item.A, shiftX, shiftY), reach, out Point landed);
                        item.Item.Anchor = landed;
                    }
                    if (item.MoveB) {
                        foliage.Support(Shift(item.B, shiftX, shiftY), reach, out Point landed);
                        item.Item.End = landed;
                    }
                    // A hanging decoration resolves its plane again from the new anchor, passing
                    // its old plane as a hint. It is then reattached and resized, because
                    // OrnamentHeight depends on both anchor and plane.
                    if (!Catalog.IsStrand(item.Item.Shape)) {
                        item.Item.Plane = PlaneAt(
                            item.Item.Shape, item.Item.Anchor, item.Item.Plane);
                        AttachVisual(item.Item);
                        SizeToy(item.Item);
                    }
                    else if (item.MoveA != item.MoveB) {
                        var old = item.B - item.A;
                        var next = item.Item.End - item.Item.Anchor;
                        old.X *= imageAspect;
                        next.X *= imageAspect;
                        double oldLength = old.Length;
                        double length = next.Length;
                        int count = Math.Max(1,
                            (int)Math.Round(item.Pieces * length / Math.Max(0.0001, oldLength)));
                        item.Item.PieceCount = count;
                        ((StrandArt)visuals[item.Item]).SetPieceCount(count);
                    }
                    PositionToy(item.Item, true);
                }
                // The checks use held's shape only. A moved topper can change how the base fits in
                // the window.
                if (Catalog.IsStrand(held.Shape)) { RefreshRibbonEnds(); RefreshTips(); }
                if (Catalog.IsTopper(held.Shape)) FitBaseInWindow();
            }
            else {
                // With neither the base nor a decoration held, the window itself is dragged.
                // Effects are scheduled only when MoveTreeTransport returns true.
                if (MoveTreeTransport(screen, finalMove)) ScheduleTreeDragEffects();
            }
        }

        // A short press cycles the pressed decoration's depth, or toggles a
        // topper. A deliberate drag still moves the complete group together.
        private void FinishGesture(Point screen, bool allowClick) {
            // The last pointer position is applied before the gesture state is read and released.
            AdvanceGesture(screen, finalMove: true);
            var toy = held;
            // These locals keep the press state, because ReleaseGesture clears the fields below.
            bool wasDragged = dragged;
            bool movedBase = baseDrag;
            var movedItems = gestureItems;
            var tapped = clicked;
            // This is evaluated before the release and is used only by the empty-spot placement
            // branch at the end.
            bool styling = editing && styleTarget == null && !treeDragOnly
                && allowClick;
            ReleaseGesture();
            if (wasDragged) {
                // Clearing the last depth choice stops the next tap from counting as a repeat of a
                // tap made before the drag.
                lastDepthChoice = null;
                if (movedBase) {
                    // baseStart is copied into a local so the undo closure does not read a field
                    // that a later press overwrites.
                    var previous = baseStart;
                    history.Push(() => SetBaseOffset(previous));
                }
                else if (toy != null) {
                    // The undo hands the captured gesture items, with their start ends, to
                    // RestoreSpan.
                    history.Push(() => RestoreSpan(movedItems));
                }
                else {
                    // The window is kept in view now and again after undo, because the restored
                    // position may be off the current area.
                    var previous = windowStart;
                    KeepInView(CurrentArea());
                    history.Push(() => { Left = previous.X; Top = previous.Y;
                        KeepInView(CurrentArea()); });
                }
                // A drag saves the scene once, on release, and not on every move.
                SaveScene();
            }
            else if (allowClick && !shiftGesture && !movedBase && preview == null
                     && (tapped != null || IsRepeatDepth(screen))) {
                // Holding Control while editing turns the tap into painting the tapped group with
                // the editor's current style.
                bool paint = editing && (Keyboard.Modifiers & ModifierKeys.Control) != 0;
                // A repeated tap at nearly the same place continues with the
                // decoration chosen by the previous depth tap.
                if (!pickThrough && !paint && IsRepeatDepth(screen))
                    tapped = lastDepthChoice;
                // In pick-through mode a tap brings the whole group to the front plane and returns
                // without selecting it.
                if (pickThrough && tapped != null) {
                    CycleDepth(tapped, screen, true);
                    return;
                }
                if (tapped == null) return;
                if (paint) {
                    // A style without its own colour or basis takes the
                    // current natural colour.
                    StyleChoice style = editor.CurrentStyle;
                    if (!style.Material.Tint.HasValue
                        && style.Material.Basis == null)
                        style.Material.Tint = CurrentNaturalColor();
                    // The tapped decoration is selected before the style is applied to its group,
                    // and selected again after CommitStyle.
                    SelectTarget(tapped);
                    ApplyToGroup(tapped, style);
                    CommitStyle();
                    SelectTarget(tapped);
                }
                else if (Catalog.IsTopper(tapped.Shape)) ToggleTopper(tapped);
                else CycleDepth(tapped, screen);
                if (editing) SelectTarget(tapped);
            } else if (styling && !pickThrough && !movedBase
                       && toy == null) {
                // A click on an empty spot while editing, with no style target and no held
                // decoration, places the editor's selected shape. This happens only when the
                // normalized crown point is inside the crown.
                Point where = Normalized(
                    crown.PointFromScreen(screen));
                if (Inside(where))
                    Place(editor.SelectedShape, where);
            }
        }

        // Ends the current press and resets all gesture state.
        private void ReleaseGesture() {
            // Pending tree-drag effects are flushed before the state they depend on is cleared.
            if (dragEffectsTimer.IsEnabled) FlushTreeDragEffects();
            if (shakingTree) {
                if (dragged && scene.SnowEnabled) snow.EndTreeDrag(SnowFlight.Now);
                shakingTree = false;
            }
            treeDragCandidate = false; pressed = false; hasTransportAnchor = false;
            held = null; clicked = null; baseDrag = false; gestureItems = null;
            dragged = false;
            // Pointer capture is released and the desktop clip restored, whichever of the three
            // gesture kinds ran.
            Desktop.ReleasePointer(handle);
            UpdateDesktopClip();
            // A display change that arrived during the gesture is handled now, through the
            // dispatcher, so it runs after the current input handler has finished.
            if (displayMetricsPending) {
                displayMetricsPending = false;
                Dispatcher.BeginInvoke(new Action(RefreshDisplayMetrics));
            }
        }

        // Undo the gesture's movement before releasing, so cancelling leaves
        // no edit behind.
        private void CancelGesture() {
            // Without a press there is nothing to revert. The three cases match FinishGesture's
            // undo entries, but nothing is pushed to history or saved.
            if (!pressed) return;
            if (dragged && baseDrag) SetBaseOffset(baseStart);
            else if (dragged && held != null) RestoreSpan(gestureItems);
            else if (dragged) { Left = windowStart.X; Top = windowStart.Y; }
            ReleaseGesture();
        }

        // A drop is accepted only while editing, for a known catalog id, on a
        // spot where it can be placed.
        private void DragOverTree(object sender, DragEventArgs e) {
            // The id is null when the data lacks the drop format, and Catalog.Contains then
            // rejects the drop.
            string id = e.Data.GetDataPresent(DropFormat, false)
                ? e.Data.GetData(DropFormat, false) as string : null;
            Point where = default;
            // CanPlace also outputs the adjusted point, and the preview is drawn there.
            e.Effects = editing && Catalog.Contains(id)
                && CanPlace(Normalized(e.GetPosition(crown)), out where)
                ? DragDropEffects.Copy : DragDropEffects.None;
            if (e.Effects == DragDropEffects.None) ClearDropPreview();
            else ShowDropPreview(id, AtCrown(where));
            e.Handled = true;
        }

        // A placeholder exists only during this drag. Dropping it commits one
        // ordinary Place, and every non-drop path removes the placeholder.
        private void ShowDropPreview(string id, Point pointer) {
            // The placeholder is built again only when the dragged id changes. Otherwise the
            // existing one is just moved.
            if (dropPreview == null || (string)dropPreview.Tag != id) {
                ClearDropPreview();
                if (Catalog.IsStrand(id)) {
                    var art = new StrandArt(id, Catalog.ColorOf(id),
                        default, default);
                    StyleChoice dropStyle = editor.TemplateFor(id);
                    if (Catalog.IsLightStrand(id))
                        art.SetLampStyle(dropStyle.Glow, Catalog.ColorOf(id));
                    art.SetStyle(dropStyle.Material);
                    art.SetLightMode(dropStyle.Mode);
                    art.SetAmbient(scene.Darkness);
                    art.SetLighting(scene.LightDirection, scene.ShadowDepth);
                    art.SetCanopyLight(foliage, scene.ShadowDepth);
                    art.DetailScale = StrandScale();
                    art.Width = crown.ActualWidth;
                    art.Height = crown.ActualHeight;
                    dropPreview = art;
                }
                else {
                    if (!litItems.TryGetValue(id, out var art)) art = Catalog.Picture(id);
                    var photo = new PhotoOrnament { Source = art };
                    photo.SetMaterialShape(id);
                    photo.SetAmbient(scene.Darkness);
                    photo.SetMirrored(NextMirrored(id));
                    photo.SetStyle(editor.TemplateFor(id).Material);
                    dropPreview = photo;
                }
                // The placeholder is not hit-testable, so it never takes drag events away from the
                // crown.
                dropPreview.Opacity = 0.84; dropPreview.Tag = id;
                dropPreview.IsHitTestVisible = false;
                Panel.SetZIndex(dropPreview, int.MaxValue);
                // A strand placeholder starts on the front plane. A picture placeholder gets its
                // parent in the positioning branch below.
                if (dropPreview is StrandArt) ornaments[2].Children.Add(dropPreview);
            }
            if (dropPreview is StrandArt strand) {
                // The placeholder strand extends 23% of the crown width to the right, or to the
                // left when it would run past the edge. For example, on a crown 400 wide a pointer
                // at X 350 gives a span of 92; 442 exceeds 400, so the end goes to X 258.
                double span = crown.ActualWidth * 0.23;
                if (pointer.X + span > crown.ActualWidth) span = -span;
                var drop = new Point(pointer.X + span, pointer.Y + 2);
                Point start = RestAnchor(Normalized(pointer));
                Point end = RestAnchor(Normalized(drop));
                dropPlane = StrandPlane(start, end);
                strand.SetPlane(dropPlane);
                if (!ReferenceEquals(dropPreview.Parent, ornaments[dropPlane])) {
                    Detach(dropPreview);
                    ornaments[dropPlane].Children.Add(dropPreview);
                }
                strand.SetCanopySpan(start, end);
                strand.SetEnds(pointer, drop);
            }
            else {
                // The plane is resolved with the previous dropPlane as a hint, so the placeholder
                // does not flicker between planes. Toppers go on their own layer instead.
                Point at = RestAnchor(Normalized(pointer));
                var source = Catalog.Picture(id);
                dropPlane = PlaneAt(id, at, dropPlane);
                var parent = Catalog.IsTopper(id) ? toppers : ornaments[dropPlane];
                if (!ReferenceEquals(dropPreview.Parent, parent)) {
                    Detach(dropPreview);
                    parent.Children.Add(dropPreview);
                }
                dropPreview.Height = crown.ActualHeight * OrnamentHeight(id, at, dropPlane)
                    * (Catalog.IsTopper(id) ? editor.TemplateFor(id).Scale : 1);
                // The width keeps the picture's pixel aspect ratio.
                dropPreview.Width = dropPreview.Height * source.PixelWidth / source.PixelHeight;
                var previewShading = litItems.TryGetValue(id, out var viewedArt) ? viewedArt : source;
                ShadePhoto((PhotoOrnament)dropPreview, id, previewShading, at, dropPlane);
                Point hanger = Hanger(id);
                // The hanger is mirrored as the next placement would be, so the placeholder
                // matches what a drop creates.
                if (NextMirrored(id)) hanger.X = 1 - hanger.X;
                // The placeholder is offset so that its hanger point sits exactly under the
                // pointer.
                Canvas.SetLeft(dropPreview, pointer.X - dropPreview.Width * hanger.X);
                Canvas.SetTop(dropPreview, pointer.Y - dropPreview.Height * hanger.Y);
            }
            RefreshTips();
        }

        private void ClearDropPreview() {
            if (dropPreview == null) return;
            // A dropPlane of -1 lets a later Place resolve the plane itself.
            Detach(dropPreview); dropPreview = null; dropPlane = -1; RefreshTips();
        }

        private void DropOnTree(object sender, DragEventArgs e) {
            // DragOverTree runs again so the effect and plane match the final drop position. The
            // plane is read before ClearDropPreview resets it to -1.
            DragOverTree(sender, e);
            int previewPlane = dropPlane;
            ClearDropPreview();
            if (e.Effects == DragDropEffects.None) return;
            string id = (string)e.Data.GetData(DropFormat, false);
            // A half-placed strand of a different shape is abandoned before placing.
            if (previewId != id) CancelStrand();
            Place(id, Normalized(e.GetPosition(crown)), previewPlane);
        }

        private void RemoveAt(Point screen) {
            // Only in edit mode is a decoration targeted. The one under the right press wins over
            // a fresh hit test.
            var toy = editing
                ? (rightDownToy ?? HitToy(screen)) : null;
            rightPressed = false; rightDownToy = null;
            // A left press still holds the pointer capture, so it is released here only when there
            // is no press.
            if (!pressed) Desktop.ReleasePointer(handle);
            // A right click during a press cancels the gesture, during object
            // picking it clears the pick, and during a strand it cancels the
            // strand.
            if (pressed) { CancelGesture(); return; }
            if (pickingObject) { SelectTarget(null); return; }
            if (preview != null) { CancelStrand(); return; }
            // Outside edit mode, off any decoration, or without LicenseAccess, a right click opens
            // the tray menu instead.
            if (toy == null || !visuals.ContainsKey(toy) || !LicenseAccess) {
                ShowTreeMenu();
                return;
            }
            // The whole group is removed, not just the element that was
            // pointed at. Undo restores it in its exact order.
            var group = GroupOf(toy);
            // Each member's scene index is recorded before removal, and the undo reinserts at
            // those indices.
            var order = group.Select(d => scene.Items.IndexOf(d)).ToArray();
            foreach (var d in group) RemoveToy(d);
            UpdateOrder();
            history.Push(() => {
                for (int i = 0; i < group.Count; i++) {
                    scene.Items.Insert(order[i], group[i]);
                    AddVisual(group[i]);
                }
                UpdateOrder();
            });
            SaveScene();
        }

        private void ShowTreeMenu() {
            var menu = tray.ContextMenuStrip;
            // The menu opens at the cursor, but not while quitting or when it is already showing.
            if (!quitting && menu != null && !menu.Visible) menu.Show(System.Windows.Forms.Cursor.Position);
        }

        /// <summary>
        /// Each coordinate is clamped into the unit square, for example 0.9 + 0.3 becomes 1.
        /// </summary>
        private static Point Shift(Point p, double dx, double dy)
            => new Point(Clamp(p.X + dx, 0, 1), Clamp(p.Y + dy, 0, 1));
    }
}
