/*
 * A borderless, transparent WPF window shows four season cards in a row. Only card 0, winter, can
 * be launched; the other three show a blurred illustration under a lock overlay with a status
 * label. The constructor sizes the window to the work area, loads the illustration atlas and the
 * icon from embedded resources, fills the window's resource dictionary in ApplyTheme, and then
 * builds the visual tree in Build. Every colour is attached by resource key, so calling ApplyTheme
 * again restyles the open window in place. Confirming winter in a modal dialog saves the
 * default-mode checkbox through SeasonModes, sets WinterChosen and closes the window.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using Microsoft.Win32;
using Path = System.Windows.Shapes.Path;

namespace DesktopFir {
    internal sealed class ModeSelectionWindow : Window {
        /// <summary>
        /// Set to true only in Launch, after the confirmation dialog returns OK. Closing by the
        /// caption button, by Escape or in any other way leaves it false, so reading it after the
        /// window closes tells a confirmed winter launch apart from a dismissal.
        /// </summary>
        internal bool WinterChosen { get; private set; }
        /// <summary>
        /// Path handed unchanged to SeasonModes, both for reading the initial checkbox state and
        /// for saving it on launch.
        /// </summary>
        private readonly string preferences;
        private readonly bool english;
        /// <summary>
        /// The per-card arrays are indexed 0 to 3 in season order and are filled by BuildCard.
        /// FitWindow and ApplyTheme run in the constructor before Build, so code that walks these
        /// arrays outside Select must tolerate null entries.
        /// </summary>
        private readonly Border[] cards = new Border[4];
        private readonly Button[] cardSelectors = new Button[4];
        private readonly System.Windows.Controls.Image[] pictures = new System.Windows.Controls.Image[4];
        private readonly RowDefinition[] copyRows = new RowDefinition[4];
        private readonly Grid[] copyBlocks = new Grid[4];
        private readonly TextBlock[] descriptions = new TextBlock[4];
        private readonly CheckBox makeDefault = new CheckBox();
        private readonly TextBlock footer = new TextBlock();
        /// <summary>
        /// Embedded image split into a 2×2 grid; Illustration crops one quarter per season index.
        /// </summary>
        private readonly BitmapSource atlas;
        /// <summary>
        /// Host brush whose Color changes are watched through themeDescriptor, so a host theme
        /// switch triggers RefreshSystem.
        /// </summary>
        private readonly SolidColorBrush hostThemeProbe;
        private readonly DependencyPropertyDescriptor themeDescriptor;
        /// <summary>
        /// Refreshed on each ApplyTheme and used only to choose the locked-card scrim alpha.
        /// </summary>
        private bool dark;
        /// <summary>
        /// Set first in the Closed handler, so a RefreshSystem call already queued through
        /// BeginInvoke does nothing once it runs.
        /// </summary>
        private bool closed;
        /// <summary>
        /// Index of the highlighted card. Only Select writes it, after a range check, and Build
        /// starts it at 0.
        /// </summary>
        private int selected;
        private readonly string[] ids = { "winter", "spring", "summer", "autumn" };
        /// <summary>
        /// After Build this grid has five rows: caption, prompt, gallery, checkbox and footer.
        /// ApplyCompactLayout checks the row count to know whether Build has run yet.
        /// </summary>
        private readonly Grid root = new Grid();

        /// <summary>
        /// The order of the steps matters here. FitWindow runs before any rows exist, so its
        /// ApplyCompactLayout call returns early and Build repeats it. ApplyTheme fills the
        /// resource keys before Build attaches references to them. Event subscriptions come after
        /// Build, so cards and selection already exist when a change arrives.
        /// </summary>
        internal ModeSelectionWindow(string preferenceFile) {
            preferences = preferenceFile;
            english = AppLanguage.IsEnglish;
            Title = "Снежно";
            FontFamily = SystemFonts.MessageFontFamily;
            FontSize = SystemFonts.MessageFontSize;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Sizes are derived from the current work area only once here; later changes to the
            // work area do not resize the window.
            FitWindow(SystemParameters.WorkArea);
            atlas = Load("SeasonAtlas");
            // The icon stream is read fully during BitmapFrame.Create because of OnLoad, so
            // disposing it at the end of the using block is fine.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("DesktopFir.AppIcon.ico"))
                Icon = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            hostThemeProbe = (SolidColorBrush)AppTheme.Brush("Background");
            themeDescriptor = DependencyPropertyDescriptor.FromProperty(SolidColorBrush.ColorProperty, typeof(SolidColorBrush));
            ApplyTheme();
            Build();
            // These are static event sources that hold a reference to this window until the Closed
            // handler below unsubscribes them.
            themeDescriptor.AddValueChanged(hostThemeProbe, HostThemeChanged);
            SystemEvents.UserPreferenceChanged += SystemChanged;
            SystemParameters.StaticPropertyChanged += ParameterChanged;
            // Unsubscribing on Closed releases the static events so the closed window is no longer
            // called back.
            Closed += delegate {
                closed = true;
                themeDescriptor.RemoveValueChanged(hostThemeProbe, HostThemeChanged);
                SystemEvents.UserPreferenceChanged -= SystemChanged;
                SystemParameters.StaticPropertyChanged -= ParameterChanged;
            };
        }

        /// <summary>
        /// Chooses between the Russian and English string using the language captured in the
        /// constructor. Text that has already been built does not change if the app language
        /// changes later.
        /// </summary>
        private string L(string ru, string en) { return english ? en : ru; }
        /// <summary>
        /// Index must be 0 to 3; any other value throws from the array access.
        /// </summary>
        private string SeasonName(int index) {
            string[] ru = { "Зима", "Весна", "Лето", "Осень" };
            string[] en = { "Winter", "Spring", "Summer", "Autumn" };
            return english ? en[index] : ru[index];
        }

        /// <summary>
        /// Fits within the work area minus a 24-pixel margin and caps the result at 1060×520. For
        /// example, a 1920×1040 work area gives 1060×520, and an 800×500 area gives 776×476.
        /// Math.Max keeps both sides at least 1 when the area is smaller than the margin.
        /// </summary>
        internal static Size FitToWorkArea(Rect area) {
            return new Size(Math.Min(1060, Math.Max(1, area.Width - 24)), Math.Min(520, Math.Max(1, area.Height - 24)));
        }

        /// <summary>
        /// The minimum sizes are capped by the fitted size so MinWidth and MinHeight never exceed
        /// Width and Height. For a 1060×520 fit, MinWidth is 800 and MinHeight is min(550, 520) =
        /// 520. Any work area under 534 pixels high gives a height below 510, which switches on the
        /// compact layout.
        /// </summary>
        internal void FitWindow(Rect area) {
            Size size = FitToWorkArea(area);
            MinWidth = Math.Min(800, size.Width);
            MinHeight = Math.Min(550, size.Height);
            MaxWidth = area.Width;
            MaxHeight = area.Height;
            Width = size.Width;
            Height = size.Height;
            ApplyCompactLayout();
        }

        /// <summary>
        /// Returns early until Build has added the five root rows. Compact mode shrinks the prompt,
        /// checkbox and footer rows by 12, 5 and 8 pixels, 25 in total, while giving each card's
        /// text row 96 pixels instead of 84, so descriptions keep room to wrap in a shorter window.
        /// </summary>
        private void ApplyCompactLayout() {
            if (root.RowDefinitions.Count < 5) return;
            bool compact = Height < 510;
            root.RowDefinitions[1].Height = new GridLength(compact ? 46 : 58);
            root.RowDefinitions[3].Height = new GridLength(compact ? 38 : 43);
            root.RowDefinitions[4].Height = new GridLength(compact ? 28 : 36);
            for (int i = 0; i < 4; i++) {
                if (copyRows[i] != null) copyRows[i].Height = new GridLength(compact ? 96 : 84);
                if (copyBlocks[i] != null) copyBlocks[i].Margin = new Thickness(9, compact ? 5 : 9, 9, 0);
                if (descriptions[i] != null) descriptions[i].Margin = new Thickness(0, compact ? 4 : 6, 0, compact ? 0 : 4);
            }
        }

        /// <summary>
        /// With the OnLoad cache option, the whole stream is decoded inside EndInit, so the stream
        /// can be disposed right after. Freeze makes the bitmap immutable and usable from any
        /// thread. A missing resource throws FileNotFoundException carrying the resource name.
        /// </summary>
        private static BitmapSource Load(string name) {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) {
                if (stream == null) throw new FileNotFoundException(name);
                var image = new BitmapImage();
                image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream; image.EndInit(); image.Freeze();
                return image;
            }
        }

        /// <summary>
        /// Frozen brushes cannot be changed later and can be shared freely.
        /// </summary>
        private static SolidColorBrush Brush(Color color) { var b = new SolidColorBrush(color); b.Freeze(); return b; }
        private static SolidColorBrush Brush(string color) { return Brush((Color)ColorConverter.ConvertFromString(color)); }
        /// <summary>
        /// Replacing an entry updates every element that refers to the key through a resource
        /// reference.
        /// </summary>
        private void Resource(string key, Brush value) { Resources[key] = value; }

        /// <summary>
        /// In high contrast mode, most keys switch to SystemColors; otherwise they take AppTheme
        /// brushes. LockedScrim is built from the AppTheme background either way. OnAccent is white
        /// or near-black, chosen by Contrast from the accent colour. The final loop redraws card
        /// borders from selection only, so a hovered but unselected card shows Edge until its next
        /// hover event.
        /// </summary>
        internal void ApplyTheme() {
            bool high = SystemParameters.HighContrast; dark = AppTheme.IsDark;
            var accent = (SolidColorBrush)AppTheme.Brush("Accent");
            var accentColor = high ? SystemColors.HighlightColor : accent.Color;
            Resource("Ink", high ? SystemColors.WindowTextBrush : AppTheme.Brush("Foreground"));
            Resource("Muted", high ? SystemColors.WindowTextBrush : AppTheme.Brush("Secondary"));
            Resource("Surface", high ? SystemColors.WindowBrush : AppTheme.Brush("Surface"));
            Resource("Background", high ? SystemColors.WindowBrush : AppTheme.Brush("Background"));
            Resource("Edge", high ? SystemColors.WindowTextBrush : AppTheme.Brush("Border"));
            Resource("Accent", high ? SystemColors.HighlightBrush : accent);
            Resource("OnAccent", high ? SystemColors.HighlightTextBrush : Brush(Contrast(accentColor)));
            // Both colours are read from AppTheme even in high contrast, because the scrim and the
            // non-high-contrast badge need their RGB values.
            var surface = ((SolidColorBrush)AppTheme.Brush("Surface")).Color;
            var background = ((SolidColorBrush)AppTheme.Brush("Background")).Color;
            // Alpha 230 keeps the badge mostly opaque over the illustration.
            Resource("Badge", high ? SystemColors.WindowBrush : Brush(Color.FromArgb(230, surface.R, surface.G, surface.B)));
            // The scrim uses the background colour at alpha 90 when dark and 85 otherwise, dimming
            // the blurred art for locked seasons.
            Resource("LockedScrim", Brush(Color.FromArgb((byte)(dark ? 90 : 85), background.R, background.G, background.B)));
            // The close button's resting opacity. It is 1.0 in high contrast so that button is
            // never faded.
            Resources["CaptionOpacity"] = high ? 1.0 : 0.68;
            FontFamily = SystemFonts.MessageFontFamily;
            FontSize = SystemFonts.MessageFontSize;
            // Cards are null while the constructor's first ApplyTheme runs, before Build.
            for (int i = 0; i < cards.Length; i++) if (cards[i] != null) cards[i].SetResourceReference(Border.BorderBrushProperty, i == selected ? "Accent" : "Edge");
        }

        /// <summary>
        /// Computes weighted luminance with weights 0.2126, 0.7152 and 0.0722 and picks white text
        /// when the result is at most 160. For an accent of (0,120,215), the sum is 0 + 85.8 + 15.5
        /// = 101.3, so the text is white.
        /// </summary>
        private static Color Contrast(Color c) { return 0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B <= 160 ? Colors.White : Color.FromRgb(12, 20, 34); }
        private void HostThemeChanged(object sender, EventArgs e) { RefreshSystem(); }
        private void SystemChanged(object sender, UserPreferenceChangedEventArgs e) { RefreshSystem(); }
        private void ParameterChanged(object sender, PropertyChangedEventArgs e) { RefreshSystem(); }
        /// <summary>
        /// The three change handlers all end here. System events can arrive on another thread, so
        /// the call is re-posted to the window's dispatcher and the guards are checked again when
        /// the posted call runs.
        /// </summary>
        private void RefreshSystem() {
            if (closed || Dispatcher.HasShutdownStarted) return;
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(RefreshSystem)); return; }
            ApplyTheme();
        }

        /// <summary>
        /// The size is the system message font size plus extra. The foreground is a resource
        /// reference by key, so theme changes recolour the text.
        /// </summary>
        private TextBlock Text(string value, string color = "Ink", double extra = 0, FontWeight? weight = null) {
            var block = new TextBlock { Text = value, TextWrapping = TextWrapping.Wrap, FontSize = SystemFonts.MessageFontSize + extra, FontFamily = SystemFonts.MessageFontFamily, FontWeight = weight ?? FontWeights.Normal };
            block.SetResourceReference(TextBlock.ForegroundProperty, color);
            return block;
        }

        /// <summary>
        /// Builds the entire visual tree and must run once, after ApplyTheme and before any call to
        /// Select.
        /// </summary>
        private void Build() {
            var outer = new Border { CornerRadius = new CornerRadius(17), BorderThickness = new Thickness(1) };
            outer.SetResourceReference(Border.BackgroundProperty, "Background");
            outer.SetResourceReference(Border.BorderBrushProperty, "Edge");
            Content = outer;
            outer.Child = root;
            // The root rows are: caption (28 px), prompt (58), gallery (star, taking the rest),
            // checkbox (43) and footer (36). ApplyCompactLayout overwrites rows 1, 3 and 4.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(28) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(58) });
            root.RowDefinitions.Add(new RowDefinition());
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(43) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(36) });

            var captionRow = new Grid();
            var window = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            // Uses the shared flat template, then sets a fixed size so the glyph sits in a square
            // hit area.
            var minimize = FlatButton("−", false); minimize.Width = 36; minimize.Height = 26; minimize.FontSize = 18; minimize.Padding = new Thickness(0);
            minimize.Click += delegate { WindowState = WindowState.Minimized; };
            var close = FlatButton("×", false); close.Width = 26; close.Height = 26; close.FontSize = 17; close.Padding = new Thickness(0); close.Margin = new Thickness(0, 1, 6, 0);
            close.Background = Brushes.Transparent;
            // SubdueClose replaces the foreground and opacity with style-driven values and a hover
            // or focus highlight.
            SubdueClose(close);
            close.Click += delegate { Close(); };
            AutomationProperties.SetName(minimize, L("Свернуть", "Minimize"));
            AutomationProperties.SetName(close, L("Закрыть", "Close"));
            window.Children.Add(minimize); window.Children.Add(close);
            captionRow.Children.Add(window);
            root.Children.Add(captionRow);

            var prompt = Text(L("Выберите режим", "Choose a mode"), extra: 13, weight: FontWeights.SemiBold);
            prompt.HorizontalAlignment = HorizontalAlignment.Center; prompt.VerticalAlignment = VerticalAlignment.Center;
            prompt.Margin = new Thickness(0, 0, 0, 8);
            Grid.SetRow(prompt, 1);
            root.Children.Add(prompt);

            // Four star columns of equal width, so each card gets a quarter of the width between
            // the margins.
            var gallery = new Grid { Margin = new Thickness(14, 0, 14, 0) };
            for (int i = 0; i < 4; i++) gallery.ColumnDefinitions.Add(new ColumnDefinition());
            for (int i = 0; i < 4; i++) {
                var card = BuildCard(i);
                Grid.SetColumn(card, i);
                gallery.Children.Add(card);
            }
            Grid.SetRow(gallery, 2);
            root.Children.Add(gallery);

            makeDefault.Content = L("Сделать основным режимом", "Make this the default mode");
            makeDefault.FontSize = SystemFonts.MessageFontSize; makeDefault.FontFamily = SystemFonts.MessageFontFamily;
            makeDefault.SetResourceReference(Control.ForegroundProperty, "Ink");
            makeDefault.HorizontalAlignment = HorizontalAlignment.Center; makeDefault.VerticalAlignment = VerticalAlignment.Center;
            makeDefault.VerticalContentAlignment = VerticalAlignment.Center;
            // Starts from the saved preference read through SeasonModes.
            makeDefault.IsChecked = ReadDefault();
            makeDefault.Cursor = Cursors.Hand;
            makeDefault.Template = CheckboxTemplate();
            // Gives screen readers the same label that is shown.
            AutomationProperties.SetName(makeDefault, Convert.ToString(makeDefault.Content));
            Grid.SetRow(makeDefault, 3);
            root.Children.Add(makeDefault);

            var footerRow = new Border { BorderThickness = new Thickness(0, 1, 0, 0), Margin = new Thickness(25, 0, 25, 0) };
            footerRow.SetResourceReference(Border.BorderBrushProperty, "Edge");
            footer.Text = L("Режим можно изменить в настройках приложения", "You can change the mode in the app settings");
            footer.FontSize = SystemFonts.MessageFontSize; footer.FontFamily = SystemFonts.MessageFontFamily;
            footer.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            footer.HorizontalAlignment = HorizontalAlignment.Center; footer.VerticalAlignment = VerticalAlignment.Center;
            footer.TextWrapping = TextWrapping.Wrap;
            footerRow.Child = footer;
            Grid.SetRow(footerRow, 4);
            root.Children.Add(footerRow);
            // Now that the rows exist, this applies the compact sizes if FitWindow chose a short
            // window.
            ApplyCompactLayout();

            // A transparent brush, unlike a null background, makes empty parts of the grid
            // hit-testable, so clicks there can start a drag.
            root.Background = Brushes.Transparent;
            // DragMove throws unless the left button is down, hence the button check. ClickCount 1
            // ignores the second click of a double-click. CanDragFrom keeps clicks on buttons and
            // cards from being taken over by the drag.
            root.PreviewMouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e) {
                if (e.ClickCount == 1 && Mouse.LeftButton == MouseButtonState.Pressed && CanDragFrom(e.OriginalSource as DependencyObject)) { DragMove(); e.Handled = true; }
            };
            // Must come after the gallery is built, because Select reaches every card without null
            // checks.
            Select(0);
            // Escape closes the window without launching, so WinterChosen stays false.
            PreviewKeyDown += delegate(object sender, KeyEventArgs e) { if (e.Key == Key.Escape) { Close(); e.Handled = true; } };
        }

        /// <summary>
        /// Column is index % 2 and row is index / 2. With a 1024×1024 atlas, each tile is 512×512
        /// and index 3 starts at (512,512). With odd atlas sizes, integer division drops the last
        /// pixel row or column.
        /// </summary>
        private BitmapSource Illustration(int index) {
            int width = atlas.PixelWidth / 2, height = atlas.PixelHeight / 2;
            var cropped = new CroppedBitmap(atlas, new Int32Rect((index % 2) * width, (index / 2) * height, width, height));
            cropped.Freeze(); return cropped;
        }
        /// <summary>
        /// Index 1 is labelled as coming soon; every other index gets the in-development text.
        /// </summary>
        private string FutureStatus(int index) { return index == 1 ? L("Скоро", "Coming soon") : L("В разработке", "In development"); }

        private string Description(int index) {
            switch (index) {
            case 2: return L("Зелень, бабочки и солнечное настроение на рабочем столе.", "Greenery, butterflies and a sunny mood on your desktop.");
            case 1: return L("Цветы, лепестки и весеннее настроение на рабочем столе.", "Flowers, petals and a spring mood on your desktop.");
            case 0: return L("Снег, ёлка, гирлянды и снеговики на рабочем столе.", "Snow, a Christmas tree, garlands and snowmen on your desktop.");
            default: return L("Листопад, тёплые краски и уют на рабочем столе.", "Falling leaves, warm colours and comfort on your desktop.");
            }
        }

        /// <summary>
        /// Parses a new geometry from the markup for index 0 to 3 on each call; any other index
        /// throws.
        /// </summary>
        private Geometry SeasonIcon(int index) {
            string[] glyphs = {
                "M10,1 L10,19 M2.2,5.5 L17.8,14.5 M2.2,14.5 L17.8,5.5 M10,2 L7.8,4.2 M10,2 L12.2,4.2 M10,18 L7.8,15.8 M10,18 L12.2,15.8 M3,6 L6.1,5.7 M3,6 L4.2,8.9 M17,14 L13.9,14.3 M17,14 L15.8,11.1 M3,14 L6.1,14.3 M3,14 L4.2,11.1 M17,6 L13.9,5.7 M17,6 L15.8,8.9",
                "M10,6 C6,-1 2,3 5,8 C-1,10 3,15 7,13 C8,20 14,17 13,12 C20,13 19,6 14,7 C16,0 9,-1 10,6 Z M8,9 A2,2 0 1 0 12,9 A2,2 0 1 0 8,9",
                "M10,1 L10,3 M10,17 L10,19 M1,10 L3,10 M17,10 L19,10 M3.6,3.6 L5,5 M15,15 L16.4,16.4 M3.6,16.4 L5,15 M15,5 L16.4,3.6 M6,10 A4,4 0 1 0 14,10 A4,4 0 1 0 6,10",
                "M3,17 C1,8 7,2 17,2 C18,10 14,17 3,17 Z M2,19 L14,5 M8,12 L6,7 M10,10 L15,11"
            };
            return Geometry.Parse(glyphs[index]);
        }

        // UI automation and keyboard activation use the same guarded path as
        // the card selector. Future seasons are never activated.
        internal void ActivateCard(int index) {
            Select(index);
            // Launch itself also returns unless selected is 0, so the Select call above must come
            // first.
            if (index == 0) Launch();
        }

        /// <summary>
        /// Returns the Button that wraps the card border, not the border itself, and records the
        /// pieces in the per-card arrays. The render transform group keeps scale at position 0 and
        /// translate at position 1, which AnimateHover relies on.
        /// </summary>
        private FrameworkElement BuildCard(int index) {
            var card = new Border { CornerRadius = new CornerRadius(15), BorderThickness = new Thickness(1), Padding = new Thickness(8), Margin = new Thickness(6) };
            card.SetResourceReference(Border.BackgroundProperty, "Surface"); card.SetResourceReference(Border.BorderBrushProperty, "Edge");
            cards[index] = card;
            var scale = new TransformGroup(); scale.Children.Add(new ScaleTransform(1, 1)); scale.Children.Add(new TranslateTransform());
            card.RenderTransform = scale; card.RenderTransformOrigin = new Point(.5, .5);
            card.MouseEnter += delegate { Hover(index, true); };
            card.MouseLeave += delegate { Hover(index, false); };

            var stack = new Grid();
            stack.RowDefinitions.Add(new RowDefinition());
            copyRows[index] = new RowDefinition { Height = new GridLength(84) };
            stack.RowDefinitions.Add(copyRows[index]);
            card.Child = stack;

            var artArea = new Grid();
            var artwork = new Grid { ClipToBounds = true, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top };
            artArea.Children.Add(artwork);
            // Keeps the artwork a square of the smaller side, with rounded clipping of radius 10.
            // For example, a 240×180 area gives a 180×180 square. Math.Max avoids a zero size
            // during the first layout pass.
            artArea.SizeChanged += delegate {
                double side = Math.Max(1, Math.Min(artArea.ActualWidth, artArea.ActualHeight));
                artwork.Width = artwork.Height = side;
                artwork.Clip = new RectangleGeometry(new Rect(0, 0, side, side), 10, 10);
            };
            pictures[index] = new System.Windows.Controls.Image { Source = Illustration(index), Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
            RenderOptions.SetBitmapScalingMode(pictures[index], BitmapScalingMode.HighQuality);
            artwork.Children.Add(pictures[index]);
            // Only winter gets the available badge; every other season is blurred and covered by
            // the lock overlay.
            if (index == 0) {
                // Status badge belongs to the illustration, not to caption ink.
                var badge = new Border { CornerRadius = new CornerRadius(12), Padding = new Thickness(9, 4, 9, 4), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(6) };
                badge.SetResourceReference(Border.BackgroundProperty, "Badge");
                badge.Child = Text(L("✓ Доступно", "✓ Available"));
                artwork.Children.Add(badge);
            } else {
                pictures[index].Effect = new BlurEffect { Radius = 5.5, KernelType = KernelType.Gaussian, RenderingBias = RenderingBias.Performance };
                // Caches the blurred result as a bitmap at scale 1, so the blur effect is not
                // recomputed on every frame while the card animates.
                pictures[index].CacheMode = new BitmapCache(1);
                // The scrim colour comes from LockedScrim, so it follows theme changes.
                var locked = new Grid(); locked.SetResourceReference(Panel.BackgroundProperty, "LockedScrim");
                var overlay = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                var lockPath = new Path { Width = 32, Height = 40, Stretch = Stretch.Uniform, StrokeThickness = 1.8, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round, Data = Geometry.Parse("M7,16 L7,10 C7,-2 25,-2 25,10 L25,16 M9,16 L23,16 C28,16 31,19 31,24 L31,33 C31,37 28,40 24,40 L8,40 C4,40 1,37 1,33 L1,24 C1,19 4,16 9,16 Z M14,30 C10,28 12,24 16,24 C20,24 22,28 18,30 L18,34 C18,36 14,36 14,34 Z"), HorizontalAlignment = HorizontalAlignment.Center };
                lockPath.SetResourceReference(Shape.StrokeProperty, "Ink");
                overlay.Children.Add(lockPath);
                var status = Text(FutureStatus(index), extra: 1, weight: FontWeights.SemiBold);
                status.HorizontalAlignment = HorizontalAlignment.Center; status.Margin = new Thickness(8, 9, 8, 0);
                overlay.Children.Add(status); locked.Children.Add(overlay); artwork.Children.Add(locked);
            }
            stack.Children.Add(artArea);

            // ApplyCompactLayout later changes this top margin between 9 and 5.
            var copy = new Grid { Margin = new Thickness(9, 9, 9, 0) };
            copyBlocks[index] = copy;
            copy.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); copy.RowDefinitions.Add(new RowDefinition());
            Grid.SetRow(copy, 1); stack.Children.Add(copy);
            var header = new StackPanel { Orientation = Orientation.Horizontal };
            var icon = new Path { Data = SeasonIcon(index), Width = 20, Height = 20, Stretch = Stretch.Uniform, StrokeThickness = 1.25, Opacity = .8, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 7, 0) };
            icon.SetResourceReference(Shape.StrokeProperty, "Ink"); header.Children.Add(icon);
            header.Children.Add(Text(SeasonName(index), extra: 13, weight: FontWeights.Bold)); copy.Children.Add(header);
            var desc = Text(Description(index), "Muted");
            descriptions[index] = desc;
            desc.Margin = new Thickness(0, 6, 0, 4);
            Grid.SetRow(desc, 1); copy.Children.Add(desc);

            // The bare ContentPresenter template drops the default button chrome, so only the card
            // border shows. Selection and hover are expressed through the card's border instead.
            var button = new Button { Content = card, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch, Cursor = Cursors.Hand };
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Stretch);
            button.Template = new ControlTemplate(typeof(Button)) { VisualTree = presenter };
            // Removing the focus visual means keyboard focus is shown only through the card's
            // selection border.
            button.FocusVisualStyle = null;
            // Winter is announced as openable; the other seasons are announced with their status
            // text.
            AutomationProperties.SetName(button, SeasonName(index) + (index == 0 ? L(", открыть режим", ", open mode") : ", " + FutureStatus(index)));
            button.Click += delegate(object sender, RoutedEventArgs e) { ActivateCard(index); e.Handled = true; };
            // Return activates the card. Left and Right wrap around through (index + 1) % 4 or
            // (index + 3) % 4, so Left on card 0 goes to card 3 and Right on card 3 goes to card
            // 0, and focus follows the selection.
            button.KeyDown += delegate(object sender, KeyEventArgs e) {
                if (e.Key == Key.Return) { ActivateCard(index); e.Handled = true; }
                else if (e.Key == Key.Left || e.Key == Key.Right) { int target = (index + (e.Key == Key.Right ? 1 : 3)) % 4; Select(target); cardSelectors[target].Focus(); e.Handled = true; }
            };
            cardSelectors[index] = button;
            return button;
        }

        /// <summary>
        /// Template with only a transparent Border, giving a button that is hit-testable across its
        /// area but draws nothing.
        /// </summary>
        private ControlTemplate EmptyHitTemplate() {
            var root = new FrameworkElementFactory(typeof(Border));
            root.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            return new ControlTemplate(typeof(Button)) { VisualTree = root };
        }

        /// <summary>
        /// Follows the system ClientAreaAnimation setting, so users who turn animations off get an
        /// instant state change.
        /// </summary>
        private void Hover(int index, bool entered) {
            AnimateHover(index, entered, SystemParameters.ClientAreaAnimation);
        }

        /// <summary>
        /// In the non-animated branch, passing null to BeginAnimation removes any running or held
        /// animation; without that, the local values set next would stay hidden. The animated
        /// branch eases over 170 ms to scale 1.022 and a 3-pixel lift. The border is Accent while
        /// hovered or selected.
        /// </summary>
        private void AnimateHover(int index, bool entered, bool animate) {
            var group = (TransformGroup)cards[index].RenderTransform;
            var scale = (ScaleTransform)group.Children[0]; var lift = (TranslateTransform)group.Children[1];
            if (!animate) {
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                lift.BeginAnimation(TranslateTransform.YProperty, null);
                scale.ScaleX = scale.ScaleY = 1; lift.Y = 0;
            } else {
                var duration = TimeSpan.FromMilliseconds(170);
                var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(entered ? 1.022 : 1, duration) { EasingFunction = ease });
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(entered ? 1.022 : 1, duration) { EasingFunction = ease });
                lift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(entered ? -3 : 0, duration) { EasingFunction = ease });
            }
            cards[index].SetResourceReference(Border.BorderBrushProperty, entered || selected == index ? "Accent" : "Edge");
        }

        /// <summary>
        /// Ignores indexes outside 0 to 3. The selected card's border grows to 2 while its padding
        /// drops to 7, so border plus padding stays 9 and the content does not shift. The default
        /// checkbox is enabled only for winter.
        /// </summary>
        internal void Select(int index) {
            if (index < 0 || index > 3) return;
            selected = index;
            for (int i = 0; i < cards.Length; i++) { cards[i].SetResourceReference(Border.BorderBrushProperty, i == selected ? "Accent" : "Edge"); cards[i].BorderThickness = new Thickness(i == selected ? 2 : 1); cards[i].Padding = new Thickness(i == selected ? 7 : 8); }
            makeDefault.IsEnabled = index == 0;
            footer.Text = L("Режим можно изменить в настройках приложения", "You can change the mode in the app settings");
        }

        /// <summary>
        /// Does nothing unless winter is selected. If the dialog is cancelled, the window stays
        /// open and nothing is saved.
        /// </summary>
        internal void Launch() {
            if (selected != 0) return;
            if (ConfirmMode(selected)) { SaveDefault(); WinterChosen = true; Close(); }
        }

        /// <summary>
        /// Walks up visual parents and falls back to logical parents for non-Visual nodes such as
        /// text runs. Reaching any button, text box, slider or card means no drag. A null source
        /// skips the loop and allows the drag.
        /// </summary>
        internal bool CanDragFrom(DependencyObject source) {
            for (var element = source; element != null; element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element)) {
                if (element is ButtonBase || element is TextBox || element is Slider) return false;
                foreach (var card in cards) if (ReferenceEquals(element, card)) return false;
            }
            return true;
        }

        /// <summary>
        /// Builds a modal, borderless confirmation window. ShowDialog blocks until it closes; only
        /// the OK click sets confirmed, so closing through the X, Back, Escape or any other way
        /// returns false.
        /// </summary>
        private bool ConfirmMode(int index) {
            bool confirmed = false;
            var dialog = new Window { Title = Title, Owner = this, Width = Math.Min(450, SystemParameters.WorkArea.Width - 24), SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent, ShowInTaskbar = false, FontFamily = SystemFonts.MessageFontFamily, FontSize = SystemFonts.MessageFontSize };
            // The dialog uses this window's dictionary instance, so ApplyTheme changes restyle the
            // open dialog as well.
            dialog.Resources = Resources;
            var surface = new StackPanel { Margin = new Thickness(23, 18, 23, 22) };
            var dlgClose = FlatButton("×", false); dlgClose.Width = 26; dlgClose.Height = 26; dlgClose.Padding = new Thickness(0); dlgClose.FontSize = 18; dlgClose.Background = Brushes.Transparent; dlgClose.HorizontalAlignment = HorizontalAlignment.Right; dlgClose.VerticalAlignment = VerticalAlignment.Top; dlgClose.Margin = new Thickness(0, 6, 6, 0);
            AutomationProperties.SetName(dlgClose, L("Закрыть", "Close"));
            dlgClose.Click += delegate { dialog.Close(); };
            var chosen = new Grid { Margin = new Thickness(0, 0, 28, 15) };
            chosen.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(78) });
            chosen.ColumnDefinitions.Add(new ColumnDefinition());
            var picture = new System.Windows.Controls.Image { Source = Illustration(index), Width = 64, Height = 64, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left };
            picture.Clip = new RectangleGeometry(new Rect(0, 0, 64, 64), 10, 10); chosen.Children.Add(picture);
            var title = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            title.Children.Add(Text(L("Выбран режим", "Selected mode"), "Muted"));
            var season = Text(SeasonName(index), extra: 12, weight: FontWeights.SemiBold); season.Margin = new Thickness(0, 3, 0, 0); title.Children.Add(season);
            Grid.SetColumn(title, 1); chosen.Children.Add(title);
            surface.Children.Add(chosen);
            var note = Text(L("Вы всегда можете изменить отображаемый режим через настройки приложения.", "You can always change the displayed mode in the app settings."));
            note.Margin = new Thickness(0, 0, 0, 21); surface.Children.Add(note);
            var actions = new Grid();
            actions.ColumnDefinitions.Add(new ColumnDefinition()); actions.ColumnDefinitions.Add(new ColumnDefinition());
            // IsCancel and IsDefault map Escape and Enter to Back and OK.
            var back = FlatButton(L("Назад к выбору", "Back to selection"), false); back.Height = 38; back.Margin = new Thickness(0, 0, 6, 0); back.IsCancel = true; back.Click += delegate { dialog.Close(); };
            var ok = FlatButton(L("ОК", "OK"), true); ok.Height = 38; ok.Margin = new Thickness(6, 0, 0, 0); ok.IsDefault = true; ok.Click += delegate { confirmed = true; dialog.Close(); };
            Grid.SetColumn(ok, 1); actions.Children.Add(back); actions.Children.Add(ok);
            surface.Children.Add(actions);
            // The close button is layered in the same grid cell as the content, pinned to the top
            // right.
            var shape = new Border { CornerRadius = new CornerRadius(16), BorderThickness = new Thickness(1), Child = null };
            var layers = new Grid { Background = Brushes.Transparent };
            layers.Children.Add(surface);
            layers.Children.Add(dlgClose);
            shape.Child = layers;
            shape.SetResourceReference(Border.BackgroundProperty, "Surface"); shape.SetResourceReference(Border.BorderBrushProperty, "Edge");
            dialog.Content = shape;
            surface.Background = Brushes.Transparent;
            // Reuses this window's CanDragFrom, so clicks on the dialog's buttons do not start a
            // drag.
            layers.PreviewMouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e) {
                if (e.ClickCount == 1 && Mouse.LeftButton == MouseButtonState.Pressed && CanDragFrom(e.OriginalSource as DependencyObject)) { dialog.DragMove(); e.Handled = true; }
            };
            dialog.PreviewKeyDown += delegate(object sender, KeyEventArgs e) { if (e.Key == Key.Escape) { dialog.Close(); e.Handled = true; } };
            dialog.ShowDialog();
            return confirmed;
        }

        /// <summary>
        /// ClearValue removes the local foreground that FlatButton set, because a local value would
        /// override the style setter. The base setters use the Muted colour and CaptionOpacity;
        /// hovering or keyboard focus raises opacity to 1 and switches to Ink.
        /// </summary>
        private void SubdueClose(Button button) {
            button.ClearValue(Control.ForegroundProperty);
            var style = new Style(typeof(Button));
            style.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("Muted")));
            style.Setters.Add(new Setter(UIElement.OpacityProperty, new DynamicResourceExtension("CaptionOpacity")));
            foreach (DependencyProperty property in new[] { UIElement.IsMouseOverProperty, UIElement.IsKeyboardFocusedProperty }) {
                var trigger = new Trigger { Property = property, Value = true };
                trigger.Setters.Add(new Setter(UIElement.OpacityProperty, 1.0));
                trigger.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("Ink")));
                style.Triggers.Add(trigger);
            }
            button.Style = style;
        }

        /// <summary>
        /// The template is a rounded Border whose Background and Padding are bound to the button,
        /// so resource-driven colours and padding set later still apply. Filled buttons use Accent
        /// with OnAccent text; the rest use Background with Ink.
        /// </summary>
        private Button FlatButton(string content, bool filled) {
            var button = new Button { Content = content, FontFamily = SystemFonts.MessageFontFamily, FontSize = SystemFonts.MessageFontSize, Padding = new Thickness(11, 7, 11, 7), BorderThickness = new Thickness(0), Cursor = Cursors.Hand };
            button.SetResourceReference(Control.ForegroundProperty, filled ? "OnAccent" : "Ink");
            button.SetResourceReference(Control.BackgroundProperty, filled ? "Accent" : "Background");
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            border.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = RelativeSource.TemplatedParent });
            border.SetBinding(Border.PaddingProperty, new Binding("Padding") { RelativeSource = RelativeSource.TemplatedParent });
            var content2 = new FrameworkElementFactory(typeof(ContentPresenter));
            content2.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content2.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center); border.AppendChild(content2);
            button.Template = new ControlTemplate(typeof(Button)) { VisualTree = border };
            return button;
        }

        /// <summary>
        /// The trigger reaches the named template parts box and tick. When IsChecked is true, the
        /// box fills with Accent and the tick, stroked with OnAccent, becomes visible. The null,
        /// indeterminate state looks unchecked. The transparent row background makes the gap
        /// between box and label clickable.
        /// </summary>
        private ControlTemplate CheckboxTemplate() {
            var row = new FrameworkElementFactory(typeof(StackPanel));
            row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            row.SetValue(Panel.BackgroundProperty, Brushes.Transparent);
            var box = new FrameworkElementFactory(typeof(Border), "box"); box.SetValue(FrameworkElement.WidthProperty, 18.0); box.SetValue(FrameworkElement.HeightProperty, 18.0); box.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 7, 0)); box.SetValue(Border.CornerRadiusProperty, new CornerRadius(4)); box.SetValue(Border.BorderThicknessProperty, new Thickness(1)); box.SetResourceReference(Border.BorderBrushProperty, "Muted"); box.SetResourceReference(Border.BackgroundProperty, "Surface");
            var tick = new FrameworkElementFactory(typeof(Path), "tick"); tick.SetValue(Path.DataProperty, Geometry.Parse("M 3,8 L 7,12 L 14,4")); tick.SetValue(Shape.StrokeThicknessProperty, 2.0); tick.SetResourceReference(Shape.StrokeProperty, "OnAccent"); tick.SetValue(UIElement.VisibilityProperty, Visibility.Hidden); box.AppendChild(tick);
            row.AppendChild(box);
            var text = new FrameworkElementFactory(typeof(ContentPresenter)); text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center); row.AppendChild(text);
            var template = new ControlTemplate(typeof(CheckBox)) { VisualTree = row };
            var trigger = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
            trigger.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Accent"), "box"));
            trigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible, "tick"));
            template.Triggers.Add(trigger);
            return template;
        }

        private bool ReadDefault() { return SeasonModes.ReadDefault(preferences); }
        /// <summary>
        /// Saves true only when the box is checked; an unchecked or null state is saved as false.
        /// </summary>
        private void SaveDefault() { SeasonModes.SaveDefault(preferences, makeDefault.IsChecked == true); }
    }
}
