using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace BrariVia
{
    public partial class QcEngine
    {
        /// <summary>Id and name of each check this build runs (the settings window lists them).</summary>
        internal static List<KeyValuePair<string, string>> CheckCatalog
        {
            get
            {
                return new QcEngine(null, null).BuildChecks()
                    .Where(c => c.Implemented)
                    .Select(c => new KeyValuePair<string, string>(c.Id, c.Name))
                    .ToList();
            }
        }

        // Pipe network categories (as ResolveTagRuleKey's PIPE group), flex pipe and pipe insulation.
        private static bool IsPipeRelatedElement(Element element)
        {
            var category = element == null ? null : element.Category;
            return IsBuiltInCategory(category, BuiltInCategory.OST_PipeCurves)
                || IsBuiltInCategory(category, BuiltInCategory.OST_PipeFitting)
                || IsBuiltInCategory(category, BuiltInCategory.OST_PipeAccessory)
                || IsBuiltInCategory(category, BuiltInCategory.OST_FlexPipeCurves)
                || IsBuiltInCategory(category, BuiltInCategory.OST_PipeInsulations);
        }

        // Duct network categories (as ResolveTagRuleKey's DUCT group), flex duct and duct insulation.
        // Air terminals are not duct network: air balance plans show them.
        private static bool IsDuctRelatedElement(Element element)
        {
            var category = element == null ? null : element.Category;
            return IsBuiltInCategory(category, BuiltInCategory.OST_DuctCurves)
                || IsBuiltInCategory(category, BuiltInCategory.OST_DuctFitting)
                || IsBuiltInCategory(category, BuiltInCategory.OST_DuctAccessory)
                || IsBuiltInCategory(category, BuiltInCategory.OST_FlexDuctCurves)
                || IsBuiltInCategory(category, BuiltInCategory.OST_DuctInsulations);
        }

        // Placed model elements (a link placed twice included); annotations and view-specific elements are not compared.
        private static bool IsDuplicateCandidate(Element element)
        {
            return element != null
                && !element.ViewSpecific
                && element.Category != null
                && element.Category.CategoryType == CategoryType.Model;
        }
    }
}
