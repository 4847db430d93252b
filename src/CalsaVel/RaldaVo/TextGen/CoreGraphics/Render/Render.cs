// Named by a using in the widget library; nothing in it is called.
namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.Render
{
}
