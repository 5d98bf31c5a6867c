/*
 * Sizes a grid of market cards so whole cards and gaps fill the available width, stores the user's
 * preferred card width on disk, builds the context menu for a market tree and copies a tree entry
 * with an optional recolour. ForWidth clamps the preferred width through Preferred, picks a column
 * count and stretches the cards to fill the row. ColumnWidth then splits the cards' total width
 * into whole device pixels per column. Read and Save use the same Minimum, Maximum and
 * DefaultWidth as the layout, so a saved width always reads back as valid.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using System.Xml.Linq;

namespace DesktopFir
{
    /// <summary>Resolves the market asset's real quantised column widths.</summary>
    internal sealed class MarketTileLayout
    {
        /// <summary>
        /// Bounds for a preferred card width: Preferred clamps to them, and Read rejects stored
        /// values outside them.
        /// </summary>
        internal const double Minimum = 128.0;
        internal const double Maximum = 340.0;
        /// <summary>
        /// Fallback whenever a width is NaN, infinite or cannot be read.
        /// </summary>
        internal const double DefaultWidth = 146.0;
        /// <summary>
        /// Space between neighbouring cards, counted once fewer times than there are columns.
        /// </summary>
        internal const double Gap = 12.0;
        internal readonly int Columns;
        internal readonly double CardWidth;
        internal readonly double PreviewHeight;
        /// <summary>
        /// Total width of the cards alone, without gaps, which ColumnWidth divides among the
        /// columns.
        /// </summary>
        private readonly double usableWidth;

        private MarketTileLayout(int columns, double width)
        {
            Columns = columns;
            CardWidth = width;
            usableWidth = columns * width;
            // Preview height is 1.15 times the card width less 20, kept within 80 to 420; a
            // 146-wide card gives 126 × 1.15 = 144.9.
            PreviewHeight = Math.Max(80.0, Math.Min(420.0, Math.Max(1.0, width - 20.0) * 1.15));
        }

        /// <summary>
        /// Every pixel column of the real row belongs to exactly one tree. This is
        /// how a frame wider than the resolved cards is filled without a right gutter.
        /// </summary>
        internal double ColumnWidth(int index, double dpi)
        {
            // A zero, negative, NaN or infinite scale is treated as 1.
            if (dpi <= 0d || double.IsNaN(dpi) || double.IsInfinity(dpi)) dpi = 1d;
            // Item indexes wrap, so item 7 in a 3-column row sits in column 1.
            int c = index % Columns;
            // Rounding each cumulative boundary and taking differences makes the columns sum
            // exactly to the rounded total; 100 device pixels over 3 columns gives boundaries 33,
            // 67 and 100, so widths 33, 34 and 33.
            return Math.Max(1d, (Math.Round((usableWidth * dpi) * (c + 1) / Columns)
                - Math.Round((usableWidth * dpi) * c / Columns)) / dpi);
        }

        internal static double Preferred(double value)
        {
            // NaN or infinity gives the default; any other value is clamped, so 500 becomes 340.
            if (double.IsNaN(value) || double.IsInfinity(value)) return DefaultWidth;
            return Math.Max(Minimum, Math.Min(Maximum, value));
        }

        /// <summary>Fits whole cards and the optical gaps into the viewport.</summary>
        internal static MarketTileLayout ForWidth(double available, double preferred)
        {
            // An unusable viewport still yields one 1-wide column, so callers always get a layout.
            if (double.IsNaN(available) || double.IsInfinity(available) || available <= 0d)
                return new MarketTileLayout(1, 1d);
            // n cards need n × width + (n − 1) × Gap, so adding one Gap to both sides counts the
            // cards that fit; 700 wide with a 146 preference gives 712 / 158 = 4.5, floored to 4.
            int columns = (int)Math.Max(1.0, Math.Min(int.MaxValue,
                Math.Floor((available + Gap) / (Preferred(preferred) + Gap))));
            // Leftover space widens every card instead of leaving a right gutter: (700 − 36) / 4 =
            // 166, which may exceed Maximum.
            double width = (available - Gap * (columns - 1)) / columns;
            return new MarketTileLayout(columns, Math.Max(1d, width));
        }
    }

    /// <summary>Persists the preferred card width in a small UTF-8 text file.</summary>
    internal static class MarketCardSizePreference
    {
        internal static string PathOnDisk
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Rendano", "market-card-size.txt");
            }
        }

        internal static double Read(string path)
        {
            try
            {
                if (!File.Exists(path)) return MarketTileLayout.DefaultWidth;
                string value;
                using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Anything over 64 bytes is rejected before a buffer is allocated.
                    if (file.Length > 64) return MarketTileLayout.DefaultWidth;
                    byte[] data = new byte[(int)file.Length];
                    int got = 0;
                    while (got < data.Length)
                    {
                        int read = file.Read(data, got, data.Length - got);
                        // A zero read before the expected length means the file shrank while open,
                        // so the default is used.
                        if (read == 0) return MarketTileLayout.DefaultWidth;
                        got += read;
                    }
                    // A UTF-8 byte order mark and surrounding whitespace are stripped before
                    // parsing.
                    value = Encoding.UTF8.GetString(data).TrimStart('\uFEFF').Trim();
                }
                double width;
                // Only digits and a decimal point are accepted in invariant culture, so signs,
                // exponents and thousands separators fall back to the default.
                return double.TryParse(value, NumberStyles.AllowDecimalPoint,
                    CultureInfo.InvariantCulture, out width)
                    && width >= MarketTileLayout.Minimum && width <= MarketTileLayout.Maximum
                    ? width : MarketTileLayout.DefaultWidth;
            }
            catch (IOException) { return MarketTileLayout.DefaultWidth; }
            catch (UnauthorizedAccessException) { return MarketTileLayout.DefaultWidth; }
        }

        internal static void Save(string path, double value)
        {
            string folder = Path.GetDirectoryName(path);
            Directory.CreateDirectory(folder);
            // The temporary file sits in the target folder so the final replace or move stays
            // within one directory.
            string temp = Path.Combine(folder, "market-card-size-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (FileStream file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // The value is clamped and rounded to a whole number before writing;
                    // Math.Round rounds halves to even, so 150.5 is stored as 150.
                    byte[] data = Encoding.UTF8.GetBytes(Math.Round(
                        MarketTileLayout.Preferred(value)).ToString(CultureInfo.InvariantCulture));
                    file.Write(data, 0, data.Length);
                    // Flushing to disk before the swap means the file that gets moved into place
                    // already holds its content.
                    file.Flush(true);
                }
                // File.Replace needs an existing destination, so a first save moves the temporary
                // file instead.
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally
            {
                // After a successful swap the temporary file is gone; this only removes it when
                // writing or moving threw.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }
    }

    internal static class MarketTreeActionsMenu
    {
        private static MenuItem Item(string label, MarketPreviewTheme theme)
        {
            return new MenuItem
            {
                Header = label,
                Background = theme.Surface,
                Foreground = theme.Foreground
            };
        }

        /// <summary>
        /// A null action leaves out its item; the items appear as remove, spam, then report.
        /// </summary>
        internal static ContextMenu Create(MarketPreviewTheme theme, Action<string> report,
            Action withdraw, Action block)
        {
            ContextMenu menu = new ContextMenu
            {
                Background = theme.Surface,
                Foreground = theme.Foreground,
                BorderBrush = theme.Edge,
                FontSize = 13.0
            };
            var highlight = new System.Windows.Media.SolidColorBrush();
            // The highlight brush follows the palette's Selection colour one way, so it changes
            // with the palette after the menu is built.
            System.Windows.Data.BindingOperations.SetBinding(highlight,
                System.Windows.Media.SolidColorBrush.ColorProperty,
                new System.Windows.Data.Binding("Selection") { Source = theme.Palette,
                    Mode = System.Windows.Data.BindingMode.OneWay });
            RendanoMenus.Apply(menu, theme.Surface, theme.Foreground, theme.Edge, highlight);
            if (withdraw != null)
            {
                // Labels use the language chosen when the menu is created.
                MenuItem remove = Item(AppLanguage.IsEnglish ? "Remove from market" : "Снять с рынка", theme);
                remove.Click += delegate { withdraw(); };
                menu.Items.Add(remove);
            }
            if (block != null)
            {
                MenuItem spam = Item(AppLanguage.IsEnglish ? "Spam — hide this author" : "Спам — не показывать автора", theme);
                spam.Click += delegate { block(); };
                menu.Items.Add(spam);
            }
            if (report != null)
            {
                MenuItem reportItem = Item(AppLanguage.IsEnglish ? "Report" : "Пожаловаться", theme);
                // Parallel arrays: the same index gives the reason code passed to report and its
                // English and Russian labels.
                string[] reasons = { "offensive", "other" };
                string[] ru = { "Неприемлемое содержание", "Другая причина" };
                string[] en = { "Inappropriate content", "Other reason" };
                for (int i = 0; i < reasons.Length; i++)
                {
                    // Copying into a variable declared in the loop body gives each handler its own
                    // reason instead of sharing the loop counter.
                    string reason = reasons[i];
                    MenuItem item = Item(AppLanguage.IsEnglish ? en[i] : ru[i], theme);
                    item.Click += delegate { report(reason); };
                    reportItem.Items.Add(item);
                }
                menu.Items.Add(reportItem);
            }
            return menu;
        }
    }

    internal static class MarketTreeAppearance
    {
        /// <summary>Returns a copy of the entry, recoloured when a colour is given.</summary>
        internal static TreeLibrary.Entry Copy(TreeLibrary.Entry entry, string colour)
        {
            if (entry == null) throw new ArgumentNullException("entry");
            // A colour must appear in SceneTreeColor.Ids, and its position selects the matching
            // foliage style; null or empty means no recolour.
            int index = string.IsNullOrEmpty(colour) ? -1
                : Array.IndexOf(SceneTreeColor.Ids, colour);
            if (!string.IsNullOrEmpty(colour) && index < 0)
                throw new ArgumentException("Invalid tree colour.");
            // The XElement copy constructor copies the whole tree, so restyling leaves the
            // caller's entry untouched.
            TreeLibrary.Entry result = new TreeLibrary.Entry
            {
                Data = new XElement(entry.Data)
            };
            if (index >= 0)
            {
                FirSnow.Accumulation snow;
                Scene scene = TreeLibrary.ReadDesign(result, out snow);
                scene.TreeStyle = FoliagePresets.Styles[index];
                // The copy's fir element is swapped for the restyled scene's serialised form.
                result.Data.Element("fir").ReplaceWith(scene.ToElement());
            }
            return result;
        }
    }
}
