/*
 * Edits a Range property of the active data context through a child Rangebar with id "rangebar".
 * OnDataContextChange builds the bar when the bound type changes and pushes the stored value into
 * it. Bar changes come back through rangebar_Changed to SetValue, which writes the property, shows
 * the stored result and raises NotifyChange. ExternalUpdate refreshes the bar when an outside
 * change touches this binding. The wheel and update settings are kept in fields so they can be
 * copied onto a newly built bar, and they are also forwarded to any bar already present.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;

using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;
using CalsaVel.RaldaVo.TextGen.CoreUI;

namespace CalsaVel.RaldaVo.TextGen.WidgetLibrary
{
    public class RangeEditor : Editor
    {
        private NumberAttribute attrib;

        /// <summary>
        /// The base gets no skin. This skin is kept for the Rangebar built in OnDataContextChange,
        /// and a null or empty value there selects the bar's default skin.
        /// </summary>
        public RangeEditor(StyleSheet stylesheet, string skin) : base(stylesheet, null)
        {
            this.skin = skin;
        }

        public override bool IsSupportedType(System.Type type)
        {
            return type == typeof(Range);
        }

        /// <summary>
        /// Returns its argument unchanged, so in SetValue the range built in rangebar_Changed is
        /// the instance compared with the stored one.
        /// </summary>
        private Range ScaledRange(Range val)
        {
            return val;
        }

        private Range NormalizedRange(Range val)
        {
            return val;
        }

        private string skin = string.Empty;

        public bool ZoomOnMouseWheel
        {
            set
            {
                // Forwarded only when the value actually changes; the field also seeds bars
                // created later.
                if (zoomOnMouseWheel != value)
                {
                    zoomOnMouseWheel = value;

                    Rangebar vr = (Rangebar)FindChildById("rangebar");
                    if (vr != null)
                    {
                        vr.ZoomOnMouseWheel = value;
                    }
                }
            }
            get
            {
                return zoomOnMouseWheel;
            }
        }

        public void Zoom(double zoomCenter, int clicks)
        {
            // Zoom and Scroll look up the bar without a null check, so they need a data context
            // that has already created it.
            Rangebar vr = (Rangebar)FindChildById("rangebar");
            vr.Zoom(zoomCenter, clicks);
        }

        public void Scroll(double start)
        {
            Rangebar vr = (Rangebar)FindChildById("rangebar");
            vr.Scroll(start);
        }

        private bool zoomOnMouseWheel = true;

        public bool AggressiveUpdate
        {
            set
            {
                aggressiveUpdate = value;

                Rangebar vr = (Rangebar)FindChildById("rangebar");
                if (vr != null)
                {
                    vr.AggressiveUpdate = value;
                }
            }
            get
            {
                return aggressiveUpdate;
            }
        }

        /// <summary>
        /// This setting is not stored here. It reaches only a bar that already exists, and a bar
        /// built later keeps the Rangebar default of 0.001.
        /// </summary>
        public double MinimumLength
        {
            set
            {
                Rangebar vr = (Rangebar)FindChildById("rangebar");
                if (vr != null)
                {
                    vr.MinimumLength = value;
                }
            }
        }

        public bool ScrollOnMouseWheel
        {
            set
            {
                if (scrollOnMouseWheel != value)
                {
                    scrollOnMouseWheel = value;

                    Rangebar vr = (Rangebar)FindChildById("rangebar");
                    if (vr != null)
                    {
                        vr.ScrollOnMouseWheel = value;
                    }
                }
            }
            get
            {
                return scrollOnMouseWheel;
            }
        }

        private bool scrollOnMouseWheel = true;
        private bool aggressiveUpdate = true;

        /// <summary>
        /// Not handled while no data context has created the rangebar yet.
        /// </summary>
        public override bool OnMouseWheel(CanvasNode hit, int delta, System.Drawing.PointF ptf)
        {

            Rangebar vr = (Rangebar)FindChildById("rangebar");
            if (vr == null)
            {
                return false;
            }
            return vr.OnMouseWheel(hit, delta, ptf);
        }

        public override bool ExternalUpdate(string binding)
        {
            // Runs for an empty binding, or for one that begins with this editor's Binding. For
            // example, with Binding "Area" an update for "Area.Start" refreshes the bar, while one
            // for "Other" returns false.
            if ((base.Binding != null && binding.StartsWith(base.Binding)) || string.IsNullOrEmpty(binding))
            {
                Range val = (Range)AttachedProperty;
                if (val != null)
                {
                    // Passing this rather than the bar as sender makes SynchronizeDisplay always
                    // write to the bar.
                    SynchronizeDisplay(val, this);
                    return true;
                }
            }
            return false;
        }

        public override void OnDataContextChange(bool typechange)
        {
            object obj = ActiveDataContext;
            if (obj != null && String.Empty != Binding)
            {
                Rangebar vr = null;

                if (typechange)
                {
                    // A type change discards the old bar and builds a fresh one that takes the
                    // cached settings; otherwise the existing bar is reused.
                    RemoveChildById("rangebar");

                    attrib = (NumberAttribute)DataBinding.GetAttribute(obj, Binding, typeof(NumberAttribute));

                    vr = new Rangebar(skin);

                    vr.Id = "rangebar";
                    // Every bar event, from drag preparation to wheel changes, reaches SetValue
                    // through this handler.
                    vr.Changed += new Rangebar.ChangeHandler(rangebar_Changed);
                    vr.Visible = true;
                    vr.TabStop = TabStop;
                    vr.ZoomOnMouseWheel = zoomOnMouseWheel;
                    vr.ScrollOnMouseWheel = scrollOnMouseWheel;
                    vr.Box.ContentRectangle = new LayoutRectangle(LayoutRectangle.Preset.TOP_LEFT);
                    vr.AggressiveUpdate = aggressiveUpdate;

                    Add(vr);

                    this.Box.Min = new LayoutSize(4, 1, LayoutValue.UnitType.PIXELS);
                }
                else
                {
                    vr = (Rangebar)FindChildById("rangebar");
                }

                // A null property value leaves the bar as it is, since SynchronizeDisplay skips
                // null.
                SynchronizeDisplay((Range)DataBinding.GetProperty(obj, Binding), null);
            }
        }

        private void SynchronizeDisplay(Range val, object sender)
        {
            Rangebar vr = (Rangebar)FindChildById("rangebar");
            // Skips the bar that produced the value, so a value is not echoed back into the bar it
            // came from.
            if (vr != null && sender != vr && val != null)
            {
                Range normalized = NormalizedRange(val);
                vr.Start = normalized.Start;
                vr.Length = normalized.Length;
            }
        }

        private void SetValue(Range val, object sender, ChangeDetails.CategoryEnum changeType)
        {
            object obj = ActiveDataContext;
            Range stored = null;
            // changed stays false when there is no context or binding, and NotifyChange still runs
            // with that flag.
            bool changed = false;
            if (null != obj && String.Empty != Binding)
            {
                stored = (Range)DataBinding.SetProperty(obj, Binding, val, out changed);
            }

            // If the property kept the exact instance, the bar that sent it is left alone;
            // otherwise the property replaced or adjusted the value, or there was no context and
            // stored is null, and the bar is forced to show the stored result.
            if (val == stored)
            {
                SynchronizeDisplay(stored, sender);
            }
            else
            {
                SynchronizeDisplay(stored, null);
            }

            NotifyChange(new ChangeDetails(changeType, changed));
        }

        private void rangebar_Changed(Rangebar rangebar, ChangeDetails.CategoryEnum changeType)
        {
            // The bar's current start and length become a new Range. The change category from the
            // bar (Prepare, Active, End or Modification) is passed on unchanged.
            SetValue(ScaledRange(new Range(rangebar.Start, rangebar.Length)), rangebar, changeType);
        }
    }
}
