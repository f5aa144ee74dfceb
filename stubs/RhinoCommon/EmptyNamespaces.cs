// Stand-in for Rhino's RhinoCommon API: namespaces the plug-in imports without using anything from them.
// Block-scoped because one file holds several namespaces.

namespace Rhino.Input
{
    internal static class NamespacePlaceholder;
}

namespace Rhino.Input.Custom
{
    internal static class NamespacePlaceholder;
}

namespace Rhino.Geometry.Intersect
{
    internal static class NamespacePlaceholder;
}

namespace Rhino.Render
{
    internal static class NamespacePlaceholder;
}

namespace Rhino.Runtime
{
    internal static class NamespacePlaceholder;
}
