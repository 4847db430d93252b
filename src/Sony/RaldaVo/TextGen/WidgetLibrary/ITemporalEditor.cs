/*
 * Declares the contract for components that take part in time-based editing: setting a time
 * selection, clearing selections and running staged edit operations.
 */
namespace Sony.RaldaVo.TextGen.WidgetLibrary
{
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

    public enum EditStage
    {
        Begin,
        Measure,
        Inner,
        End,
        EndCancel,
        OneShot
    }

    public interface ITemporalEditor
    {
        bool RootTemporalEditor { get; }
        void SetTimeSelection(double start, double length);
        void DeselectAll(object skip);
        /// <summary>
        /// Because delta and ydelta are passed by ref, an implementation can change them and the
        /// caller sees the new values.
        /// </summary>
        void EditOperation(TemporalEdit edit, EditStage editStage, double anchorT, ref double delta, ref double ydelta);    
    }

}
