/*
 * Connects the style inspector, the saved-tree library and the online market account to one
 * editing window. Style edits go from the editor's current choice onto the selected decoration
 * group, the tree or the base. The state before a run of edits is kept in pendingStyleUndo,
 * pendingBaseLook and the ribbon fields, and CommitStyle turns it into history entries. Library
 * save and load take the scene, the snow and a preview image into TreeLibrary, with a small origin
 * file beside the state file that records where an imported tree came from. Market session changes
 * reset the favorites, the inbox and the network page, then reload them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;
using System.Xml.Linq;

namespace DesktopFir
{
    internal sealed partial class FirWindow : Window
    {
        private void RefreshTargets()
        {
            // Items with no Chain are always listed, but for each chain only its first item gets
            // through, because HashSet.Add returns false for a chain already seen.
            HashSet<string> seen = new HashSet<string>();
            // The last argument tells the editor whether the base is shown at all, since a base
            // style of "none" means there is no base to target.
            editor.ShowTargets(scene.Items.Where(d => d.Chain == null || seen.Add(d.Chain)), styleTarget, scene.BaseStyle != "none");
        }

        /// <summary>
        /// Gives the unstyled color the inspector shows: the selected decoration's own color, fixed
        /// greens and browns for the tree and base, or the catalog color of the shape picked for
        /// new items.
        /// </summary>
        private Color CurrentNaturalColor()
        {
            Decoration selectedToy = styleTarget as Decoration;
            if (selectedToy != null) return selectedToy.Color;
            if (Equals(styleTarget, SceneSurface.Tree)) return Color.FromRgb(63, 99, 42);
            if (Equals(styleTarget, SceneSurface.Base)) return Color.FromRgb(175, 158, 135);
            return Catalog.ColorOf(editor.SelectedShape);
        }

        private void SelectTarget(object selected)
        {
            // Pending edits are committed before the target changes, so they become history steps
            // for the old target and not the new one.
            CommitStyle();
            pickingObject = false;
            Decoration toy = selected as Decoration;
            // A decoration with no visual is not in the scene, so it is treated as if nothing were
            // selected.
            if (toy != null && !visuals.ContainsKey(toy)) { toy = null; selected = null; }
            styleTarget = selected;
            StyleChoice style = StyleChoice.Original;
            // Choosing a real target ends any strand still being drawn; a null selection leaves it
            // running.
            if (selected != null) CancelStrand();
            if (toy != null)
            {
                style.Material = toy.Style;
                style.Glow = toy.LampBrightness;
                style.Mode = GarlandModes.Normalize(toy.Shape, toy.LampMode);
                style.Scale = toy.Scale;
            }
            else if (Equals(selected, SceneSurface.Tree)) style.Material = scene.TreeStyle;
            else if (Equals(selected, SceneSurface.Base)) { style.Material = scene.BaseStyleSettings; style.Scale = scene.BaseScale; }
            else style = editor.TemplateFor(editor.SelectedShape);
            editor.Inspect(selected, style, CurrentNaturalColor());
            RefreshTargets();
        }

        /// <summary>
        /// Applies the inspector's current choice to whatever styleTarget is: a decoration group, a
        /// scene surface, or the strand preview being drawn.
        /// </summary>
        private void UpdateStyle()
        {
            StyleChoice chosen = editor.CurrentStyle;
            Decoration toy = styleTarget as Decoration;
            if (toy != null) { ApplyToGroup(toy, chosen); return; }
            if (styleTarget is SceneSurface)
            {
                SceneSurface which = (SceneSurface)styleTarget;
                OrnamentStyle old = which == SceneSurface.Tree ? scene.TreeStyle : scene.BaseStyleSettings;
                // BaseScale is read even for the tree, but it is only used when which is Base.
                double oldSize = scene.BaseScale;
                // Nothing changes, and no undo is recorded, when the material matches and, for the
                // base only, the scale matches too.
                if (old.Equals(chosen.Material) && (which != SceneSurface.Base || oldSize == chosen.Scale)) return;
                // The undo is captured only once per run of edits, so one undo goes back to the
                // look before the first edit, not just the last one.
                if (pendingStyleUndo == null) pendingStyleUndo = () =>
                {
                    SetSurfaceStyle(which, old);
                    if (which == SceneSurface.Base) SetBaseScale(oldSize);
                };
                SetSurfaceStyle(which, chosen.Material);
                if (which == SceneSurface.Base && scene.BaseScale != chosen.Scale) SetBaseScale(chosen.Scale);
                dirty = true;
                return;
            }
            if (preview != null)
            {
                // Lamp glow only makes sense for light strands, so other previews skip it and just
                // get material and light mode.
                if (Catalog.IsLightStrand(previewId)) preview.SetLampStyle(chosen.Glow, Catalog.ColorOf(previewId));
                preview.SetStyle(chosen.Material);
                preview.SetLightMode(chosen.Mode);
                // The item already placed for the active chain is restyled along with its whole
                // group, so the preview and the placed pieces match.
                Decoration node = scene.Items.FirstOrDefault(d => d.Chain == activeChain);
                if (node != null) ApplyToGroup(node, chosen);
            }
        }

        /// <summary>
        /// Writes a surface style into the scene and the editor, then refreshes lighting: the tree
        /// queues a light update, and the base starts its timer only when it is not already
        /// running.
        /// </summary>
        private void SetSurfaceStyle(SceneSurface which, OrnamentStyle style)
        {
            if (which == SceneSurface.Tree)
            {
                scene.TreeStyle = style;
                editor.SetTreeStyle(style);
                QueueLight();
            }
            else
            {
                scene.BaseStyleSettings = style;
                editor.SetBaseStyle(style);
                if (!baseLightTimer.IsEnabled) baseLightTimer.Start();
            }
        }

        private void ChangeTreeStyle(OrnamentStyle style)
        {
            if (scene.TreeStyle.Equals(style)) return;
            // Selecting the tree first commits any earlier pending edit, so the undo captured
            // below covers only tree changes.
            if (!Equals(styleTarget, SceneSurface.Tree)) SelectTarget(SceneSurface.Tree);
            OrnamentStyle before = scene.TreeStyle;
            if (pendingStyleUndo == null) pendingStyleUndo = () => SetSurfaceStyle(SceneSurface.Tree, before);
            SetSurfaceStyle(SceneSurface.Tree, style);
            dirty = true;
        }

        private void ChangeBaseMaterial(OrnamentStyle style)
        {
            if (scene.BaseStyle == "none") return;
            OrnamentStyle previous = scene.BaseStyleSettings;
            if (previous.Equals(style)) return;
            // The look before the first change in a run is kept once; CommitStyle runs first so
            // earlier pending edits become their own history steps.
            if (pendingBaseLook == null) { CommitStyle(); pendingBaseLook = previous; }
            SetSurfaceStyle(SceneSurface.Base, style);
        }

        /// <summary>
        /// Snow bases take no tint, and with no base there is nothing to tint.
        /// </summary>
        private void ChangeBaseTint(Color? color)
        {
            if (scene.BaseStyle == "snow" || scene.BaseStyle == "none") return;
            OrnamentStyle previous = scene.BaseStyleSettings;
            if (previous.Tint == color) return;
            if (pendingBaseLook == null) { CommitStyle(); pendingBaseLook = previous; }
            // OrnamentStyle is a value type, since it is used as a nullable, so tinted is a copy
            // and previous stays untouched until SetSurfaceStyle replaces the scene's value.
            OrnamentStyle tinted = previous; tinted.Tint = color;
            SetSurfaceStyle(SceneSurface.Base, tinted);
        }

        /// <summary>
        /// Sets the ribbon tint without touching history or dirty, so undo entries can call it
        /// directly.
        /// </summary>
        private void RestoreBaseRibbonTint(Color? color)
        {
            scene.BaseRibbonTint = color;
            editor.SetBaseRibbonTint(color);
            if (!baseLightTimer.IsEnabled) baseLightTimer.Start();
        }

        private void ChangeBaseRibbonTint(Color? color)
        {
            // Only the "gifts" base has ribbons to tint.
            if (scene.BaseStyle != "gifts") return;
            Color? previous = scene.BaseRibbonTint;
            if (previous == color) return;
            // The flag and the saved tint together mark the start of a ribbon-tint run, which lets
            // a null original tint still be told apart from no run.
            if (!pendingRibbonLook) { CommitStyle(); pendingRibbonLook = true; originalRibbonLook = previous; }
            RestoreBaseRibbonTint(color);
            dirty = true;
        }

        /// <summary>
        /// Closes the base-material and ribbon-tint runs. Each run pushes its own history entry,
        /// and only when the end value differs from the start, so dragging a picker away and back
        /// leaves no step.
        /// </summary>
        private void CommitBaseColors()
        {
            bool changed = false;
            if (pendingBaseLook.HasValue)
            {
                OrnamentStyle before = pendingBaseLook.Value;
                pendingBaseLook = null;
                if (!before.Equals(scene.BaseStyleSettings)) { history.Push(() => SetSurfaceStyle(SceneSurface.Base, before)); changed = true; }
            }
            if (pendingRibbonLook)
            {
                Color? before = originalRibbonLook;
                pendingRibbonLook = false; originalRibbonLook = null;
                if (before != scene.BaseRibbonTint) { history.Push(() => RestoreBaseRibbonTint(before)); changed = true; }
            }
            if (changed)
            {
                // Selecting the base again reloads the inspector with the committed values.
                if (Equals(styleTarget, SceneSurface.Base)) SelectTarget(SceneSurface.Base);
                SaveScene();
            }
        }

        private void ApplyToGroup(Decoration toy, StyleChoice choice)
        {
            // Every decoration in the same group gets the same style, and the undo below restores
            // each one to its own earlier values.
            List<Decoration> group = GroupOf(toy);
            // Scale counts only for toppers and modes are compared after Normalize, so values
            // PaintItem would not change do not count as differences.
            if (group.All(d => d.Style.Equals(choice.Material) &&
                (!Catalog.IsTopper(d.Shape) || d.Scale == choice.Scale) &&
                d.LampBrightness == choice.Glow && GarlandModes.Normalize(d.Shape, d.LampMode) == GarlandModes.Normalize(d.Shape, choice.Mode))) return;
            if (pendingStyleUndo == null)
            {
                // Previous values are kept in the same order as group, which the undo loop needs
                // because it matches them by index.
                StyleChoice[] previous = group.Select(d => new StyleChoice { Material = d.Style, Glow = d.LampBrightness, Mode = d.LampMode, Scale = d.Scale }).ToArray();
                pendingStyleUndo = () => { for (int i = 0; i < group.Count; i++) PaintItem(group[i], previous[i]); };
            }
            foreach (Decoration item in group) PaintItem(item, choice);
            dirty = true;
        }

        private void PaintItem(Decoration toy, StyleChoice choice)
        {
            toy.Style = choice.Material;
            toy.LampBrightness = choice.Glow;
            toy.LampMode = choice.Mode;
            // A topper scale of zero or less becomes 1, and the base is fitted to the window again
            // because a topper's size changes the layout.
            if (Catalog.IsTopper(toy.Shape)) { toy.Scale = choice.Scale > 0 ? choice.Scale : 1; FitBaseInWindow(); }
            // A visual is either a StrandArt or a PhotoOrnament; photos are resized and
            // repositioned after their style changes.
            StrandArt strand = visuals[toy] as StrandArt;
            if (strand != null) { if (Catalog.IsLightStrand(toy.Shape)) strand.SetLampStyle(choice.Glow, toy.Color); strand.SetStyle(choice.Material); strand.SetLightMode(choice.Mode); }
            else { PhotoOrnament photo = (PhotoOrnament)visuals[toy]; photo.SetStyle(choice.Material); SizeToy(toy); PositionToy(toy, true); }
            lampLight.RequestUpdate();
        }

        /// <summary>
        /// Base colors are committed first and save the scene on their own; the general pending
        /// undo is then pushed and saved only if one exists.
        /// </summary>
        private void CommitStyle()
        {
            CommitBaseColors();
            if (pendingStyleUndo == null) return;
            history.Push(pendingStyleUndo);
            pendingStyleUndo = null;
            SaveScene();
        }

        private void InitializeAccountPages()
        {
            editor.ProfileSectionChanged += ShowEmbeddedProfile;
            editor.InboxRequested += LoadInbox;
            editor.InboxReadRequested += MarkLetterRead;
            // The inbox is polled only while logged in and not quitting.
            inboxTimer.Tick += (_, __) => { if (marketAccount.LoggedIn && !quitting) LoadInbox(""); };
            inboxTimer.Start();
            // When the window closes, polling stops and any embedded profile is released.
            Closed += (_, __) => { inboxTimer.Stop(); CloseEmbeddedProfile(); };
        }

        private void CloseEmbeddedProfile()
        {
            if (embeddedProfile == null) return;
            // The editor stops showing the profile content before that content is disposed.
            editor.SetProfileContent(null);
            embeddedProfile.DisposeEmbedded();
            embeddedProfile = null;
        }

        private void ShowEmbeddedProfile(bool active)
        {
            if (!active) { CloseEmbeddedProfile(); return; }
            // Any existing embedded profile is closed first, so only one is alive at a time.
            CloseEmbeddedProfile();
            // With no library, the statistics come from an empty entry list.
            MarketProfileStatistics statistics = MarketProfileStatistics.FromEntries(library == null ? new TreeLibrary.Entry[0] : library.Entries);
            embeddedProfile = new MarketAccountWindow(marketAccount, statistics, editor.OpenMarketPage)
            {
                ErrorNotification = NotifyMarketAccountError
            };
            editor.SetProfileContent(embeddedProfile.EmbedContent());
            embeddedProfile.ActivateEmbedded();
        }



        private string OriginPath { get { return Path.Combine(Path.GetDirectoryName(statePath), "active-tree-origin.xml"); } }

        /// <summary>
        /// If reading the library fails with one of the handled error types, library stays null and
        /// the message says trees.xml was not changed; other exceptions are rethrown. The event
        /// handlers are wired either way.
        /// </summary>
        private void InitializeLibrary()
        {
            marketAccount = new MarketAccountClient();
            InitializeAccountPages();
            try
            {
                library = new TreeLibrary(Path.Combine(Path.GetDirectoryName(statePath), "trees.xml"));
                ReadCurrentOrigin();
                editor.SetSavedTrees(library.Entries, null);
            }
            catch (Exception e)
            {
                if (!LibraryError(e)) throw;
                editor.LibraryMessage(AppLanguage.T("Не удалось прочитать Мои ёлки. Файл trees.xml сохранён без изменений. ") + e.Message);
            }
            editor.SaveTreeRequested += SaveNamedTree;
            editor.LoadTreeRequested += LoadNamedTree;
            editor.DeleteTreeRequested += DeleteNamedTree;
            editor.LibraryShareRequested += ShareLibraryEntryAsync;
            editor.MarketAccountRequested += OpenMarketAccount;
            editor.ProfileRequested += editor.OpenProfilePage;
            marketNetwork = new MarketNetworkClient(marketAccount);
            InitializeNetworkThumbnails();
            editor.LoadLibraryLikeCount = RefreshRemoteLikes;
            editor.NetworkRefreshRequested += LoadNetworkCatalogAsync;
            editor.NetworkPublishRequested += PublishOnMarket;
            editor.NetworkInspectRequested += InspectMarketTreeAsync;
            editor.NetworkHeartRequested += ToggleNetworkHeart;
            editor.NetworkBlockRequested += BlacklistAuthor;
            editor.LoadFavoriteTreeRequested += LoadFavoriteTree;
            editor.RemoveFavoriteTreeRequested += RemoveNetworkHeart;
            // BeginInvoke queues UpdateMarketSession on the window's dispatcher, so it runs on the
            // UI thread whatever thread raises SessionChanged.
            marketAccount.SessionChanged += () => Dispatcher.BeginInvoke(new Action(UpdateMarketSession));
            UpdateMarketSession();
        }

        /// <summary>
        /// These exception types are treated as storage problems to report to the user; anything
        /// else propagates.
        /// </summary>
        private static bool LibraryError(Exception e) { return e is IOException || e is UnauthorizedAccessException || e is System.Xml.XmlException || e is InvalidOperationException; }

        private void ReadCurrentOrigin()
        {
            if (!File.Exists(OriginPath)) return;
            // DTDs are refused, external resolution is off, and the document is capped at 4096
            // characters; a larger file makes the reader throw XmlException, which LibraryError
            // accepts.
            XmlReaderSettings safe = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 4096 };
            XElement data;
            using (XmlReader reader = XmlReader.Create(OriginPath, safe)) data = XElement.Load(reader);
            // Only a "tree" root with origin="market" counts; other content is ignored and no
            // imported tree is set.
            if (data.Name != "tree" || (string)data.Attribute("origin") != "market") return;
            currentImportedTree = new TreeLibrary.Entry { Data = data };
            // When the file lacks tracking="items" and no scene item carries a MarketSource, the
            // whole scene is marked imported with the stored marketId.
            if ((string)data.Attribute("tracking") != "items" && !scene.Items.Any(t => !string.IsNullOrEmpty(t.MarketSource))) MarketPublicationPolicy.MarkImported(scene, (string)data.Attribute("marketId"));
        }

        private void WriteCurrentOrigin()
        {
            // tracking="items" is always written. With no imported tree the file has no origin
            // attribute, so ReadCurrentOrigin ignores it.
            XElement data = new XElement("tree", new XAttribute("tracking", "items"));
            if (currentImportedTree != null)
                foreach (string name in new[] { "origin", "author", "authorId", "marketId" })
                    data.SetAttributeValue(name, (string)currentImportedTree.Data.Attribute(name) ?? "");
            Scene.WriteXml(OriginPath, data);
        }

        private System.Windows.Media.Imaging.BitmapSource TreePreview()
        {
            return MarketThumbnail.Capture(surface);
        }

        private void SaveNamedTree(string name, string id)
        {
            if (library == null) { editor.LibraryMessage(AppLanguage.T("Библиотека недоступна. Файл trees.xml не изменён.")); return; }
            try
            {
                // An imported tree keeps its author signature unless the publication policy
                // reports no problem, in which case it is saved as the user's own.
                bool keepImportedOrigin = currentImportedTree != null && MarketPublicationPolicy.Problem(scene) == null;
                // A non-null id means overwriting an entry. That is refused when the id is
                // unknown, when the entry is imported, or when the current tree must stay signed;
                // the exception is reported through the catch below.
                if (id != null && ((!keepImportedOrigin && currentImportedTree != null) || library.Find(id) == null || library.Find(id).IsImported)) throw new InvalidOperationException("Импортированную ёлку можно сохранить только с подписью автора.");
                // Pending edits are committed and the scene saved before the snapshot, so the
                // library entry matches what is on screen.
                CommitDarkness(); CommitAmount(); CommitStyle(); SaveScene();
                TreeLibrary.Entry entry = currentImportedTree != null && !keepImportedOrigin
                    ? library.SaveImported(name, currentImportedTree.Author, currentImportedTree.AuthorId, (string)currentImportedTree.Data.Attribute("marketId"), scene, snow.CaptureAccumulation(), TreePreview(), true)
                    : library.Save(name, scene, snow.CaptureAccumulation(), TreePreview(), id);
                if (keepImportedOrigin) { currentImportedTree = null; WriteCurrentOrigin(); }
                // Imported entries get no current id, so a later save does not target them as an
                // overwrite.
                currentSavedTree = entry.IsImported ? null : entry.Id;
                editor.SetSavedTrees(library.Entries, currentSavedTree);
                editor.LibraryMessage(AppLanguage.T("Сохранено: «") + entry.Name + "».");
            }
            catch (Exception e)
            {
                if (!LibraryError(e)) throw;
                editor.LibraryMessage(AppLanguage.T("Не удалось сохранить ёлку: ") + e.Message);
            }
        }

        private void LoadNamedTree(string id)
        {
            if (library == null) return;
            TreeLibrary.Entry entry = library.Find(id);
            // Entries that were imported are loaded as market trees, so they keep their origin
            // marking.
            LoadLibraryTree(entry, entry != null && entry.IsImported);
        }

        private void LoadFavoriteTree(string id)
        {
            TreeLibrary.Entry entry;
            // Ids not among the current favorites are ignored.
            if (networkFavorites.TryGetValue(id, out entry)) LoadLibraryTree(entry, true);
        }

        private bool LoadLibraryTree(TreeLibrary.Entry entry, bool fromMarket)
        {
            if (entry == null) return false;
            try
            {
                // The design is read before anything is changed, so a read failure leaves the
                // current scene as it was.
                FirSnow.Accumulation mass; Scene design = TreeLibrary.ReadDesign(entry, out mass);
                if (fromMarket && !design.Items.Any(t => !string.IsNullOrEmpty(t.MarketSource)))
                    MarketPublicationPolicy.MarkImported(design, (string)entry.Data.Attribute("marketId"));
                // Pending edits and gestures are closed first, so they form their own history
                // steps before the whole scene is replaced.
                CommitDarkness(); CommitAmount(); CommitStyle(); CancelGesture(); CancelStrand(); ClearDropPreview();
                scene.Height = treeHeight; scene.Left = FrameOrigin.X; scene.Top = FrameOrigin.Y;
                // before is built by writing the scene to XML and reading it back, after position
                // and height are set to the current frame, so the undo restores that state.
                Scene before = Scene.ReadElement(scene.ToElement()); FirSnow.Accumulation previousMass = snow.CaptureAccumulation();
                // The captured snow is written and read back against before, matching the snapshot
                // scene the undo restores.
                FirSnow.Accumulation previousSnow = previousMass == null ? null : TreeLibrary.ReadSnow(TreeLibrary.WriteSnow(scene, previousMass), before);
                string previousId = currentSavedTree; TreeLibrary.Entry previousOrigin = currentImportedTree;
                RestoreDesign(design, mass); currentSavedTree = fromMarket ? null : entry.Id;
                currentImportedTree = fromMarket ? entry : null; WriteCurrentOrigin();
                // The undo entry brings back the scene, snow, saved id and origin file, then
                // refreshes the library list.
                history.Push(() =>
                {
                    RestoreDesign(before, previousSnow); currentSavedTree = previousId;
                    currentImportedTree = previousOrigin; WriteCurrentOrigin(); if (library != null) editor.SetSavedTrees(library.Entries, currentSavedTree);
                });
                if (library != null) editor.SetSavedTrees(library.Entries, currentSavedTree);
                editor.LibraryMessage(AppLanguage.T("Загружено: «") + entry.Name + AppLanguage.T("». Кнопка «Отменить» вернёт предыдущую ёлку."));
                SaveScene(); return true;
            }
            catch (Exception e)
            {
                if (!LibraryError(e)) throw;
                editor.LibraryMessage(AppLanguage.T("Не удалось загрузить ёлку: ") + e.Message); return false;
            }
        }

        private void UpdateMarketSession()
        {
            if (quitting) return;
            // Every session change clears the favorites, thumbnails, inspection and network page
            // and increments marketSessionGeneration before reloading anything.
            CloseMarketInspection(); marketSessionGeneration++; networkFavorites.Clear(); editor.SetFavoriteTrees(networkFavorites.Values); ResetNetworkThumbnails();
            editor.SetNetworkPage(new MarketNetworkPage(), false);
            editor.SetMarketSession(marketAccount.LoggedIn, marketAccount.Nickname, marketAccount.AccountId);
            editor.ClearInbox(); editor.SetAccountNavigation(marketAccount.LoggedIn, marketAccount.Nickname);
            if (marketAccount.LoggedIn) LoadInbox("");
            LinkCurrentMarketLicenseAsync();
            if (marketAccount.IsConfigured) editor.RefreshMarketCatalog();
            else editor.NetworkMessage(AppLanguage.IsEnglish ? "The online market is not connected in this review build." : "Онлайн-рынок ещё не подключён в этой проверочной сборке.");
            if (marketAccount.LoggedIn) RefreshFavoritesAfterSession();
        }

        /// <summary>
        /// Catches all exceptions, so none leave this async void method. On failure favorites are
        /// cleared, and a message appears only for showable error types while not quitting.
        /// </summary>
        private async void RefreshFavoritesAfterSession()
        {
            if (!marketAccount.LoggedIn || !marketAccount.IsConfigured || quitting) return;
            try { await RefreshNetworkFavorites(); }
            catch (Exception e)
            {
                networkFavorites.Clear();
                editor.SetFavoriteTrees(networkFavorites.Values);
                if (quitting || !ShowableNetworkError(e)) return;
                editor.NetworkMessage((AppLanguage.IsEnglish ? "Could not update the ornaments automatically: " : "Не удалось автоматически обновить ёлочки: ") + MarketConnectionPolicy.Message(e));
            }
        }




        private void OpenMarketAccount()
        {
            MarketProfileStatistics statistics = MarketProfileStatistics.FromEntries(library == null ? new TreeLibrary.Entry[0] : library.Entries);
            var window = new MarketAccountWindow(editor, marketAccount, statistics, editor.OpenMarketPage);
            window.ErrorNotification = NotifyMarketAccountError;
            window.ShowDialog();
        }

        private static bool ShowableNetworkError(Exception e)
        {
            return e is System.IO.IOException || e is InvalidOperationException || e is ArgumentException
                || e is System.Net.WebException || e is NotSupportedException;
        }


        private void RunPendingMarketFilter()
        {
            // The pending filter is taken and cleared before loading, so each queued filter runs
            // at most once.
            NetworkMarketFilter filter = pendingNetworkFilter;
            pendingNetworkFilter = null;
            if (filter != null && !quitting) LoadNetworkCatalogAsync(filter);
        }


        /// <summary>
        /// Wraps a market tree in the same XML shape as a library entry: origin="market", marketId
        /// equal to the remote id, empty strings for a missing author, and snow only when the
        /// design has some.
        /// </summary>
        private static TreeLibrary.Entry RemoteEntry(MarketNetworkTree remote)
        {
            XElement data = new XElement("tree",
                new XAttribute("id", remote.Id),
                new XAttribute("name", remote.Title),
                new XAttribute("origin", "market"),
                new XAttribute("marketId", remote.Id),
                new XAttribute("author", remote.Author ?? ""),
                new XAttribute("authorId", remote.AuthorId ?? ""),
                remote.Design.Scene.ToElement());
            if (remote.Design.Snow != null) data.Add(TreeLibrary.WriteSnow(remote.Design.Scene, remote.Design.Snow));
            TreeLibrary.Entry entry = new TreeLibrary.Entry { Data = data };
            entry.SetMarketLikes(remote.Likes, false);
            return entry;
        }



    }
}
