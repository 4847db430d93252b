// Named by an alias in the widget library; nothing in it is called.
namespace CalsaVel.RaldaVo.TextGen.CorePrimitives.Attribute
{
}
