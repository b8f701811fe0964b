/*
 * Downloads the room calculation records of the project the open model belongs to and writes their
 * values onto the model's MEP Spaces, matched by UniqueId. Execute first signs in if no session is
 * saved. It then resolves the project from the project list, this model's registrations and its
 * saved preferences, and downloads the records. Only after that does it open one transaction to
 * bind missing parameters, write the values, create the schedule if absent and commit. The values
 * come by reflection from RoomCalculationData's JSON property names, so parameters, written values
 * and schedule columns all follow that class's properties.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrariVia
{
    /// <summary>
    /// Imports the HCAI and ASHRAE room calculations of the project this model is registered to: one project
    /// parameter per calculation value on MEP Spaces, filled by space unique id, and a "BrariVia Calculations" schedule.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class ExportCalculationsCommand : IExternalCommand
    {
        /// <summary>
        /// The schedule is also looked up by this name, so a renamed schedule leads the next import
        /// to create a new one.
        /// </summary>
        internal const string ScheduleName = "BrariVia Calculations";
        private const string Title = "Import Calculations";
        private const string GroupName = "BrariVia Calculations";

        // A record's identity and the room's own geometry; every other property is a calculation value.
        private static readonly HashSet<string> RecordKeys = new HashSet<string>
        {
            "id", "name", "number", "internal_number", "revit_space_unique_id", "revit_level_name", "revit_department",
            "revit_sync_status", "area", "room_height"
        };

        /// <summary>The calculation values in the record's order: parameter name, property, and whether it is a number.</summary>
        internal static readonly List<(string Name, PropertyInfo Property, bool Number)> Values = typeof(RoomCalculationData).GetProperties()
            .Select(p => (Json: p.GetCustomAttribute<JsonPropertyAttribute>().PropertyName, Property: p))
            .Where(p => !RecordKeys.Contains(p.Json))
            .Select(p => ("BrariVia " + p.Json, p.Property, p.Property.PropertyType == typeof(double?) || p.Property.PropertyType == typeof(int?)))
            .ToList();

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc?.Document;
            // A missing or family document ends as Cancelled, not Failed.
            if (doc == null || doc.IsFamilyDocument)
            {
                TaskDialog.Show(Title, "Open a Revit project with MEP Spaces, then import calculations.");
                return Result.Cancelled;
            }

            try
            {
                var api = new ApiService();
                // With no saved session the sign-in window is shown. Closing it without signing in
                // cancels the command.
                if (!api.HasSavedSession && !SignIn(api, commandData.Application.MainWindowHandle)) return Result.Cancelled;
                string identity = PlumbingScanner.Identity(doc);
                JArray projects = Wait(() => api.PlumbingListAsync("projects/"));
                JArray models = Wait(() => api.PlumbingListAsync("revit-models/?identity=" + Uri.EscapeDataString(identity)));
                // A null result means the model doesn't resolve to a single project, and the model
                // is left untouched.
                int? project = ModelProjectSelection.Project(projects, models, identity, PlumbingScanner.ReadPreferences(doc), api.Origin, api.AccountUsername);
                if (project == null)
                {
                    TaskDialog.Show(Title, "This model is not registered to one BrariVia project. Register it from Publish Sheets or Export Plumbing Fixtures, then import calculations again.");
                    return Result.Cancelled;
                }
                // All network calls finish here, before the transaction starts, so a failed
                // download changes nothing in the model.
                List<RoomCalculationData> records = Wait(() => api.RoomCalculationsAsync(project.Value));

                int updated = 0, unmatched = 0;
                bool created;
                using (Transaction trans = new Transaction(doc, "Import BrariVia calculations"))
                {
                    trans.Start();
                    BindParameters(doc);
                    // Grouping by UniqueId keeps the first element of any duplicate id, so
                    // ToDictionary cannot throw on duplicate keys.
                    Dictionary<string, Element> spaces = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_MEPSpaces)
                        .WhereElementIsNotElementType().ToElements().GroupBy(space => space.UniqueId).ToDictionary(group => group.Key, group => group.First());
                    foreach (RoomCalculationData record in records)
                    {
                        // A record without a space id, or with one not in this model, counts as
                        // unmatched. For example, 10 records with 7 matches give updated 7 and
                        // unmatched 3.
                        if (record.RevitSpaceUniqueId == null || !spaces.TryGetValue(record.RevitSpaceUniqueId, out Element space)) { unmatched++; continue; }
                        foreach (var (name, property, number) in Values)
                        {
                            // A calculation parameter that this Space lacks is skipped without
                            // notice.
                            Parameter parameter = space.LookupParameter(name);
                            object value = property.GetValue(record);
                            if (parameter == null) continue;
                            // A numeric property with no value clears the parameter rather than
                            // writing 0. Ints and doubles are both stored as doubles, and every
                            // other value is stored as text through Text.
                            if (number && value == null) parameter.ClearValue();
                            else if (number) parameter.Set(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                            else parameter.Set(Text(value));
                        }
                        updated++;
                    }
                    // Created in the same transaction after the parameters are bound, so the new
                    // parameters are available as schedule fields.
                    created = EnsureSchedule(doc);
                    trans.Commit();
                }
                TaskDialog.Show(Title, $"Updated {updated} space(s) from {records.Count} calculation record(s). {unmatched} record(s) have no matching space in this model."
                    + (created ? $"\n\nCreated the schedule \"{ScheduleName}\"." : ""));
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // If anything inside the using block throws, the transaction is disposed
                // uncommitted, which rolls back the bindings and values.
                message = ex.Message;
                TaskDialog.Show(Title, "Calculations could not be imported: " + ex.Message);
                return Result.Failed;
            }
        }

        // Kept apart so that Execute names no WPF type.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool SignIn(ApiService api, IntPtr owner)
        {
            // Setting Revit's main window as owner keeps the modal dialog in front of Revit.
            var login = new LoginWindow(api, api.Origin);
            new System.Windows.Interop.WindowInteropHelper(login).Owner = owner;
            login.ShowDialog();
            return login.IsLoginSuccessful;
        }

        /// <summary>
        /// Task.Run moves the request off Revit's thread, which GetResult blocks. GetResult
        /// rethrows the request's own exception, not an AggregateException.
        /// </summary>
        private static T Wait<T>(Func<Task<T>> request) => Task.Run(request).GetAwaiter().GetResult();

        /// <summary>
        /// Text form of a non-numeric value: null becomes empty, string lists are comma-joined, and
        /// booleans become Yes or No. For example, ["A","B"] gives "A, B".
        /// </summary>
        private static string Text(object value) => value switch
        {
            null => "",
            IEnumerable<string> list => string.Join(", ", list),
            bool flag => flag ? "Yes" : "No",
            _ => Convert.ToString(value, CultureInfo.InvariantCulture)
        };

        /// <summary>Binds the calculation parameters the model lacks to MEP Spaces, through a BrariVia shared parameter file.</summary>
        private static void BindParameters(Document doc)
        {
            // Collects the name of every parameter already bound in the model. A Values entry with
            // such a name is never bound again, whatever categories that binding covers.
            var bound = new HashSet<string>();
            DefinitionBindingMapIterator iterator = doc.ParameterBindings.ForwardIterator();
            while (iterator.MoveNext()) bound.Add(iterator.Key.Name);
            var missing = Values.Where(value => !bound.Contains(value.Name)).ToList();
            if (missing.Count == 0) return;

            var app = doc.Application;
            string previous = app.SharedParametersFilename;
            // The shared parameter file sits in the temp folder and is created empty on first use.
            // Definitions already in it are reused on later imports.
            string file = Path.Combine(Path.GetTempPath(), "BrariVia Calculations Parameters.txt");
            if (!File.Exists(file)) File.WriteAllText(file, "");
            // The application's shared parameter file is swapped only for this method, and finally
            // restores the previous one even if a binding fails.
            try
            {
                app.SharedParametersFilename = file;
                DefinitionGroups groups = app.OpenSharedParameterFile().Groups;
                DefinitionGroup group = groups.get_Item(GroupName) ?? groups.Create(GroupName);
                var categories = new CategorySet();
                categories.Insert(doc.Settings.Categories.get_Item(BuiltInCategory.OST_MEPSpaces));
                foreach (var (name, _, number) in missing)
                {
                    // An existing definition in the group is reused by name. A new one is Number
                    // or Text according to the Values flag, and is hidden when it has no value.
                    Definition definition = group.Definitions.get_Item(name)
                        ?? group.Definitions.Create(new ExternalDefinitionCreationOptions(name, number ? SpecTypeId.Number : SpecTypeId.String.Text) { HideWhenNoValue = true });
                    doc.ParameterBindings.Insert(definition, new InstanceBinding(categories), GroupTypeId.Mechanical);
                }
            }
            finally
            {
                app.SharedParametersFilename = previous;
            }
        }

        /// <summary>Creates the MEP Spaces schedule once: number, name and the calculation parameters.</summary>
        private static bool EnsureSchedule(Document doc)
        {
            // Any existing schedule with this name is left as it is, even if its fields differ,
            // and false is returned.
            if (new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Any(view => view.Name == ScheduleName)) return false;
            ViewSchedule schedule = ViewSchedule.CreateSchedule(doc, new ElementId(BuiltInCategory.OST_MEPSpaces));
            schedule.Name = ScheduleName;
            IList<SchedulableField> fields = schedule.Definition.GetSchedulableFields();
            var wanted = new List<SchedulableField>
            {
                fields.FirstOrDefault(field => field.ParameterId == new ElementId(BuiltInParameter.ROOM_NUMBER)),
                fields.FirstOrDefault(field => field.ParameterId == new ElementId(BuiltInParameter.ROOM_NAME))
            };
            // Each calculation parameter is matched to a field by name. Any name not found gives
            // null, and that null, like a missing number or name field, is filtered out below.
            wanted.AddRange(Values.Select(value => fields.FirstOrDefault(field => field.GetName(doc) == value.Name)));
            foreach (SchedulableField field in wanted.Where(field => field != null))
                schedule.Definition.AddField(field);
            return true;
        }
    }
}
