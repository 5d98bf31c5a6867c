/*
 * Pairs a scene with the snow accumulated on it.
 */
using System.Windows;

namespace DesktopFir
{
    internal sealed class PortableTreeDesign
    {
        internal Scene Scene;
        internal FirSnow.Accumulation Snow;
    }
}
