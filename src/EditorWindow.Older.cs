// Older copies kept out of the build: the live ones are RefreshPublishPicture (EditorWindow.Market.cs)
// and the constructor's lambdas (EditorWindow.Constructor.cs), which these relays repeat.
namespace DesktopFir {
public sealed partial class EditorWindow {
        async void CaptureMarketPreview(TreeLibrary.Entry entry)
        {
            preparingPublishPreview = true;
            try
            {
                // File reading and parsing run off the UI thread; the scene is built on it and
                // rendered off it again.
                TreeState state = await Task.Run(() =>
                    JsonExchange.FromJson(DecorationLocking.ReadAllText(entry.Path)));
                state = MarketTreeAppearance.Copy(state, ChosenTreeColor);
                FirSnow.Accumulation accumulation;
                Scene scene = ImportLimits.DecorationReader.Read(state, out accumulation);
                // The colour is taken before the render is awaited so it can be compared with the
                // choice current afterwards.
                string coloured = state.TreeColor ?? "";
                byte[] bytes = await Task.Run(() =>
                    MarketCardRenderer.Capture(scene, accumulation, -0.58, 0.42, true));
                // Selection or colour may have changed during the awaits; a stale picture is
                // dropped rather than shown for the wrong card.
                if (entry != marketSelectedTree || coloured != ChosenTreeColor) return;
                publishTreePicture = bytes;
                publishTreePictureEntry = entry;
                publishPictureColor = coloured;
                selectedSavedImage.Source = MarketCardRenderer.Render(bytes,
                    MarketCardRenderer.Backgrounds[Math.Max(0, marketBackground.SelectedIndex)]);
                selectedSavedImage.Visibility = Visibility.Visible;
                publishEmptyHint.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                // Failures are reported only while that tree is still selected.
                if (entry == marketSelectedTree)
                    MarketMessage(ML("Не удалось подготовить карточку ёлки: ", "Could not prepare the tree card: ") + ex.Message);
            }
            finally { preparingPublishPreview = false; }
        }
	void RelayResetRequestedClick(object sender, RoutedEventArgs e) { if (this.ResetRequested != null) this.ResetRequested(); }
	void RelayUndoRequestedClick(object sender, RoutedEventArgs e) { if (this.UndoRequested != null) this.UndoRequested(); }
	void RelayDoneRequestedClick(object sender, RoutedEventArgs e) { if (this.DoneRequested != null) this.DoneRequested(); }
	void GroupSelectionChanged(object sender, SelectionChangedEventArgs e) { if (this.activeGroup == 0) this
.PopulateGallery(); }
	void RelayPickRequestedClick(object sender, RoutedEventArgs e) { if (this.PickRequested != null) this.PickRequested(); }
	/// <summary>
	/// Changes made while targets are being synced are not forwarded.
	/// </summary>
	void TargetSelectionChanged(object sender, SelectionChangedEventArgs e) { var item = this.targets.SelectedItem
 as ComboBoxItem; if (!this.syncingTargets && item != null && this.TargetChanged != null) this
.TargetChanged(item.Tag); }
	/// <summary>
	/// With no target, the edited values are stored as the selected shape's template and its card
	/// is redrawn.
	/// </summary>
	void StyleControlsEdited() { if (this.target == null && this.SelectedShape != null) { this.templates[this
.SelectedShape] = this.controls.Value; this.RefreshCard(this.SelectedShape); } if (this
.StyleChanged != null) this.StyleChanged(); }
	void RelayStyleCommitted() { if (this.StyleCommitted != null) this.StyleCommitted(); }
	void RelayDarknessCommittedMouse(object sender, MouseEventArgs e) { if (this.DarknessCommitted != null) this.DarknessCommitted(); }
	void RelayDarknessCommittedMouseButton(object sender, MouseButtonEventArgs e) { if (this.DarknessCommitted != null) this.DarknessCommitted(); }
	void RelayDarknessCommittedKey(object sender, KeyEventArgs e) { if (this.DarknessCommitted != null) this.DarknessCommitted(); }
	void RelayDarknessCommittedFocus(object sender, KeyboardFocusChangedEventArgs e) { if (this.DarknessCommitted != null) this.DarknessCommitted(); }
	void RendererSelectionChanged(object sender, SelectionChangedEventArgs e) { this.PerformanceRendererChanged(); }
	/// <summary>
	/// An indeterminate check state counts as off.
	/// </summary>
	void SnowClicked(object sender, RoutedEventArgs e) { var v = this.snow.IsChecked; this
.RequestTreeSnowChange(v.GetValueOrDefault() && v.HasValue); }
	void RelaySnowAmountCommittedMouse(object sender, MouseEventArgs e) { if (this.SnowAmountCommitted != null) this.SnowAmountCommitted(); }
	void RelaySnowAmountCommittedKey(object sender, KeyEventArgs e) { if (this.SnowAmountCommitted != null) this.SnowAmountCommitted(); }
	void SnowSheddingClicked(object sender, RoutedEventArgs e) { var v = this.snowShedding.IsChecked; this
.RequestTreeSnowSheddingChange(v.GetValueOrDefault() && v.HasValue); }
	/// <summary>
	/// Combo order must match BaseIds. Index -1, meaning no selection, raises nothing.
	/// </summary>
	void BaseSelectionChanged(object sender, SelectionChangedEventArgs e) { if (this.BaseChanged != null && this
.bases.SelectedIndex >= 0) this.BaseChanged(EditorWindow.BaseIds[this.bases.SelectedIndex]); }
	void StepDownClicked(object sender, RoutedEventArgs e) { if (this.BaseScaleRequested != null) this.BaseScaleRequested(-0.05); }
	void StepUpClicked(object sender, RoutedEventArgs e) { if (this.BaseScaleRequested != null) this.BaseScaleRequested(0.05); }
}
}
