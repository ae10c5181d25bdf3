using System;
using System.Windows;
using System.Windows.Controls;
using TalleZa.Installer.Core;

namespace TalleZa.Installer.Views
{
    /// <summary>Before/after images split by a divider the user drags.</summary>
    public sealed class CompareSlider : Grid
    {
        public double Value;

        public CompareSlider(Product product, UIElement badge, UIElement corner, bool large) { throw new NotImplementedException(); }

        public static Button CornerButton(string pathData, string tooltip, Action action) { throw new NotImplementedException(); }

        public void Load(Api api, Product product, int decodeWidth, Action<bool> done) { throw new NotImplementedException(); }

        public void Hint() { throw new NotImplementedException(); }
    }

    /// <summary>The comparison enlarged over the window.</summary>
    public sealed class CompareOverlay : ContentControl
    {
        public CompareOverlay(MainWindow host, Product product, double value) { throw new NotImplementedException(); }
    }
}
