namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.ParamLibrary
{
    /// <summary>
    /// An object an editor is bound to, as handed to a popup editor (IRowEditor).
    /// </summary>
    public interface IDataContext
    {
    }
}
