/*
 * Contract for time-axis editors: select a span by start and length, deselect everything except
 * one object, and apply a staged temporal edit whose deltas pass by reference.
 */
using CalsaVel.RaldaVo.TextGen.CoreGraphics;

namespace CalsaVel.RaldaVo.TextGen.WidgetLibrary
{
    public interface ITemporalEditor
    {
        bool RootTemporalEditor
        { 
            get;
        }

        void SetTimeSelection(double start, double length);
        void DeselectAll( object skip );
        void EditOperation( TemporalEdit edit, EditStage editStage, double anchorT, ref double delta, ref double ydelta );
    }

	public enum EditStage
	{
		Begin,
		Measure,
		Inner,
		End,
		EndCancel,
		OneShot
	}
	public enum TemporalEdit
	{
		Delete,
		Move,
		Squeeze,
		TrimStart,
		TrimLength,
		DeferDrag,
		DeferCopy
	}
}
