namespace CalsaVel.RaldaVo.TextGen.CoreGraphics
{
    /// <summary>
    /// Which vertical band GetVerticalExtent measures. Text space runs Y down with each line's
    /// baseline at 0: Ascent is the band from the ascent line down to the baseline, and
    /// TextVerticalExtentLine the whole line, from the ascent line down to the descent line.
    /// </summary>
    public enum TextVerticalExtent
    {
        Ascent,
        TextVerticalExtentLine,
    }
}
