// Stand-in for the Eto platform that Rhino brings: a headless platform whose handlers are
// DispatchProxy objects that keep property values and raise the widget's change events.
using System.Reflection;

namespace EtoHeadless;

/// <summary>The headless Eto platform: every handler interface in Eto.dll is served by a <see cref="Handler"/> proxy.</summary>
public sealed class HeadlessPlatform : Eto.Platform
{
    public HeadlessPlatform()
    {
        var handlerInterfaces = typeof(Eto.Widget).Assembly.GetTypes()
            .Where(t => t.IsInterface && t.IsNestedPublic && t.Name == "IHandler" && !t.ContainsGenericParameters);
        foreach (var type in handlerInterfaces)
            Add(type, () => Handler.Create(type));
    }

    public override string ID => "headless";

    public override bool IsDesktop => true;
}
