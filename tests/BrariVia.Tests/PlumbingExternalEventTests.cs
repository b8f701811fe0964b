/*
 * Checks that PlumbingExternalEvent runs a delegate passed to Invoke against the model's
 * application and document, and returns the delegate's JSON result to the awaiting caller. It also
 * checks that an exception thrown inside the delegate comes out of the awaited task with its
 * message unchanged.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BrariVia;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrariVia.Tests
{
    public class PlumbingExternalEventTests
    {
        [Fact]
        public async Task InvokeRunsInRevitsContextThroughRaiseAndCarriesResultsAndFaults()
        {
            var model = new StandInModel();
            var handler = new PlumbingExternalEvent(model.Document);
            // The event is created from the handler itself and stored on it before the first
            // Invoke.
            handler.Event = ExternalEvent.Create(handler);

            JObject result = await handler.Invoke((app, doc) =>
            {
                using (var t = new Transaction(doc, "Add level"))
                {
                    t.Start();
                    doc.Add(new Level { Name = "L2" });
                    t.Commit();
                }
                return new JObject { ["title"] = app.ActiveUIDocument.Document.Title, ["levels"] = new FilteredElementCollector(doc).OfClass(typeof(Level)).GetElementCount() };
            });
            Assert.Equal("Clinic-MEP.rvt", (string)result["title"]);
            // One level, the L2 added inside the delegate's transaction, shows that the change is
            // already visible to a collector within the same call.
            Assert.Equal(1, (int)result["levels"]);

            // The same handler is reused after a successful call, so it must accept another
            // Invoke.
            var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => handler.Invoke((app, doc) => throw new InvalidOperationException("no sheet")));
            Assert.Equal("no sheet", failure.Message);
        }
    }
}
