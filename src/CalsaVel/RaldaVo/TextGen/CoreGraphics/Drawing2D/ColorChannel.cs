/*
 * Lists the four channels of a colour as enum values: alpha, red, green and blue.
 */
namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.Drawing2D
{
    public enum ColorChannel
    {
        ALPHA,
        RED,
        GREEN,
        BLUE,
    }
}
