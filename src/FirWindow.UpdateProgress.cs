using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DesktopFir {
    internal sealed partial class FirWindow : Window {
        private sealed partial class UpdateDownloadProgress : Window {
            bool closeAllowed;

            /// <summary>
            /// Called from the download thread. A known percentage fills the bar; -1 keeps it
            /// running without one.
            /// </summary>
            internal void SetProgress(int percent, long received, long? expected) {
                Dispatcher.BeginInvoke((Action)delegate {
                    ProgressBar bar = ((Panel)Content).Children.OfType<ProgressBar>().First();
                    bar.IsIndeterminate = percent < 0;
                    if (percent >= 0) bar.Value = percent;
                });
            }

            /// <summary>
            /// Until this is called, closing only hides the window: the download goes on and the
            /// window is closed for good when it ends.
            /// </summary>
            internal void AllowClose() { closeAllowed = true; }

            protected override void OnClosing(CancelEventArgs e) {
                if (!closeAllowed) { e.Cancel = true; Hide(); }
                base.OnClosing(e);
            }
        }
    }
}
