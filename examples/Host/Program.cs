// The start: does Grasshopper's part and no more. It loads Obsaria.dll through the host's component
// server, opens a canvas (the licence menu appears), wires a few components in a document, solves it
// and prints what each object shows. Given a licence key, it first activates it as the licence
// dialog's Activate button does.
using System.Reflection;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino.Geometry;

var plugin = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Obsaria.dll"));
GH_ComponentServer server = Instances.ComponentServer;
if (!server.LoadAssembly(plugin))
{
    Console.WriteLine("Obsaria.dll did not load.");
    return 1;
}

foreach (GH_AssemblyInfo info in server.Libraries)
    Console.WriteLine($"Loaded {info.Name} {info.AssemblyVersion} by {info.AuthorName}: {info.Description}");
foreach (var group in server.ObjectProxies.GroupBy(p => $"{p.Desc.Category} / {p.Desc.SubCategory}").OrderBy(g => g.Key))
    Console.WriteLine($"  {group.Key}: {string.Join(", ", group.Select(p => p.Desc.Name))}");
Console.WriteLine($"{server.ObjectProxies.Count} objects registered; tab icon {(server.GetCategoryIcon("Obsaria") == null ? "not shipped (text icons stand in)" : "set")}.");

// The first argument, if there is one, is taken as the licence key, and any further arguments are
// ignored; activation happens before the canvas opens.
if (args.Length > 0)
{
    var outcome = Obsaria.Licensing.LicenseManager.Current.Activate(args[0]);
    Console.WriteLine($"Activate: {outcome.State}. {outcome.Message}");
}

using var editor = new GH_DocumentEditor();
editor.Show();
foreach (ToolStripMenuItem menu in editor.MainMenuStrip.Items.OfType<ToolStripMenuItem>())
    Console.WriteLine($"Menu {menu.Text}: {string.Join(", ", menu.DropDownItems.Cast<ToolStripItem>().Select(i => i.Text))}");

var document = new GH_Document();
Instances.DocumentServer.AddDocument(document);
// Place takes the first registered proxy whose name matches exactly. First throws when no proxy
// matches, so a renamed component ends the run with an exception instead of a message.
IGH_DocumentObject Place(string name)
{
    IGH_DocumentObject obj = server.ObjectProxies.First(p => p.Desc.Name == name).CreateInstance();
    document.AddObject(obj, false);
    return obj;
}

var sphere = (GH_Component)Place("Sphere");
var mesher = (GH_Component)Place("Mesh From Implicit");
// The sphere's first input gets one point at the origin on path {0}. The mesher's first input is
// wired to the sphere's first output, so the solution must compute the sphere before the mesher.
sphere.Params.Input[0].AddVolatileData(new GH_Path(0), 0, new Point3d(0, 0, 0));
mesher.Params.Input[0].AddSource(sphere.Params.Output[0]);
// Passing true expires every object, so the whole document is recomputed rather than only the
// changed parts.
document.NewSolution(true);

foreach (GH_Component component in document.Objects.OfType<GH_Component>())
{
    Console.WriteLine($"{component.Name}:");
    // Messages are listed from most to least severe.
    foreach (GH_RuntimeMessageLevel level in new[] { GH_RuntimeMessageLevel.Error, GH_RuntimeMessageLevel.Warning, GH_RuntimeMessageLevel.Remark })
        foreach (string message in component.RuntimeMessages(level))
            Console.WriteLine($"  {level}: {message}");
    foreach (IGH_Param output in component.Params.Output)
        Console.WriteLine($"  {output.Name}: {output.VolatileData.DataCount} item(s) {string.Join("; ", output.VolatileData.AllData(true).Select(g => g.ToString()))}");
}
// The run reports success even when components have raised errors; those errors only appear in the
// printout above.
return 0;
