/*
 * Edits a Range value of the data context through one child Rangebar, always looked up by the id
 * "rangebar". When the context's type changes, OnDataContextChange builds a fresh rangebar, copies
 * the stored wheel and update settings onto it and subscribes to its Changed event. User edits
 * flow from rangebar_Changed into SetValue, which writes through DataBinding and redraws; outside
 * changes arrive through ExternalUpdate or OnDataContextChange and only redraw. Zoom, Scroll and
 * OnMouseWheel call the rangebar without a null check, so OnDataContextChange must have built it
 * first.
 */
using System;
using Sony.RaldaVo.TextGen.CoreGraphics;
using Sony.RaldaVo.TextGen.CorePrimitives;
using Sony.RaldaVo.TextGen.CoreGraphics.Layout;
using Sony.RaldaVo.TextGen.CoreUI;
using Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using System.Drawing;

namespace Sony.RaldaVo.TextGen.WidgetLibrary
{
	public class RangeEditor : Editor
	{
		private NumberAttribute attrib;
		/// <summary>
		/// Skin name handed unchanged to each Rangebar this editor creates.
		/// </summary>
		private string skin = string.Empty;
		/// <summary>
		/// These three flags are kept here as well as on the rangebar because the rangebar is
		/// replaced on every type change and gets its settings from these fields.
		/// </summary>
		private bool zoomOnMouseWheel = true;
		private bool scrollOnMouseWheel = true;
		private bool aggressiveUpdate = true;

		public RangeEditor(StyleSheet stylesheet, string skin)
			: base(stylesheet, null)
		{
			this.skin = skin;
		}

		public override bool IsSupportedType(Type type)
		{
			return (type == typeof(Range));
		}

		/// <summary>
		/// Returns val as is; rangebar_Changed passes every new range through it before storing.
		/// </summary>
		private Range ScaledRange(Range val)
		{
			return val;
		}

		/// <summary>
		/// Returns val as is; SynchronizeDisplay passes each range through it before showing it.
		/// </summary>
		private Range NormalizedRange(Range val)
		{
			return val;
		}

		public bool ZoomOnMouseWheel
		{
			get { return zoomOnMouseWheel; }
			set
			{
				// Only a real change is stored and forwarded, and forwarding is skipped while no
				// rangebar exists yet.
				if (zoomOnMouseWheel != value)
				{
					zoomOnMouseWheel = value;
					Rangebar rangebar = (Rangebar)FindChildById("rangebar");
					if (null != rangebar)
					{
						rangebar.ZoomOnMouseWheel = value;
					}
				}
			}
		}

		// Zoom in-or-out to the range where the mouse pointer is currently located, coded as a
		// percentage of the widget.
		public void Zoom(double zoomCenter, int clicks)
		{
			Rangebar rangebar = (Rangebar)FindChildById("rangebar");
			rangebar.Zoom(zoomCenter, clicks);
		}

		// Notify widget that startpos value has changed through external widget action.
		public void Scroll(double start)
		{
			Rangebar rangebar = (Rangebar)FindChildById("rangebar");
			rangebar.Scroll(start);
		}

		public bool AggressiveUpdate
		{
			get { return aggressiveUpdate; }
			set 
			{
				// Unlike the other settings this one is forwarded even when the value doesn't
				// change.
				aggressiveUpdate = value;
				Rangebar rangebar = (Rangebar)FindChildById("rangebar");
				if (null != rangebar)
				{
					rangebar.AggressiveUpdate = value;
				}
			}
		}

		public double MinimumLength
		{
			// The value isn't kept in a field, so it reaches only the rangebar present at the time
			// of the call.
			set
			{
				Rangebar rangebar = (Rangebar)FindChildById("rangebar");
				if (null != rangebar)
				{
					rangebar.MinimumLength = value;
				}
			}
		}

		public bool ScrollOnMouseWheel
		{
			get { return scrollOnMouseWheel; }
			set
			{
				if (scrollOnMouseWheel != value)
				{
					scrollOnMouseWheel = value;
					Rangebar rangebar = (Rangebar)FindChildById("rangebar");
					if (null != rangebar)
					{
						rangebar.ScrollOnMouseWheel = value;
					}
				}
			}
		}

		public override bool OnMouseWheel(CanvasNode hit, int delta, PointF ptf)
		{
			Rangebar rangebar = (Rangebar)FindChildById("rangebar");
			return rangebar.OnMouseWheel(hit, delta, ptf);
		}

		public override bool ExternalUpdate(string binding)
		{
			// Accepts a binding path that starts with this editor's Binding, so changes to the
			// range or anything below it, and a null or empty path, which refreshes
			// unconditionally; returns true only when a non-null range was redrawn.
			if ((null != Binding && null != binding && binding.StartsWith(Binding)) ||
				(string.IsNullOrEmpty(binding)))
			{
				Range value = (Range)AttachedProperty;
				if (null != value)
				{
					SynchronizeDisplay(value, this);
					return true;
				}
			}
			return false;
		}

		public override void OnDataContextChange(bool typechange)
		{
			object ctx = ActiveDataContext;
			if (null != ctx && string.Empty != Binding)
			{
				Rangebar rangebar = null;
				// A type change rebuilds the rangebar from scratch; otherwise the existing one is
				// reused and only its displayed range is refreshed.
				if (typechange)
				{
					RemoveChildById("rangebar");
					attrib = (NumberAttribute)DataBinding.GetAttribute(ctx, Binding, typeof(NumberAttribute));
					rangebar = new Rangebar(skin);
					rangebar.Id = "rangebar";
					rangebar.Changed += rangebar_Changed;
					rangebar.Visible = true;
					rangebar.TabStop = TabStop;
					rangebar.ZoomOnMouseWheel = zoomOnMouseWheel;
					rangebar.ScrollOnMouseWheel = scrollOnMouseWheel;
					rangebar.Box.ContentRectangle = new LayoutRectangle(LayoutRectangle.Preset.TopLeft);
					rangebar.AggressiveUpdate = aggressiveUpdate;
					Add(rangebar);

					// Minimum size of 4 by 1 em so the bar stays usable.
					Box.Min = new LayoutSize(4, 1.0, LayoutValue.UnitType.em);
				}
				else
				{
					rangebar = (Rangebar)FindChildById("rangebar");
				}
				SynchronizeDisplay((Range)DataBinding.GetProperty(ctx, Binding), null);
			}
		}

		private void SynchronizeDisplay(Range val, object sender)
		{
			Rangebar rangebar = (Rangebar)FindChildById("rangebar");
			// The sender is skipped because it already shows the value it produced; passing null
			// as sender redraws every rangebar.
			if ((null != rangebar) && (sender != rangebar))
			{
				Range nval = NormalizedRange(val);
				rangebar.Start = nval.Start;
				rangebar.Length = nval.Length;
			}
		}

		private void SetValue(Range val, object sender, Sony.RaldaVo.TextGen.CoreUI.Editor.ChangeDetails.CategoryEnum changeType)
		{
			object ctx = ActiveDataContext;
			Range result = null;
			bool projMod = false;

			if (null != ctx && string.Empty != Binding)
			{
				result = (Range)DataBinding.SetProperty(ctx, Binding, val, out projMod);
			}
			// If the binding stored exactly the value sent, only the sending rangebar is left
			// alone; if it returned something else, for example a clamped range, the result is
			// pushed back into the sender too.
			if (val == result)
			{
				SynchronizeDisplay(result, sender);
			}
			else
			{
				SynchronizeDisplay(result, null);
			}
			// The change is reported in every case, carrying the category from the rangebar and
			// whether the binding marked the project as modified.
			NotifyChange(new Editor.ChangeDetails(changeType, projMod));
		}

		private void rangebar_Changed(Rangebar rangebar, Sony.RaldaVo.TextGen.CoreUI.Editor.ChangeDetails.CategoryEnum changeType)
		{
			SetValue(ScaledRange(new Range(rangebar.Start, rangebar.Length)), rangebar, changeType);
		}
	}
}
