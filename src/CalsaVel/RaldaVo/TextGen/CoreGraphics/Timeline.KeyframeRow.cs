using System;
using System.Xml.Serialization;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.ParamLibrary;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics
{
    public partial class Timeline
    {
        /// <summary>
        /// Animates a property that is not a number (a colour, an enum, a flag...) with keys: row
        /// times 0..1 and the values the property takes from them on (colours blend between keys).
        /// </summary>
        [XmlType("TimelineKeyframeRow")]
        public class KeyframeRow : Row
        {
            private ObjectRow keyframeContainer = new ObjectRow();

            public override RowType Type
            {
                get { return RowType.Keyframed; }
            }

            /// <summary>
            /// The keys; a <see cref="GradientRow"/> for colour properties.
            /// </summary>
            public ObjectRow KeyframeContainer
            {
                get { return keyframeContainer; }
                set { keyframeContainer = value ?? new ObjectRow(); }
            }

            internal override double LastKeyTime
            {
                get
                {
                    int count = keyframeContainer.Points.Count;
                    return count > 0 ? keyframeContainer.Points.Keys[count - 1] : double.NaN;
                }
            }

            /// <summary>
            /// Starts the keys afresh for the bound property: a GradientRow for a colour
            /// (XmlColor, XmlColorFloat, Color) property, otherwise an ObjectRow, holding the property's current value
            /// as a first key locked at time 0.
            /// </summary>
            public void Initialize()
            {
                object context = DataContext;
                Type type = context != null ? new DataBinding.PropertyChain(context, Binding).LastPropertyType : null;
                ObjectRow container = type == typeof(XmlColor) || type == typeof(XmlColorFloat) || type == typeof(System.Drawing.Color)
                    ? new GradientRow()
                    : new ObjectRow();
                container.LockFirstPointAtOrigin = true;

                object value = context != null ? DataBinding.GetProperty(context, Binding) : null;
                if (value != null)
                {
                    IRowHelper.SetValue(container, value, 0);
                }
                keyframeContainer = container;
            }

            public override Row Clone()
            {
                KeyframeRow copy = (KeyframeRow)base.Clone();
                copy.keyframeContainer = keyframeContainer.Clone();
                return copy;
            }

            internal override bool Apply(double localTime)
            {
                return Write(IsMuted(true) ? 0 : localTime);
            }

            internal override void Restore()
            {
                Write(0);
            }

            private bool Write(double time)
            {
                object context = DataContext;
                if (context == null || Binding.Length == 0)
                {
                    return false;
                }
                object value = IRowHelper.GetValue(keyframeContainer, time);
                if (value == null)
                {
                    return false;
                }
                object current = DataBinding.GetProperty(context, Binding);
                if (current != null && keyframeContainer.IsEquivalent(current, value))
                {
                    return false;
                }

                Type type = new DataBinding.PropertyChain(context, Binding).LastPropertyType;
                bool changed;
                DataBinding.SetProperty(context, Binding, IRowHelper.ConvertTo(value, type), out changed);
                return changed;
            }
        }
    }
}
