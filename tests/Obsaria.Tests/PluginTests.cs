using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.Kernel.Data;
using Obsaria.Licensing;

namespace Obsaria.Tests;

/// <summary>
/// The jobs of the plug-in as a whole, as the host joins them: loading, the licence menu, the
/// re-solve on a licence change, the canvas logo, right-click modes and viewport previews.
/// </summary>
public class PluginTests
{
    private static readonly PropertyInfo IconProperty =
        typeof(GH_DocumentObject).GetProperty("Icon", BindingFlags.Instance | BindingFlags.NonPublic);

    [Fact]
    public void LoadingRegistersEveryObjectOnceWithAnIcon()
    {
        var server = new GH_ComponentServer();
        Assert.True(server.LoadAssembly(typeof(ObsariaInfo).Assembly));

        var info = Assert.IsType<ObsariaInfo>(Assert.Single(server.Libraries));
        Assert.Equal(("Obsaria", new Guid("2368e5b4-810a-433d-9d0a-027a8419d728")), (info.Name, info.Id));

        // Every public object type is registered: none failed to construct or clashed on its id.
        var types = typeof(ObsariaInfo).Assembly.GetTypes()
            .Where(t => t.IsPublic && !t.IsAbstract && typeof(IGH_DocumentObject).IsAssignableFrom(t));
        Assert.Equal(types.OrderBy(t => t.FullName), server.ObjectProxies.Select(p => p.Type).OrderBy(t => t.FullName));
        Assert.Equal(102, server.ObjectProxies.Count);   // 96 components, 5 parameters and the logo
        Assert.Equal(server.ObjectProxies.Count, server.ObjectProxies.Select(p => p.Guid).Distinct().Count());
        Assert.All(server.ObjectProxies.Where(p => p.Type != typeof(ObsariaLogo)), p =>
        {
            var icon = (Bitmap)IconProperty.GetValue(p.CreateInstance());
            Assert.Equal(new Size(24, 24), icon.Size);
        });
    }

    [Fact]
    public void TheEditorMenuOffersTheLicenceDialog()
    {
        new ObsariaAssemblyPriority().PriorityLoad();
        using var editor = new GH_DocumentEditor();

        var menu = editor.MainMenuStrip.Items.OfType<ToolStripMenuItem>().Single(m => m.Text == "Morphé");
        Assert.Equal("Activate / Manage Licence…", Assert.Single(menu.DropDownItems.Cast<ToolStripItem>()).Text);
    }

    [Fact]
    public void ALicenceChangeResolvesTheObsariaComponentsOfOpenDocuments()
    {
        new ObsariaAssemblyPriority().PriorityLoad();
        using var editor = new GH_DocumentEditor();
        var document = new GH_Document();
        var component = new Field_Constant();
        var param = new VolumeParam();
        document.AddObject(component, false);
        document.AddObject(param, false);
        Instances.DocumentServer.AddDocument(document);
        document.NewSolution(false);
        component.AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "solved before");
        param.AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "solved before");

        // The manager's own raise, as a state change would call it. No message loop runs here, so
        // the scheduled solution runs on its timer's thread rather than a UI thread's.
        var context = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(null);
        try
        {
            typeof(LicenseManager).GetMethod("RaiseStateChanged", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(LicenseManager.Current, null);
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(context);
        }
        bool Resolved() => component.Phase == GH_SolutionPhase.Computed
            && Host.Messages(component, GH_RuntimeMessageLevel.Remark).Count == 0
            && Host.Messages(component, GH_RuntimeMessageLevel.Warning).SequenceEqual(new[] { LicenseManager.Current.BlockedMessage });
        for (int i = 0; i < 500 && !Resolved(); i++)
            Thread.Sleep(10);

        // The component was expired and solved again, behind the gate; the parameter was left alone.
        Assert.True(Resolved());
        Assert.Single(param.RuntimeMessages(GH_RuntimeMessageLevel.Remark));
    }

    [Fact]
    public void TheLogoDrawsAtItsWidthAndKeepsItThroughAFile()
    {
        using var editor = new GH_DocumentEditor();
        var document = new GH_Document();
        var logo = new ObsariaLogo { Width = 300f };
        document.AddObject(logo, false);
        editor.Canvas.Document = document;
        using (var bitmap = new Bitmap(editor.Canvas.Width, editor.Canvas.Height))
            editor.Canvas.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
        Assert.Equal(new SizeF(300f, 150f), logo.Attributes.Bounds.Size);   // no artwork ships: half as high as wide

        var chunk = new GH_LooseChunk("logo");
        Assert.True(logo.Write(chunk));
        var read = new ObsariaLogo();
        Assert.True(read.Read(chunk));
        Assert.Equal(300f, read.Width);

        chunk.SetSingle("LogoWidth", 10f);
        read.Read(chunk);
        Assert.Equal(40f, read.Width);   // raised to the smallest width
    }

    [Theory]
    [InlineData(typeof(Field_FromPoints), "2D (XY)")]
    [InlineData(typeof(ScalarVolume_Smooth), "Median")]
    public void AModePickedFromTheMenuShowsAndKeepsThroughAFile(Type type, string mode)
    {
        static ToolStripDropDown Menu(GH_Component component)
        {
            var menu = new ToolStripDropDown();
            component.AppendAdditionalMenuItems(menu);
            return menu;
        }

        var component = (GH_Component)Activator.CreateInstance(type);
        string first = component.Message;
        Menu(component).Items.OfType<ToolStripMenuItem>().Single(i => i.Text == mode).PerformClick();
        Assert.Equal(mode, component.Message);

        var chunk = new GH_LooseChunk("component");
        Assert.True(component.Write(chunk));
        var read = (GH_Component)Activator.CreateInstance(type);
        Assert.True(read.Read(chunk));
        Assert.Equal(mode, read.Message);
        Assert.Equal(mode, Menu(read).Items.OfType<ToolStripMenuItem>().Single(i => i.Checked).Text);

        // A file without a mode opens in the first one.
        read.Read(new GH_LooseChunk("older"));
        Assert.Equal(first, read.Message);
    }

    // The 3D viewer window can't open here (Eto has no platform), so Preview Field 3D is followed
    // up to the window: a field the engine never made is refused before one is opened.
    [Fact]
    public void PreviewField3DRefusesAFieldWithoutAnEngineHandle()
    {
        var component = Host.Solve(new Field_PreviewField3D(), new FieldGoo());
        Assert.Equal(new[] { "Input Field has no native handle — cannot render." },
            Host.Messages(component, GH_RuntimeMessageLevel.Warning));
    }
}
