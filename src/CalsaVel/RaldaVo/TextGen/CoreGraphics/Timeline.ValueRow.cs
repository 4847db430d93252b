using System;
using System.Globalization;
using System.Reflection;
using System.Xml.Serialization;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.ParamLibrary;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics
{
    public partial class Timeline
    {
        /// <summary>
        /// Animates a numeric property: its value at a row time is its BlockContainer evaluated
        /// from InitialValue (see <see cref="Block"/>).
        /// </summary>
        [XmlType("TimelineValueRow")]
        public class ValueRow : Row
        {
            private Block blockContainer;
            private Range nominalRange = new Range(0, 1);
            private Delegate changedCallback;
            private double written = double.NaN;

            public ValueRow()
            {
                blockContainer = CreateRootBlock(null);
            }

            public override RowType Type
            {
                get { return RowType.Parameter; }
            }

            /// <summary>
            /// The root block; it always has IsRootBlock set.
            /// </summary>
            public Block BlockContainer
            {
                get { return blockContainer; }
                set
                {
                    blockContainer = value ?? CreateRootBlock(null);
                    blockContainer.IsRootBlock = true;
                }
            }

            /// <summary>
            /// The range of values the row is drawn in.
            /// </summary>
            public Range NominalRange
            {
                get { return nominalRange; }
                set { nominalRange = value ?? new Range(0, 1); }
            }

            /// <summary>
            /// The value the row starts from: the property's value when the row was made or last
            /// initialized.
            /// </summary>
            public double InitialValue { get; set; }

            /// <summary>
            /// Remove the row from the timeline once its blocks have ended (UI animations).
            /// </summary>
            public bool AutoRemove { get; set; }

            /// <summary>
            /// The row time at which the last block ends; infinite when a row function keeps the
            /// row going without blocks, -infinite when there is nothing to play.
            /// </summary>
            internal double EndTime
            {
                get
                {
                    if (blockContainer.Children.Count == 0)
                    {
                        return blockContainer.Function != null ? double.PositiveInfinity : double.NegativeInfinity;
                    }
                    double end = double.NegativeInfinity;
                    foreach (Block block in blockContainer.Children)
                    {
                        end = Math.Max(end, block.End);
                    }
                    return end;
                }
            }

            internal override double LastKeyTime
            {
                get
                {
                    double last = double.NaN;
                    IEditableCurve curve = blockContainer.Function as IEditableCurve;
                    if (curve != null && curve.PointCount > 0)
                    {
                        last = curve.PointPosition(curve.PointCount - 1);
                    }
                    foreach (Block block in blockContainer.Children)
                    {
                        last = double.IsNaN(last) ? block.End : Math.Max(last, block.End);
                    }
                    return last;
                }
            }

            /// <summary>
            /// Sets the row up: the row function (or none) and one block (or none) replace the
            /// previous ones.
            /// </summary>
            /// <param name="id">A description for the row; null keeps the current one.</param>
            /// <param name="initializeValue">Read InitialValue from the property now.</param>
            /// <param name="autoRemove">Remove the row once the block has ended.</param>
            /// <param name="changed">
            /// Called after the row has changed the property. A delegate with parameters gets this
            /// row for a parameter that takes a Row and defaults for the others.
            /// </param>
            public void Initialize(string id, Evaluator function, Block block, bool initializeValue, bool autoRemove, Delegate changed = null)
            {
                if (id != null)
                {
                    Description = id;
                }
                blockContainer = CreateRootBlock(function);
                if (block != null)
                {
                    blockContainer.AddBlock(block, true);
                }
                AutoRemove = autoRemove;
                changedCallback = changed;
                if (initializeValue)
                {
                    InitializeValue();
                }
            }

            /// <summary>
            /// Reads InitialValue from the property, unless the property still holds the value this
            /// row last wrote to it (an animated value, not the property's own). A row curve whose
            /// first point is locked at the origin gets InitialValue as its first point's value.
            /// </summary>
            public void InitializeValue()
            {
                object context = DataContext;
                if (context == null)
                {
                    return;
                }
                object value = DataBinding.GetProperty(context, Binding, typeof(double));
                if (!(value is double))
                {
                    return;
                }
                if ((double)value != written)
                {
                    InitialValue = (double)value;
                }

                IEditableCurve curve = blockContainer.Function as IEditableCurve;
                if (curve != null && curve.LockFirstPointAtOrigin && curve.PointCount > 0)
                {
                    DataBinding.SetProperty(curve.PointObject(0), curve.ValueBinding, InitialValue);
                }
            }

            /// <summary>
            /// Timeline time (a fraction of the timeline) to row time 0..1 within relativeRange.
            /// </summary>
            public double RemapRange(double time, Range relativeRange)
            {
                if (relativeRange.Length <= 0)
                {
                    return time >= relativeRange.Start ? 1 : 0;
                }
                double position = (time - relativeRange.Start) / relativeRange.Length;
                return Math.Max(0, Math.Min(1, position));
            }

            /// <summary>
            /// The row's value at time: a fraction of the timeline mapped through relativeRange, or
            /// row time itself when relativeRange is null.
            /// </summary>
            /// <param name="apply">
            /// Also write the value to the property (a muted row then writes its value at row time 0).
            /// </param>
            public double ValueAt(double time, Range relativeRange, bool apply)
            {
                double local = relativeRange != null ? RemapRange(time, relativeRange) : time;
                if (apply && IsMuted(true))
                {
                    local = 0;
                }
                double value = blockContainer.EvaluateRoot(InitialValue, local);
                if (apply)
                {
                    Write(value);
                }
                return value;
            }

            public override Row Clone()
            {
                ValueRow copy = (ValueRow)base.Clone();
                copy.blockContainer = blockContainer.Clone();
                copy.nominalRange = nominalRange.Clone();
                copy.changedCallback = null;
                return copy;
            }

            internal override bool Apply(double localTime)
            {
                double t = localTime;
                if (AutoRemove && t > EndTime && !double.IsNegativeInfinity(EndTime))
                {
                    t = EndTime;
                }
                if (IsMuted(true))
                {
                    t = 0;
                }
                return Write(blockContainer.EvaluateRoot(InitialValue, t));
            }

            internal override void Restore()
            {
                Write(InitialValue);
            }

            private static Block CreateRootBlock(Evaluator function)
            {
                Block root = new Block(0, 1, 1, function, Block.CombineMode.Join);
                root.IsRootBlock = true;
                return root;
            }

            private bool Write(double value)
            {
                object context = DataContext;
                if (context == null || Binding.Length == 0 || double.IsNaN(value))
                {
                    return false;
                }
                bool changed;
                object held = DataBinding.SetProperty(context, Binding, value, out changed);
                written = held is IConvertible ? Convert.ToDouble(held, CultureInfo.InvariantCulture) : double.NaN;
                if (changed && changedCallback != null)
                {
                    InvokeChanged();
                }
                return changed;
            }

            private void InvokeChanged()
            {
                ParameterInfo[] parameters = changedCallback.GetType().GetMethod("Invoke").GetParameters();
                object[] args = new object[parameters.Length];
                for (int i = 0; i < parameters.Length; i++)
                {
                    Type type = parameters[i].ParameterType;
                    if (type.IsAssignableFrom(typeof(ValueRow)))
                    {
                        args[i] = this;
                    }
                    else if (type.IsValueType)
                    {
                        args[i] = Activator.CreateInstance(type);
                    }
                }
                changedCallback.DynamicInvoke(args);
            }
        }
    }
}
