using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WELROVO.BIM.Core.Resources
{
    public partial class Styles : ResourceDictionary
    {
        private static Styles _instance;

        // Singleton-style static instance so it's usable from any XAML or code. It is built on first
        // read, so a FontOverrideUri set before then applies to it.
        public static Styles Instance => _instance ??= new Styles();

        /// <summary>
        /// URI to an external ResourceDictionary that overrides font definitions.
        /// Must be set before Styles is first instantiated.
        /// The dictionary at this URI should define the same font keys
        /// (RobotoBold, RobotoRegular, etc.) with FontFamily values pointing
        /// to fonts on the local file system (e.g., via a relative folder path).
        /// </summary>
        public static Uri FontOverrideUri { get; set; }

        public Styles()
        {
            // The XAML resources must load before the override, because the override overwrites
            // keys that InitializeComponent defines.
            InitializeComponent();

            // FontOverrideUri is read only here, so setting it after the static Instance exists
            // has no effect on that instance.
            if (FontOverrideUri is not null)
                OverrideFontsFromFileSystem(FontOverrideUri);
        }

        /// <summary>
        /// Replaces all FontFamily resources from the external dictionary,
        /// updates implicit styles that reference them, and clears stale
        /// Fonts[] references so controls resolve the new fonts.
        /// </summary>
        private void OverrideFontsFromFileSystem(Uri fontUri)
        {
            // Every weight key gets the same family, so bold, thin and the rest differ only by the
            // FontWeight a control sets.
            var fileFont = new FontFamily(fontUri, "./#Roboto");

            this["RobotoBold"] = fileFont;
            this["RobotoRegular"] = fileFont;
            this["RobotoMedium"] = fileFont;
            this["RobotoThin"] = fileFont;
            this["RobotoLight"] = fileFont;
            this["RobotoBlack"] = fileFont;

            // Update any implicit Style setters in this dictionary and its
            // merged dictionaries that reference old font resources
            // (e.g. Poppins, Roboto) so controls get the new font.
            ReplaceFontsInDictionary(this, fileFont);

            // When a parent UI scale dictionary overrides a font key,
            // WPF's StaticResource chain can serve stale font references from
            // cached style setters. Create fresh implicit styles that
            // directly set FontFamily on each control type.
            AddImplicitFontStyles(fileFont);
        }

        /// <summary>
        /// Creates implicit typed styles that directly reference the
        /// file-based Roboto font. This bypasses the StaticResource
        /// caching chain that can serve stale Poppins references.
        /// </summary>
        private void AddImplicitFontStyles(FontFamily font)
        {
            // TextBlock - must explicitly set style (not a Control)
            var tbStyle = new Style(typeof(TextBlock));
            // TextBlock is not a Control, so it needs its own property here instead of the shared
            // Control.FontFamilyProperty setter.
            tbStyle.Setters.Add(new Setter(TextBlock.FontFamilyProperty, font));
            this[typeof(TextBlock)] = tbStyle;

            // Child-style controls that derive from Control base class
            AddFontStyleForType(typeof(TextBox), font);
            AddFontStyleForType(typeof(Label), font);
            AddFontStyleForType(typeof(Button), font);
            AddFontStyleForType(typeof(ComboBox), font);
            AddFontStyleForType(typeof(ComboBoxItem), font);
            AddFontStyleForType(typeof(System.Windows.Controls.Primitives.ToggleButton), font);
            AddFontStyleForType(typeof(TabControl), font);
            AddFontStyleForType(typeof(TabItem), font);
        }

        /// <summary>Adds a FontFamily setter to a control type's implicit style.</summary>
        private void AddFontStyleForType(Type controlType, FontFamily font)
        {
            var baseStyle = FindImplicitStyle(controlType);
            // Basing on the existing implicit style keeps its other setters; with a null base only
            // the font setter applies.
            var style = new Style(controlType, baseStyle);
            style.Setters.Add(new Setter(Control.FontFamilyProperty, font));
            // Writing the style into this dictionary shadows any implicit style of the same type
            // in the merged dictionaries.
            this[controlType] = style;
        }

        /// <summary>
        /// Finds an implicit style for a type in the merged dictionaries
        /// of this dictionary.
        /// </summary>
        private Style FindImplicitStyle(Type controlType)
        {
            // Check merged dictionaries
            foreach (var dict in MergedDictionaries)
            {
                // The first merged dictionary that holds a match wins, even if a later one also
                // defines that type.
                var style = FindInDictionary(dict, controlType);
                if (style is not null)
                    return style;
            }
            return null;
        }

        private static Style FindInDictionary(ResourceDictionary dict, Type controlType)
        {
            // Search nested merged dictionaries first
            foreach (var merged in dict.MergedDictionaries)
            {
                // Nested dictionaries are searched before the dictionary's own keys, so a nested
                // match is returned first.
                var found = FindInDictionary(merged, controlType);
                if (found is not null) return found;
            }

            if (dict.Contains(controlType))
                return dict[controlType] as Style;
            return null;
        }

        /// <summary>
        /// Recursively walks a dictionary and its merged dictionaries,
        /// replacing any FontFamily resources with the
        /// new replacement.  Implicit style keys (Style type) that use those
        /// keys via StaticResource binding need to be re-created.
        /// </summary>
        private static void ReplaceFontsInDictionary(ResourceDictionary dict, FontFamily replacement)
        {
            // Process merged dictionaries first (outermost applies last)
            foreach (var merged in dict.MergedDictionaries)
                ReplaceFontsInDictionary(merged, replacement);

            // Collect keys that are FontFamily resources
            var keysToRemove = new List<object>();
            // Keys are gathered first because assigning dict[key] while enumerating Keys would
            // change the collection under the loop.
            foreach (var key in dict.Keys)
            {
                if (dict[key] is FontFamily)
                    keysToRemove.Add(key);
            }

            // Replace existing FontFamily resources with the replacement.
            // WPF merges dictionaries by key replacement: the later entry wins.
            foreach (var key in keysToRemove)
                dict[key] = replacement;
        }
    }
}
