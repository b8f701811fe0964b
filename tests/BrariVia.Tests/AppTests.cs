/*
 * Checks that App's private static DocumentChanged handler feeds the publication-capture guard.
 * The test attaches the handler by reflection, stamps the document with no model bindings, and
 * commits one transaction that adds a level. AssertUnchanged must then refuse with the
 * transaction's name and its added, modified and deleted counts.
 */
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Xunit;

namespace BrariVia.Tests
{
    public class AppTests
    {
        [Fact]
        public void TheDocumentChangeHandlerMarksTheModelChangedForAPublicationCapture()
        {
            // OnStartup hooks this handler after the WPF ribbon icons, which cannot load here: hook it as Revit would.
            var model = new StandInModel();
            // GetMethod returns null if the handler is renamed or stops being private static, and
            // the next line would then fail.
            MethodInfo handler = typeof(App).GetMethod("OnDocumentChanged", BindingFlags.NonPublic | BindingFlags.Static);
            model.Application.DocumentChanged += (EventHandler<DocumentChangedEventArgs>)handler.CreateDelegate(typeof(EventHandler<DocumentChangedEventArgs>));
            // Level 1 exists before the stamp is taken, so only the later Level 2 counts, giving
            // "added 1".
            model.Level("Level 1", 0);
            var none = new List<PublicationModelBinding>();
            var stamp = SheetPublicationSession.Stamp(model.Document, none);

            using (var t = new Transaction(model.Document, "Add level"))
            {
                t.Start();
                model.Document.Add(new Level { Name = "Level 2" });
                t.Commit();
            }
            var refused = Assert.Throws<InvalidOperationException>(() => SheetPublicationSession.AssertUnchanged(model.Document, none, stamp));
            Assert.StartsWith("The Revit model changed during capture. Add level (added 1, modified 0, deleted 0)", refused.Message);
        }
    }
}
