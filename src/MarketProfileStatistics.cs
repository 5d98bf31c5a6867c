using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace DesktopFir
{
    /// <summary>The profile's "in the app" figures: own saved trees, and their decorations and garlands.</summary>
    internal sealed class MarketProfileStatistics
    {
        internal int Trees { get; private set; }
        internal int Ornaments { get; private set; }
        internal int Garlands { get; private set; }

        internal static MarketProfileStatistics FromEntries(IEnumerable<TreeLibrary.Entry> entries)
        {
            var result = new MarketProfileStatistics();
            foreach (TreeLibrary.Entry entry in entries) {
                // Trees saved from the market are someone else's work.
                if (entry == null || entry.IsImported) continue;
                result.Trees++;
                ShareCardStatistics tree;
                try {
                    FirSnow.Accumulation snow;
                    tree = ShareCardStatistics.FromScene(TreeLibrary.ReadDesign(entry, out snow));
                } catch (Exception error) when (error is XmlException || error is FormatException
                        || error is ArgumentException || error is InvalidOperationException
                        || error is OverflowException || error is InvalidDataException) {
                    // A design that cannot be read still counts as a tree, with nothing on it.
                    continue;
                }
                result.Ornaments += tree.Ornaments;
                result.Garlands += tree.Garlands;
            }
            return result;
        }
    }
}
