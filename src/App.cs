/*
 * Builds the BrariVia ribbon tab in Revit at startup and keeps a document-change hook alive until
 * shutdown. OnStartup creates the tab first, then each panel, then adds each button only when no
 * item with that name is already on its panel. Any exception during these steps shows a dialog and
 * returns Failed. The DocumentChanged handler passes every change to SheetPublicationSession, and
 * also refreshes the space review for transactions carrying the space-deletion command's name. At
 * shutdown the handler is removed and, if UpdateChecker holds a pending download page, that page
 * is opened in the default browser.
 */
using System;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.IO;

namespace BrariVia
{
    /// <summary>
    /// Revit external application: OnStartup and OnShutdown are its only public entry points, and
    /// all other members are static helpers they call.
    /// </summary>
    public class App : IExternalApplication
    {
        private const string TabName = "BrariVia";
        private const string PanelName = "Exporter";
        private const string QCPanelName = "Quality Control";
        private const string SchedulePanelName = "Schedule Tools";
        private const string ButtonName = "BrariViaExporterButton";
        private const string CalcButtonName = "BrariViaCalcExporterButton";
        private const string QCButtonName = "BrariViaDuctQCButton";
        private const string CopyScheduleStyleButtonName = "BrariViaCopyScheduleStyleButton";
        private const string ApplyScheduleStyleButtonName = "BrariViaApplyScheduleStyleButton";

        private static string Version =>
            "v" + Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

        public Result OnStartup(UIControlledApplication application)
        {
            try
            {
                // The tab must exist before any panel lookup or CreateRibbonPanel call that names
                // TabName, so this step has to come first.
                EnsureTabExists(application);
                RibbonPanel panel = EnsurePanelExists(application);
                EnsurePushButtonExists(panel);
                EnsureCalcButtonExists(panel);
                EnsurePublishSheetsButtonExists(panel);
                EnsurePlumbingExportButtonExists(panel);
                EnsurePlaceRiserButtonExists(panel);
                // The two-argument overload finds or creates a named panel; the schedule, QC and
                // "Space Tools" panels all use it, on the same tab.
                RibbonPanel schedulePanel = EnsurePanelExists(application, SchedulePanelName);
                EnsureCopyScheduleStyleButtonExists(schedulePanel);
                EnsureApplyScheduleStyleButtonExists(schedulePanel);
                EnsureDuctQCButtonExists(EnsureQCPanelExists(application));
                EnsureDeleteSpacesButtonExists(EnsurePanelExists(application, "Space Tools"));
                // Subscribed only after every button is added; if an earlier step throws, the
                // handler is never attached and startup reports Failed.
                application.ControlledApplication.DocumentChanged += OnDocumentChanged;
                // Passes the same three-part version string as Version, without the "v" prefix.
                UpdateChecker.BeginCheck(Assembly.GetExecutingAssembly().GetName().Version.ToString(3));
            }
            catch (Exception ex)
            {
                // A failure in one step skips every later step, so buttons after the failing one
                // are absent for the session.
                TaskDialog.Show(TabName, $"Failed to initialize BrariVia ribbon: {ex.Message}");
                return Result.Failed;
            }

            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            // Matches the += in OnStartup; removing a handler that was never attached, as after a
            // failed startup, has no effect on a .NET event.
            application.ControlledApplication.DocumentChanged -= OnDocumentChanged;
            OpenDownloadPageIfUpdateAvailable();
            return Result.Succeeded;
        }

        private static void OpenDownloadPageIfUpdateAvailable()
        {
            string downloadPageUrl = UpdateChecker.PendingDownloadPageUrl;
            // Null, empty or whitespace means no update is pending, so nothing is marked or
            // opened.
            if (string.IsNullOrWhiteSpace(downloadPageUrl)) return;

            try
            {
                // Marked before the launch, so if Process.Start throws, the version is still
                // recorded as notified and the error is only logged.
                UpdateChecker.MarkNotified(UpdateChecker.PendingVersion);
                // UseShellExecute lets the operating system open the URL with its default handler
                // instead of treating it as an executable path.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(downloadPageUrl) { UseShellExecute = true });
            }
            catch (Exception ex) { Command.LogMessage("Could not open the BrariVia download page: " + ex.Message); }
        }

        private static void OnDocumentChanged(object sender, Autodesk.Revit.DB.Events.DocumentChangedEventArgs args)
        {
            // Runs for every change, before the transaction-name filter, so sheet publication sees
            // all model edits.
            SheetPublicationSession.Changed(args);
            // Exact, case-sensitive match on any transaction name in this change; all other
            // transactions return here.
            if (!args.GetTransactionNames().Contains(
                DeleteSelectedSpacesCommand.TransactionName,
                StringComparer.Ordinal)) return;
            try
            {
                // Added, modified and deleted ids are joined into one sequence, so the refresh
                // covers removed, changed and restored elements alike; failures are logged, not
                // thrown into Revit.
                Command.RefreshSpaceReviewAfterRibbonChange(
                    args.GetDocument(),
                    args.GetAddedElementIds()
                        .Concat(args.GetModifiedElementIds())
                        .Concat(args.GetDeletedElementIds()));
            }
            catch (Exception ex) { Command.LogMessage("Could not refresh the space review cache after deletion/undo: " + ex.Message); }
        }

        /// <summary>
        /// Unlike the constant-based methods, this one matches the button name with a
        /// case-sensitive == and checks every item type.
        /// </summary>
        private static void EnsureDeleteSpacesButtonExists(RibbonPanel panel)
        {
            if (panel.GetItems().Any(item => item.Name == "BrariViaDeleteSelectedSpaces")) return;
            // The command class comes from typeof, so a rename is caught by the compiler; the
            // availability class decides when Revit enables the button, and each image property
            // gets its own icon instance.
            panel.AddItem(new PushButtonData(
                "BrariViaDeleteSelectedSpaces", "Delete\nSpaces",
                Assembly.GetExecutingAssembly().Location,
                typeof(DeleteSelectedSpacesCommand).FullName)
            {
                ToolTip = "Permanently remove the selected MEP Spaces from the model and schedules.",
                LongDescription =
                    "Select one or more MEP Spaces, then review their space number, associated room number, " +
                    "level, area, and element ID before deleting. Revit Undo restores the deletion. No " +
                    "exporter refresh or sign-in is required.",
                AvailabilityClassName = typeof(DeleteSelectedSpacesAvailability).FullName,
                LargeImage = CreateDeleteSpacesIcon(), Image = CreateDeleteSpacesIcon()
            });
        }

        /// <summary>
        /// Draws a 32x32 vector icon in code, so no resource file is needed; the result is frozen
        /// and can be shared.
        /// </summary>
        internal static DrawingImage CreateDeleteSpacesIcon()
        {
            DrawingGroup drawing = new DrawingGroup();
            using (DrawingContext context = drawing.Open())
            {
                // The transparent square fixes the drawing bounds at 0..32 on both axes; without
                // it the image would shrink to the stroked path's bounding box.
                context.DrawRectangle(Brushes.Transparent, null, new System.Windows.Rect(0, 0, 32, 32));
                // Red stroke 2.4 units wide, with rounded ends and joins so the open path segments
                // end cleanly.
                Pen pen = new Pen(new SolidColorBrush(System.Windows.Media.Color.FromRgb(210, 60, 60)), 2.4)
                {
                    StartLineCap = PenLineCap.Round,
                    EndLineCap = PenLineCap.Round,
                    LineJoin = PenLineJoin.Round
                };
                // One path of separate strokes: an open tapered body, a lid line at y=8, a handle
                // from y=8 up to y=4, and two inner vertical lines.
                context.DrawGeometry(
                    null,
                    pen,
                    Geometry.Parse("M 7,9 L 9,28 L 23,28 L 25,9 M 5,8 L 27,8 M 12,8 L 12,4 L 20,4 L 20,8 " +
                        "M 13,13 L 13,23 M 19,13 L 19,23"));
            }
            DrawingImage image = new DrawingImage(drawing);
            // Freezing makes the image read-only, letting the same object be assigned to the
            // ribbon without later changes.
            image.Freeze();
            return image;
        }

        private static void EnsureTabExists(UIControlledApplication application)
        {
            // Creating an existing tab throws Revit's ArgumentException, which is ignored so a
            // second call is not a failure; any other exception reaches OnStartup's catch.
            try { application.CreateRibbonTab(TabName); } catch (Autodesk.Revit.Exceptions.ArgumentException) { }
        }

        private static RibbonPanel EnsurePanelExists(UIControlledApplication application)
        {
            // Case-insensitive match, so an existing panel named "exporter" would be reused rather
            // than duplicated.
            var panel = application.GetRibbonPanels(TabName)
                .FirstOrDefault(p => p.Name.Equals(PanelName, StringComparison.OrdinalIgnoreCase));
            return panel ?? application.CreateRibbonPanel(TabName, PanelName);
        }

        /// <summary>
        /// Thin wrapper that gives the QC panel name to the general overload.
        /// </summary>
        private static RibbonPanel EnsureQCPanelExists(UIControlledApplication application)
        {
            return EnsurePanelExists(application, QCPanelName);
        }

        private static RibbonPanel EnsurePanelExists(UIControlledApplication application, string panelName)
        {
            // Same find-or-create rule as the exporter overload, for any panel name on the
            // BrariVia tab.
            var panel = application.GetRibbonPanels(TabName)
                .FirstOrDefault(p => p.Name.Equals(panelName, StringComparison.OrdinalIgnoreCase));
            return panel ?? application.CreateRibbonPanel(TabName, panelName);
        }

        private static void EnsurePushButtonExists(RibbonPanel panel)
        {
            // OfType keeps only RibbonItem entries; the name check ignores case.
            var existing = panel.GetItems().OfType<RibbonItem>()
                .Any(i => i.Name.Equals(ButtonName, StringComparison.OrdinalIgnoreCase));
            if (existing) return;

            string dllPath = Assembly.GetExecutingAssembly().Location;

            // The command is named by a string, so the compiler does not check it against a real
            // class, unlike the typeof(...).FullName buttons.
            var buttonData = new PushButtonData(ButtonName, "Export to\nBrariVia", dllPath, "BrariVia.Command")
            {
                ToolTip = $"Export rooms and zones to BrariVia. ({Version})",
                LargeImage = LoadEmbeddedImage("BrariVia.export_icon_32.png"),
                Image = LoadEmbeddedImage("BrariVia.export_icon_16.png")
            };
            panel.AddItem(buttonData);
        }

        private static void EnsureCalcButtonExists(RibbonPanel panel)
        {
            var existing = panel.GetItems().OfType<RibbonItem>()
                .Any(i => i.Name.Equals(CalcButtonName, StringComparison.OrdinalIgnoreCase));
            if (existing) return;

            string dllPath = Assembly.GetExecutingAssembly().Location;

            // Also bound by string; the class must be BrariVia.ExportCalculationsCommand for the
            // button to work.
            var buttonData = new PushButtonData(CalcButtonName, "Import Calculations\nfrom BrariVia", dllPath, "BrariVia.ExportCalculationsCommand")
            {
                ToolTip = "Import HCAI and ASHRAE calculations from BrariVia and create Revit schedule.",
                LargeImage = LoadEmbeddedImage("BrariVia.import_icon_32.png"),
                Image = LoadEmbeddedImage("BrariVia.import_icon_16.png")
            };
            panel.AddItem(buttonData);
        }

        private static void EnsurePublishSheetsButtonExists(RibbonPanel panel)
        {
            // Case-sensitive literal name; the icons come from RibbonIcons keyed by name and pixel
            // size, 32 for large and 16 for small.
            if (panel.GetItems().Any(item => item.Name == "BrariViaPublishSheets")) return;
            panel.AddItem(new PushButtonData("BrariViaPublishSheets", "Publish\nSheets",
                Assembly.GetExecutingAssembly().Location, typeof(PublishSheetsCommand).FullName)
            {
                ToolTip = "Publish selected sheets as vector PDFs, with model data and QC, to a Current change request in BrariVia.",
                LargeImage = RibbonIcons.Create("publish", 32), Image = RibbonIcons.Create("publish", 16)
            });
        }

        private static void EnsurePlumbingExportButtonExists(RibbonPanel panel)
        {
            if (panel.GetItems().Any(item => item.Name == "BrariViaPlumbingExport")) return;
            panel.AddItem(new PushButtonData("BrariViaPlumbingExport", "Export Plumbing\nFixtures",
                Assembly.GetExecutingAssembly().Location, typeof(PlumbingExportCommand).FullName)
            {
                ToolTip = "Scan plumbing fixtures, review shared room assignments, and stage a plumbing import without creating rooms.",
                LargeImage = RibbonIcons.Create("plumbing", 32), Image = RibbonIcons.Create("plumbing", 16)
            });
        }

        private static void EnsurePlaceRiserButtonExists(RibbonPanel panel)
        {
            if (panel.GetItems().Any(item => item.Name == "BrariViaPlaceRiser")) return;
            panel.AddItem(new PushButtonData("BrariViaPlaceRiser", "Place Riser\nDiagram",
                Assembly.GetExecutingAssembly().Location, typeof(PlaceRiserCommand).FullName)
            {
                ToolTip = "Draw a BrariVia riser diagram as a drafting view and place it on a sheet with your title block. Placing it again updates the view.",
                LargeImage = RibbonIcons.Create("riser", 32), Image = RibbonIcons.Create("riser", 16)
            });
        }

        private static void EnsureDuctQCButtonExists(RibbonPanel panel)
        {
            var existing = panel.GetItems().OfType<RibbonItem>()
                .Any(i => i.Name.Equals(QCButtonName, StringComparison.OrdinalIgnoreCase));
            if (existing) return;

            string dllPath = Assembly.GetExecutingAssembly().Location;

            // LongDescription shows in the extended tooltip; its bullet lines are joined with \n
            // in one string.
            var buttonData = new PushButtonData(QCButtonName, "Create Duct\nQC Views", dllPath, "BrariVia.DuctQCViewCommand")
            {
                ToolTip = "Create quality control floor plan views for duct systems with filters and color coding.",
                LongDescription = "Creates a duct QC view for each floor with:\n• Supply/Return/Exhaust air filters\n• Velocity-based color coding\n• Duct and terminal visibility\n• Appropriate scale for review",
                LargeImage = LoadEmbeddedImage("BrariVia.qc_icon_32.png"),
                Image = LoadEmbeddedImage("BrariVia.qc_icon_16.png")
            };
            panel.AddItem(buttonData);
        }

        private static void EnsureCopyScheduleStyleButtonExists(RibbonPanel panel)
        {
            // Checks every item on the panel with no type filter, ignoring case.
            var existing = panel.GetItems().Any(item =>
                item.Name.Equals(CopyScheduleStyleButtonName, StringComparison.OrdinalIgnoreCase));
            if (existing) return;

            string dllPath = Assembly.GetExecutingAssembly().Location;
            var buttonData = new PushButtonData(
                CopyScheduleStyleButtonName,
                "Copy Schedule\nStyle",
                dllPath,
                "BrariVia.CopyScheduleStyleCommand")
            {
                LargeImage = RibbonIcons.Create("copy-schedule", 32),
                Image = RibbonIcons.Create("copy-schedule", 16),
                ToolTip = "Copy formatting and column widths from the active schedule, or from one schedule selected on a sheet.",
                LongDescription = "Stores the schedule text styles, row display settings, field formatting, alignment, and visible column widths for reuse in the current Revit model."
            };
            panel.AddItem(buttonData);
        }

        private static void EnsureApplyScheduleStyleButtonExists(RibbonPanel panel)
        {
            // The Apply button has no link to the Copy button here; the shared style it applies is
            // handled in the command classes.
            var existing = panel.GetItems().Any(item =>
                item.Name.Equals(ApplyScheduleStyleButtonName, StringComparison.OrdinalIgnoreCase));
            if (existing) return;

            string dllPath = Assembly.GetExecutingAssembly().Location;
            var buttonData = new PushButtonData(
                ApplyScheduleStyleButtonName,
                "Apply Schedule\nStyle",
                dllPath,
                "BrariVia.ApplyScheduleStyleCommand")
            {
                LargeImage = RibbonIcons.Create("apply-schedule", 32),
                Image = RibbonIcons.Create("apply-schedule", 16),
                ToolTip = "Apply the copied formatting and column widths to the active schedule or selected schedules on a sheet.",
                LongDescription = "Applies formatting by visible column position. If column counts differ, matching positions are updated and remaining target columns are left unchanged."
            };
            panel.AddItem(buttonData);
        }

        /// <summary>
        /// Loads an embedded PNG resource as a BitmapImage for the Revit ribbon.
        /// Resource names follow the pattern: BrariVia.filename.png
        /// </summary>
        private static BitmapImage LoadEmbeddedImage(string resourceName)
        {
            // Any exception, like a missing resource, yields null, so a bad image leaves a button
            // without an icon instead of failing startup.
            try
            {
                var asm = Assembly.GetExecutingAssembly();

                // The stream is disposed at the end of the try block; OnLoad makes EndInit read
                // the whole image first, so the bitmap stays valid afterwards.
                using var stream = asm.GetManifestResourceStream(resourceName);
                if (stream == null) return null;

                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.StreamSource = stream;
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                // Frozen so the finished bitmap is read-only before it goes to the ribbon.
                bitmap.Freeze();
                return bitmap;
            }
            catch (Exception) { return null; }
        }
    }
}
