// Stand-in for MaterialDesignThemes' font markup extension: the one type that the plug-in takes
// from that package. Not the package's code.
using System;
using System.Windows.Markup;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf
{
    /// <summary>Gives the Roboto font family in XAML.</summary>
    public class MaterialDesignFontExtension : MarkupExtension
    {
        // Not readonly: the plug-in's Host.PatchFontExtension replaces it with the bundled font.
        private static Lazy<FontFamily> _roboto = new(() => new FontFamily("Roboto"));

        public override object ProvideValue(IServiceProvider serviceProvider) => _roboto.Value;
    }
}
