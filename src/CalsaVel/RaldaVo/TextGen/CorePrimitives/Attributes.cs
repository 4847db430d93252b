using System;

namespace CalsaVel.RaldaVo.TextGen.CorePrimitives
{
    /// <summary>
    /// Marks a property for the generated property sheets, or gives an enum field its display
    /// name. Names and categories are resource keys, looked up through ResManager.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class DisplayAttribute : System.Attribute
    {
        public DisplayAttribute(string displayName, int order)
        {
            DisplayName = displayName;
            Order = order;
        }

        public string DisplayName { get; }

        /// <summary>
        /// Sort key: lower values come first, and a property page sorts by its lowest Order.
        /// </summary>
        public int Order { get; }

        /// <summary>
        /// Resource key of the property page. The empty default puts the property on the page
        /// named by the empty key; a key that resolves to "*" shows the property on every page.
        /// </summary>
        public string Category { get; set; } = string.Empty;

        public bool GenerateEditor { get; set; } = true;

        /// <summary>
        /// Matched against an editor's parameter mask; a masked property is left out of the sheet.
        /// </summary>
        public string Tags { get; set; } = string.Empty;

        /// <summary>
        /// Path, relative to the property's value, of a bool that the property's section label
        /// shows as a check mark. Empty means no check mark.
        /// </summary>
        public string ActivationBinding { get; set; } = string.Empty;

        /// <summary>
        /// For a list property: path, relative to each item, of a bool shown as a check mark on
        /// that item's label. Empty means no check marks.
        /// </summary>
        public string ListItemActivationBinding { get; set; } = string.Empty;

        /// <summary>
        /// For an enum property whose fields carry no DisplayAttribute: look each field name up as
        /// a resource key (keyed by the property's declaring type) instead of showing it as is.
        /// </summary>
        public bool LookupEnumDisplayName { get; set; }
    }

    /// <summary>
    /// Range and presentation of a numeric property. The value is stored in Min..Max and shown
    /// multiplied by DisplayScaler.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class NumberAttribute : System.Attribute
    {
        /// <summary>
        /// Selects a special trackbar look. The default, 0, is none of these and means a plain
        /// trackbar.
        /// </summary>
        public enum NumericCategory
        {
            Color = 1,
            ColorComponent,
            Levels,
            Pan,
        }

        public NumberAttribute(double min, double max, double neutral)
        {
            Min = min;
            Max = max;
            Neutral = neutral;
        }

        public NumberAttribute(double min, double max, double neutral, double quantum, double displayScaler)
            : this(min, max, neutral)
        {
            Quantum = quantum;
            DisplayScaler = displayScaler;
        }

        public double Min { get; set; }

        public double Max { get; set; }

        /// <summary>
        /// The rest value, e.g. the centre of a balance trackbar.
        /// </summary>
        public double Neutral { get; set; }

        /// <summary>
        /// Factor applied to Min and Max to give the range accepted from typed entry, so typing
        /// may go beyond the trackbar's range. The default, 1, allows exactly Min..Max.
        /// </summary>
        public double ExtraRange { get; set; } = 1;

        public double DisplayScaler { get; set; } = 1;

        /// <summary>
        /// Step the value snaps to, in stored (unscaled) units; 0 means no snapping.
        /// </summary>
        public double Quantum { get; set; }

        /// <summary>
        /// Decimals shown in, and kept from, typed entry.
        /// </summary>
        public int DecimalDigits { get; set; } = 2;

        /// <summary>
        /// Whether a text box for typing the value is shown beside the trackbar.
        /// </summary>
        public bool NumericEntry { get; set; } = true;

        public NumericCategory Category { get; set; }
    }

    /// <summary>
    /// A change to this property can change what its sibling properties show, so the editors of
    /// the whole object are refreshed after it is edited.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class PeerModifierAttribute : System.Attribute
    {
        /// <summary>
        /// Only repaint the sibling editors instead of rebuilding them; avoids flicker while a
        /// control is dragged.
        /// </summary>
        public bool InvalidateOnly { get; set; }
    }

    /// <summary>
    /// Edits a string property by choosing from a list of strings.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class StringListAttribute : System.Attribute
    {
        public enum StringListCategory
        {
            PropertyGroups,
            PaletteList,
            ComboBox,
        }

        public StringListAttribute(StringListCategory category)
        {
            Category = category;
        }

        public StringListCategory Category { get; }

        /// <summary>
        /// Name of a sibling property holding a Dictionary&lt;string, string&gt; from stored value
        /// to displayed label. Null or empty means the values are shown as they are.
        /// </summary>
        public string DictionaryBinding { get; set; }
    }
}
