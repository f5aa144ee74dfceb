// The start: does Rhino's part and no more, through the stand-ins. It brings up the headless Eto
// platform, opens a document, loads the plug-in, runs its command and prints the window's screen.
using System.Reflection;
using EtoHeadless;
using Rhino;
using Rhino.Geometry;

Headless.Start();
Headless.OnUi(() =>
{
    var document = RhinoDoc.Create("Example");
    var walls = document.Layers.Add("Building::Walls");
    document.Objects.Add(Brep.CreateFromBox(new BoundingBox(new Point3d(0, 0, 0), new Point3d(4000, 300, 2800))),
        new Rhino.DocObjects.ObjectAttributes { LayerIndex = walls });
    var table = document.Objects.Add(Mesh.CreateFromBox(new BoundingBox(new Point3d(1000, 1000, 0), new Point3d(2600, 1900, 740))));
    document.Objects.Select(table);
    RhinoApp.LoadPlugIn(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "DaldaRen.RhinoAgent.dll")));
    RhinoApp.RunScript("DaldaRen", true);
});
Headless.RunUntilIdle();

var window = Headless.Windows.Single();
Console.WriteLine(Headless.Dump(window));
Headless.Click(window, "Enter workspace  →");
Console.WriteLine(Headless.Dump(window));

Headless.OnUi(RhinoApp.Close);
Headless.RunUntilIdle();
return Headless.Windows.Count == 0 ? 0 : 1;
