/*
 * Declares the editor window's events; two pass a bool, three pass no data.
 */
using System;
using System.Windows;


namespace DesktopFir
{
    public sealed partial class EditorWindow : Window
    {
        /// <summary>
        /// Public, unlike the four internal events below.
        /// </summary>
        public event Action<bool> SnowChanged;
        internal event Action<bool> SnowSheddingChanged;
        internal event Action LicenseRequested;
        internal event Action UpdateCheckRequested;
        internal event Action RestartRequested;
    }
}
