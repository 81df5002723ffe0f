using System;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Rhino;

namespace Obsaria.Licensing
{
    /// <summary>
    /// Runs once when the Morphé plug-in loads.
    ///
    /// Starts the licence manager, watches the licence state and the documents, adds the
    /// activation item to the Grasshopper editor's menu, and sets the category icon of the
    /// Morphé tab.
    /// </summary>
    public sealed class ObsariaAssemblyPriority : GH_AssemblyPriority
    {
        public override GH_LoadingInstruction PriorityLoad()
        {
            // A failure here must never stop Morphé from loading at all.
            try
            {
                // Each handler is removed before it is added so that a second load never
                // subscribes it twice and never prints its warning twice.
                LicenseManager.Current.RenewalBlockerFound -= WarnAboutRenewalBlockers;
                LicenseManager.Current.RenewalBlockerFound += WarnAboutRenewalBlockers;

                LicenseManager.Current.FirstCheckFinished -= WarnIfCheckInDue;
                LicenseManager.Current.FirstCheckFinished += WarnIfCheckInDue;

                // The handlers are attached before Initialize so that events raised during the
                // first check are not missed.
                LicenseManager.Current.Initialize();
            }
            catch (Exception ex)
            {
                Report("licence initialisation failed", ex);
            }

            try
            {
                Instances.CanvasCreated -= OnCanvasCreated;
                Instances.CanvasCreated += OnCanvasCreated;

                // The licence state and the documents are watched separately: a licence change
                // affects every Morphé component at once, whereas a document needs its
                // components noticed as they are added.
                LicenseManager.Current.StateChanged -= OnLicenseStateChanged;
                LicenseManager.Current.StateChanged += OnLicenseStateChanged;

                // DocumentServer may be null this early; documents opened before it exists are
                // then not watched.
                if (Instances.DocumentServer != null)
                {
                    Instances.DocumentServer.DocumentAdded -= OnDocumentAdded;
                    Instances.DocumentServer.DocumentAdded += OnDocumentAdded;
                }
            }
            catch (Exception ex)
            {
                Report("could not hook the Grasshopper canvas", ex);
            }

            try
            {
                Bitmap icon = ObsariaIcons.Get("Obsaria-Icon-16");
                if (icon != null)
                    Instances.ComponentServer.AddCategoryIcon("Obsaria", icon);
            }
            catch (Exception ex)
            {
                Report("could not set the icon of the Morphé tab", ex);
            }

            return GH_LoadingInstruction.Proceed;
        }

        /// <summary>
        /// Close the preview windows and re-solve every Morphé component as the licence changes,
        /// so an activation or deactivation acts immediately rather than the next time a
        /// component is edited.
        /// </summary>
        private static void OnLicenseStateChanged(object sender, EventArgs e)
        {
            try
            {
                GH_Canvas canvas = Instances.ActiveCanvas;
                if (canvas == null)
                    return;

                // The licence event may arrive on a background thread, and canvas work has to run
                // on the UI thread.
                if (canvas.InvokeRequired)
                    canvas.BeginInvoke((Action)ApplyLicenseStateToCanvas);
                else
                    ApplyLicenseStateToCanvas();
            }
            catch (Exception ex)
            {
                Report("could not refresh the canvas after a licence change", ex);
            }
        }

        private static void ApplyLicenseStateToCanvas()
        {
            try
            {
                // Preview windows are closed only when the licence becomes unusable; gaining a
                // licence leaves them as they are.
                if (!LicenseManager.Current.IsUsable)
                    ObsariaViewerGpuWindow.CloseAll();
            }
            catch (Exception ex)
            {
                Report("could not close the preview windows", ex);
            }

            try
            {
                GH_DocumentServer server = Instances.DocumentServer;
                if (server == null)
                    return;

                foreach (GH_Document document in server)
                {
                    if (document == null)
                        continue;

                    // Scheduling the solve, instead of expiring objects directly, lets Grasshopper
                    // batch the expiry and run one solution per document.
                    document.ScheduleSolution(ResolveDelayMilliseconds, ExpireObsariaObjects);
                }

                GH_Canvas active = Instances.ActiveCanvas;
                if (active != null)
                    active.Refresh();
            }
            catch (Exception ex)
            {
                Report("could not refresh the canvas after a licence change", ex);
            }
        }

        private static void ExpireObsariaObjects(GH_Document document)
        {
            foreach (IGH_DocumentObject obj in document.Objects)
            {
                // ExpireSolution(false) only marks the component; the scheduled solution that
                // follows does the recompute.
                if (obj is ObsariaComponent)
                    obj.ExpireSolution(false);
            }
        }

        /// <summary>
        /// Print a heads-up when this machine has gone past its check-in date.
        /// </summary>
        private static void WarnIfCheckInDue(object sender, EventArgs e)
        {
            string message = LicenseManager.Current.CheckInWarning;
            if (message != null)
                RhinoApp.WriteLine(message);
        }

        /// <summary>
        /// Tell the user why a renewal could not be granted: no free seat, or an answer from the
        /// licence server that this version does not recognise.
        /// </summary>
        private static void WarnAboutRenewalBlockers(object sender, EventArgs e)
        {
            LicenseManager manager = LicenseManager.Current;

            if (manager.SeatCapExceeded)
                RhinoApp.WriteLine("Morphé: " + manager.SeatCapMessage + " " + DescribeRemainingWindow(manager));

            string relayed = manager.UnrecognisedValidationCode;
            if (!string.IsNullOrEmpty(relayed))
                RhinoApp.WriteLine("Morphé: the licence server answered with a code this version does not recognise (" + relayed
                    + "). Morphé keeps working on this computer while its current licence file lasts."
                    + " Please send that word to support@plugin-support.example; it usually means an update is due.");

            string status = manager.UnrecognisedLicenseStatus;
            if (!string.IsNullOrEmpty(status))
                RhinoApp.WriteLine("Morphé: the licence server reported a licence status this version does not recognise (" + status
                    + "), so Morphé has stopped on this computer until it is updated."
                    + " Please send that word to support@plugin-support.example.");
        }

        private static string DescribeRemainingWindow(LicenseManager manager)
        {
            TimeSpan? remaining = manager.TimeUntilCheckInRequired;
            if (remaining == null)
                return "Morphé keeps working on this computer until the licence file it already holds runs out.";

            // Rounds down, so 1.9 days remaining reads as "1 day" and anything under a full day
            // reads as stopped.
            int days = (int)Math.Floor(remaining.Value.TotalDays);
            if (days <= 0)
                return "Morphé has stopped working on this computer until a seat is free.";

            return "Morphé keeps working on this computer for another " + days + (days == 1 ? " day." : " days.");
        }

        /// <summary>
        /// Offer the activation dialog once per session, when a Morphé component is added to a
        /// document while Morphé is not activated. The dialog is shown on the next UI cycle, so
        /// Grasshopper finishes adding the component first.
        /// </summary>
        private static bool _promptedThisSession;

        private static void OnDocumentAdded(GH_DocumentServer server, GH_Document document)
        {
            try
            {
                // The handler is added without a matching removal; a document passed here twice
                // would raise OnObjectsAdded twice.
                if (document != null)
                    document.ObjectsAdded += OnObjectsAdded;
            }
            catch (Exception ex)
            {
                Report("could not watch the document for Morphé components", ex);
            }
        }

        private static void OnObjectsAdded(object sender, GH_DocObjectEventArgs e)
        {
            try
            {
                if (_promptedThisSession)
                    return;
                if (LicenseManager.Current.State != LicenseState.NotActivated)
                    return;
                if (!ContainsObsariaComponent(e))
                    return;

                // The flag is set before the canvas check, so a missing canvas still uses up the
                // single prompt for this session.
                _promptedThisSession = true;

                GH_Canvas canvas = Instances.ActiveCanvas;
                if (canvas == null)
                    return;

                // BeginInvoke defers the dialog until Grasshopper has finished adding the objects.
                canvas.BeginInvoke((Action)LicenseDialog.ShowDialog);
            }
            catch (Exception ex)
            {
                Report("could not offer the activation dialog", ex);
            }
        }

        // Components only; other document objects such as parameters do not prompt.
        private static bool ContainsObsariaComponent(GH_DocObjectEventArgs e)
        {
            if (e == null || e.Objects == null)
                return false;

            for (int i = 0; i < e.Objects.Count; i++)
            {
                if (e.Objects[i] is ObsariaComponent)
                    return true;
            }
            return false;
        }

        private static void OnCanvasCreated(GH_Canvas canvas)
        {
            // Only the first canvas is needed to add the menu.
            Instances.CanvasCreated -= OnCanvasCreated;

            // The document editor may still be under construction when its canvas is handed
            // over, so its menu is reached on the next UI cycle rather than right away.
            try
            {
                if (Instances.DocumentEditor == null && canvas != null)
                    ((Control)canvas).BeginInvoke((Action)AddMenu);
                else
                    AddMenu();
            }
            catch (Exception ex)
            {
                Report("could not add the licence menu", ex);
            }
        }

        private static void AddMenu()
        {
            try
            {
                GH_DocumentEditor editor = Instances.DocumentEditor;
                if (editor == null)
                {
                    Report("no Grasshopper editor to add the licence menu to", null);
                    return;
                }

                MenuStrip menu = ((Form)editor).MainMenuStrip;
                if (menu == null)
                {
                    Report("the Grasshopper editor has no menu strip", null);
                    return;
                }

                // The menu title is matched so that a repeated call never adds a second Morphé
                // menu.
                foreach (ToolStripItem item in menu.Items)
                {
                    if (string.Equals(item.Text, MenuTitle, StringComparison.Ordinal))
                        return; // already added
                }

                ToolStripMenuItem activate = new ToolStripMenuItem("Activate / Manage Licence…");
                activate.Click += (s, e) => LicenseDialog.ShowDialog();

                ToolStripMenuItem tabMenu = new ToolStripMenuItem(MenuTitle);
                tabMenu.DropDownItems.Add(activate);
                menu.Items.Add(tabMenu);
            }
            catch (Exception ex)
            {
                Report("could not add the licence menu", ex);
            }
        }

        // A failure to write to the console is ignored.
        private static void Report(string what, Exception ex)
        {
            try
            {
                RhinoApp.WriteLine("Morphé: " + what + (ex == null ? "." : " — " + ex.Message));
            }
            catch
            {
            }
        }

        private const string MenuTitle = "Morphé";

        private const int ResolveDelayMilliseconds = 5;
    }
}
