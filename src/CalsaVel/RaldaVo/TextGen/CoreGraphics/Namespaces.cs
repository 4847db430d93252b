// Namespaces that the widget library names in usings; nothing in them is called.
namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.Animator
{
}

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.RenderLibrary
{
}

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.Buffer
{
}

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.GraphicsMatrix
{
}

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.FilterLibrary.BlendFilters
{
}

namespace CalsaVel.RaldaVo.TextGen.CoreUI.AtomLibrary
{
}

namespace CalsaVel.RaldaVo.TextGen.CoreUI.Managers.InputManager
{
}
