/*
 * Edits a bound numeric property through a trackbar and, when the bound NumberAttribute asks for
 * numeric entry, a right-aligned text box beside it. OnDataContextChange builds these children and
 * copies the editor's own Min, Max, Neutral, ExtraRange and DisplayScaler overrides onto the
 * attribute. The trackbar then works in a normalized 0..1 position, and the text box works in the
 * value times DisplayScaler. Input from either child goes through SetValue, which writes the
 * property and then resynchronizes the children. ExternalUpdate pulls changes made elsewhere back
 * into the children.
 */
using System;
using System.Reflection;
using System.Drawing;
using CoreGraphics = CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreUI;
using _Attribute = CalsaVel.RaldaVo.TextGen.CorePrimitives.Attribute;
using NumberAttribute = CalsaVel.RaldaVo.TextGen.CorePrimitives.NumberAttribute;
using DataBinding = CalsaVel.RaldaVo.TextGen.CorePrimitives.DataBinding;
using Macro = CalsaVel.RaldaVo.TextGen.CorePrimitives.Macro;

namespace CalsaVel.RaldaVo.TextGen.WidgetLibrary
{
	public class NumericEditor : Editor
	{
		/// <summary>
		/// Read from the binding on each type change. When it is null, ScaledValue returns its
		/// input unchanged and NormalizedValue only bounds it to 0..1.
		/// </summary>
		private NumberAttribute		attrib = null;

		/// <summary>
		/// Overrides for the attribute, each copied only when Macro.IsNaN reports it is not NaN.
		/// The setters just store the value, so a change takes effect at the next type change.
		/// </summary>
		private double				min = -9.999999999999998e+14, max = -9.999999999999998e+14, neutral = -9.999999999999998e+14;
		private double				extraRange = -9.999999999999998e+14, displayScaler = -9.999999999999998e+14;

		public NumericEditor(StyleSheet stylesheet, string skin) : base(stylesheet, skin)
		{
		}

		public double Min
		{
			get { return min; }
			set { min = value; }
		}

		public double Max
		{
			get { return max; }
			set { max = value; }
		}

		public double Neutral
		{
			get { return neutral; }
			set { neutral = value; }
		}

		public double ExtraRange
		{
			get { return extraRange; }
			set { extraRange = value; }
		}

		public double DisplayScaler
		{
			get { return displayScaler; }
			set { displayScaler = value; }
		}

		public override bool IsSupportedType(Type type)
		{
			return (type == typeof(double) || type == typeof(float) || type == typeof(double));
		}

		/// <summary>
		/// Maps a 0..1 trackbar position into the attribute's range, e.g. Min -10, Max 10, val 0.75
		/// gives -10 + 20*0.75 = 5, or -5 when inverting with a negative DisplayScaler.
		/// </summary>
		private double ScaledValue(double val, bool invertIfNegativeScaler)
		{
			if(attrib != null)
			{
				val = attrib.Min + (attrib.Max-attrib.Min)*val;

				if(invertIfNegativeScaler && attrib.DisplayScaler < 0)
					val = -val;
			}
			return val;
		}

		/// <summary>
		/// Inverse of ScaledValue: with Min -10 and Max 10, val 5 gives (5+10)/20 = 0.75. The
		/// result is bounded to 0..1 even without an attribute.
		/// </summary>
		private double NormalizedValue(double val, bool invertIfNegativeScaler)
		{
			if(attrib != null)
			{
				if(invertIfNegativeScaler && attrib.DisplayScaler < 0)
					val = -val;
						
				val = (val-attrib.Min)/(attrib.Max-attrib.Min);
			}

			val = Macro.bound(val, 0, 1);
			return val;
		}

		/// <summary>
		/// Reacts only to an empty binding or its own binding. It returns true only when it
		/// resynchronized and updated, so an unchanged value leaves the display alone.
		/// </summary>
		public override bool ExternalUpdate(string binding)
		{
			if(string.Empty == binding || Binding == binding)
			{
				// With numeric entry off there is no "textedit" child to compare with, and the
				// trackbar is synchronised every time.
				TextEdit tedit = (TextEdit)FindChildById("textedit");
				// The stored value is compared with the text after ParseValue rounds it, so a
				// difference smaller than the shown digits does not rewrite the text.
				double oldval = (double)GetAttachedProperty(typeof(double));

				if(tedit == null || Macro.IsOutsideEpsilon(oldval, ParseValue(tedit.Text)))
				{
					SynchronizeDisplay((double)GetAttachedProperty(typeof(double)), null);
					Update(false);
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Does nothing without a data context or a binding. A type change rebuilds the children
		/// from the attribute, while other changes reuse the existing ones; both paths end by
		/// showing the current property value.
		/// </summary>
		public override void OnDataContextChange(bool typechange)
		{
			object dc = ActiveDataContext;

			if(dc != null && string.Empty != Binding)
			{				
				Trackbar trackbar = null;
				TextEdit tedit = null;

				if(typechange)
				{					
					// Old children go first so that the ids "trackbar" and "textedit" stay unique
					// for FindChildById.
					RemoveChildById("trackbar");
					RemoveChildById("textedit");

					attrib = (NumberAttribute)DataBinding.GetAttribute(dc, Binding, typeof(NumberAttribute));
					trackbar = new Trackbar();
					trackbar.Visible = true;

					bool numericEntry = false;

					if(attrib != null)
					{
						if(!Macro.IsNaN(min))
							attrib.Min = min;

						if(!Macro.IsNaN(max))
							attrib.Max = max;

						if(!Macro.IsNaN(neutral))
							attrib.Neutral = neutral;

						if(!Macro.IsNaN(extraRange))
							attrib.ExtraRange = extraRange;

						if(!Macro.IsNaN(displayScaler))
							attrib.DisplayScaler = displayScaler;

						// Categories not listed keep the trackbar's default look. ColorComponent
						// paints its track through trackbar_ColorComponentFill.
						switch(attrib.Category)
						{
						case NumberAttribute.NumericCategory.Color:
							trackbar.ExtendedStyle = Trackbar.TrackbarStyle.Hue;
							break;

						case NumberAttribute.NumericCategory.ColorComponent:
							trackbar.CustomFill += new Trackbar.CustomFillHandler(trackbar_ColorComponentFill);
							break;

						case NumberAttribute.NumericCategory.Levels:
							trackbar.ExtendedStyle = Trackbar.TrackbarStyle.FillRight;
							break;

						case NumberAttribute.NumericCategory.Pan:
							trackbar.ExtendedStyle = Trackbar.TrackbarStyle.Balance;
							break;
						}

						numericEntry = attrib.NumericEntry;
					}
					trackbar.Id = "trackbar";
					trackbar.Changed += new Trackbar.ChangeHandler(trackbar_Changed);

					// Gap in points between the trackbar and the text box.
					double xGap = 1.5;

					if(numericEntry)
					{
						tedit = new TextEdit();
						tedit.TextChanged += new TextEdit.ChangeHandler(tedit_TextChanged);
						tedit.Id = "textedit";
						tedit.Visible = true;
						tedit.HorizontalAlignment = StringAlignment.Far;

                        CoreGraphics.Layout.LayoutRectangle trackRect = new CoreGraphics.Layout.LayoutRectangle(CoreGraphics.Layout.LayoutRectangle.Preset.CanvasZero);
                        CoreGraphics.Layout.LayoutRectangle textContentRect = new CoreGraphics.Layout.LayoutRectangle(CoreGraphics.Layout.LayoutRectangle.Preset.CanvasZero);
						double editWidth = 4f;

                        textContentRect.Width = new CoreGraphics.Layout.LayoutValue(editWidth, CoreGraphics.Layout.LayoutValue.UnitType.Point);
                        // The text box is 4 points wide, and the trackbar takes the full width
                        // less 5.5 points (4 plus the 1.5 gap), so the two share one row.
                        trackRect.Width = new CoreGraphics.Layout.LayoutValue(1, CoreGraphics.Layout.LayoutValue.UnitType.Percent, -(editWidth+xGap), CoreGraphics.Layout.LayoutValue.UnitType.Point);

						tedit.Box.ContentRectangle = textContentRect;
						tedit.Box.Inlined = true;

						trackbar.Box.ContentRectangle = trackRect;
						trackbar.Box.Margin = new CoreGraphics.Layout.LayoutFrame(0, xGap, 0, 0, CoreGraphics.Layout.LayoutValue.UnitType.Point);

						Add(trackbar);
						Add(tedit);
					
						Box.Min = new CoreGraphics.Layout.LayoutSize(12,1,CoreGraphics.Layout.LayoutValue.UnitType.Point);
					}
					else 
					{
						trackbar.Box.ContentRectangle = new CoreGraphics.Layout.LayoutRectangle(CoreGraphics.Layout.LayoutRectangle.Preset.CanvasZero);
						Add(trackbar);
						
						// Both layouts set the same 12 by 1 point minimum size.
						Box.Min = new CoreGraphics.Layout.LayoutSize(12,1,CoreGraphics.Layout.LayoutValue.UnitType.Point);
					}
				}
				else
				{
					// Without a type change the children and attrib from the last type change are
					// kept.
					tedit = (TextEdit)FindChildById("textedit");
					trackbar = (Trackbar)FindChildById("trackbar");
				}

				if(attrib != null)
				{
					// Quantum is converted to track units, e.g. Quantum 0.5 over a 0..10 range
					// gives a step of 0.05.
					trackbar.Quantum = attrib.Quantum/(attrib.Max-attrib.Min);
					// Neutral is first bounded to Min..Max and normalized without the
					// DisplayScaler sign flip.
					trackbar.Neutral = NormalizedValue(Macro.bound(attrib.Neutral, attrib.Min, attrib.Max),false); // this quantization is different (it's relative to non-scaled numbers!)
				}

				SynchronizeDisplay((double)DataBinding.GetProperty(dc, Binding, typeof(double)), null);
			}
		}

		/// <summary>
		/// Paints a ColorComponent trackbar with a gradient from the bound color's parent object.
		/// The last dotted segment of Binding names the component passed to GenerateGradient. Any
		/// exception, including a failed cast of the parent or the fill node, is caught and
		/// discarded.
		/// </summary>
		private void trackbar_ColorComponentFill(CoreGraphics.NodeLibrary.CanvasNode fill, CoreGraphics.GraphicsState gs)
		{
			try
			{
                ColorEditState.IColorValue icolor = (ColorEditState.IColorValue)DataBinding.GetPropertyParent(ActiveDataContext, Binding);

                if (icolor != null)
                {
                    string[] comps = Binding.Split('.');
                    string component = comps[comps.Length - 1];

                    // About one sample every 10 units of width, rounded, with at least 3, e.g.
                    // width 85 gives 9 samples and width 20 gives 3.
                    int samples = Math.Max((int)(fill.Dimensions.Width / 10f + .5), 3);
                    Color[] colors = new Color[samples];
                    RectangleF rect = ((CoreGraphics.NodeLibrary.ShapeNode)fill).RectangleF;
                    icolor.GenerateGradient(component, colors);
					// The Red and Blue endpoints are replaced below by InterpolationColors.
					using (System.Drawing.Drawing2D.LinearGradientBrush brush = new System.Drawing.Drawing2D.LinearGradientBrush(new PointF(rect.Left, 0), new PointF(rect.Right, 0), Color.Red, Color.Blue))
					{
						System.Drawing.Drawing2D.ColorBlend cb = new System.Drawing.Drawing2D.ColorBlend();
						float[] positions = new float[samples];
						// Positions are evenly spaced. The ends are set to exactly 0 and 1 because
						// a GDI+ ColorBlend must start at 0 and end at 1, and Positions must match
						// Colors in length.
						for(int i=0; i<samples; ++i)
						{
							if(0 == i)
								positions[i] = 0;
							else if(samples-1 == i)
								positions[i] = 1;
							else
								positions[i] = (float)i/(float)(samples - 1);
						}
						cb.Positions = positions;
						cb.Colors = colors;

						brush.GammaCorrection = false;
						brush.InterpolationColors = cb;
						brush.WrapMode = System.Drawing.Drawing2D.WrapMode.TileFlipXY;
						using(System.Drawing.Drawing2D.GraphicsPath path = ((CoreGraphics.NodeLibrary.RectangleNode)fill).GetPath(true))
							gs.Graphics.FillPath(brush, path);
					}
                }
			}
			catch(Exception)
			{
			}
		}

		/// <summary>
		/// Converts a value to the bound property's type by comparing full type names. An int
		/// rounds by adding 0.5 and truncating, e.g. 2.6 gives 3. Any other type throws.
		/// </summary>
		private object CastedObject(double val, Type type)
		{
			object ret = null;
			string typeName = type.FullName;

			if(typeName == typeof(int).FullName)
				ret = (int)(val + 0.5);
			else if(typeName == typeof(double).FullName)
				ret = val;
			else if(typeName == typeof(float).FullName)
				ret = (float)val;
			else
				throw new Exception("unsupported type");

			return ret;
		}

		/// <summary>
		/// Pushes a value into the children except sender, so the control the user is dragging or
		/// typing in is not overwritten.
		/// </summary>
		private void SynchronizeDisplay(double val, object sender)
		{
			Trackbar trackbar = (Trackbar)FindChildById("trackbar");
			if(null != trackbar && sender != trackbar)
				trackbar.Position = NormalizedValue(val,true);

			TextEdit tedit	  = (TextEdit)FindChildById("textedit");
			if(null != tedit && sender != tedit)
			{
				// The text shows the value times DisplayScaler with DecimalDigits places, e.g.
				// 0.5, scaler 100 and 1 digit give "50.0".
				double scaledVal = val * attrib.DisplayScaler;
				string format = "f" + attrib.DecimalDigits.ToString();
				tedit.Text = scaledVal.ToString(format);
			}	
		}

		/// <summary>
		/// Writes the value through the binding and reads back what was actually stored, along with
		/// the redo flag that is passed on in NotifyChange.
		/// </summary>
		private void SetValue(double val, object sender, ChangeDetails.CategoryEnum changeType)
		{
			object dc = ActiveDataContext;
			object retval = null;
			bool redo = false;

			if(dc != null && string.Empty != Binding)
			{
				DataBinding.PropertyChain pc = new DataBinding.PropertyChain(dc, Binding);
				// The property chain supplies the target type, so int, double and float properties
				// all receive a matching boxed value.
				object ourCast = CastedObject(val, pc.LastPropertyType);

				retval = System.Convert.ToDouble(DataBinding.SetProperty(dc, Binding, ourCast, out redo));
			}

			// If the stored value differs from the requested one, sender is resynchronized too, so
			// it shows the adjusted value.
			if(Macro.IsWithinEpsilon((double)retval,val))
				SynchronizeDisplay((double)retval, sender);
			else
				SynchronizeDisplay((double)retval, null);

			NotifyChange(new ChangeDetails(changeType, redo));
		}

		private void trackbar_Changed(Trackbar trackbar, ChangeDetails.CategoryEnum changeType)
		{
			// Trackbar positions are scaled into the attribute range with the sign flip for a
			// negative DisplayScaler before they are stored.
			SetValue(ScaledValue(trackbar.Position,true), trackbar, changeType);
		}

		private double ParseValue(string text)
		{
			double scaledVal = double.Parse(text);
			// Rounds parsed text to DecimalDigits by formatting it and parsing it again, e.g.
			// "3.14159" with 2 digits gives 3.14.
			string format = "f"+attrib.DecimalDigits.ToString();			string output  = scaledVal.ToString(format);						return double.Parse(output);		}

		/// <summary>
		/// Parses typed text, removes the display scale, bounds the result and stores it. Text that
		/// cannot be parsed makes the catch restore the display from the current property value.
		/// </summary>
		private void tedit_TextChanged(TextEdit tedit)
		{
			try
			{
		
				double scaledVal = ParseValue(tedit.Text);
				double newVal = scaledVal;

				if(attrib != null)
				{
					// Bounds are Min and Max times ExtraRange, e.g. 0..1 with ExtraRange 2 allows
					// 0..2.
					scaledVal /= attrib.DisplayScaler;					newVal = Macro.bound(scaledVal, attrib.Min*attrib.ExtraRange, attrib.Max*attrib.ExtraRange);
				}				else
				{
					newVal = Macro.bound(scaledVal, 0, 1);
				}


				// When the bounded value prints differently from the text, e.g. "1.5" bounded to
				// 1, sender is null so the text is rewritten. Otherwise the text box is left as
				// typed.
				if(newVal.ToString() != tedit.Text)
					SetValue(newVal, null, ChangeDetails.CategoryEnum.NumericEntry); // jump
				else
					SetValue(scaledVal, tedit, ChangeDetails.CategoryEnum.NumericEntry); // careful
			}
			catch(Exception)
			{
				SynchronizeDisplay((double)GetAttachedProperty(typeof(double)), null);
			}
		}
    }
}
