// Plays Rhino's part for the plug-in: a document with two faces of a quad-grid mesh selected, the
// plug-in loaded, the Selectinator command run, one Idle, and the panel's status line printed.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Eto.Forms;
using EtoPlatform;
using Rhino;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.UI;

StubPlatform.Start();

var mesh = new Mesh();
for (int y = 0; y <= 6; y++)
    for (int x = 0; x <= 6; x++) mesh.Vertices.Add(x, y, 0);
for (int y = 0; y < 6; y++)
    for (int x = 0; x < 6; x++) mesh.Faces.AddFace(y * 7 + x, y * 7 + x + 1, y * 7 + x + 8, y * 7 + x + 7);
var doc = RhinoDoc.Create(null);
var mo = doc.Objects.FindId(doc.Objects.Add(mesh));
mo.SelectSubObject(new ComponentIndex(ComponentIndexType.MeshFace, 14), true, true, true);
mo.SelectSubObject(new ComponentIndex(ComponentIndexType.MeshFace, 15), true, true, true);

Assembly plugIn = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Selectinator.dll"));
if (!PlugIn.LoadPlugIn(plugIn)) return 1;
RhinoApp.RunScript("Selectinator", true);
RhinoApp.RaiseIdle();

var panel = Panels.GetPanel<Selectinator.UI.SelectinatorPanel>();
Console.WriteLine(panel.Children.OfType<Label>().First().Text);
return 0;
