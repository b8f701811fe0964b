/*
 * Builds DataGrid text columns whose editable bindings write to the source on each keystroke,
 * while read-only columns bind one way.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace BrariVia
{
    public static class PlumbingGridColumns
    {
        public static DataGridTextColumn Text(string title, string path, bool readOnly = false) => new LiveTextColumn { Header = title, IsReadOnly = readOnly, Binding = new Binding(path) { Mode = readOnly ? BindingMode.OneWay : BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged } };
        /// <summary>
        /// Typing has already written to the source, so cancelling puts back the original text and
        /// pushes it to the source; without this, the item would keep the abandoned edit.
        /// </summary>
        private sealed class LiveTextColumn : DataGridTextColumn { protected override void CancelCellEdit(FrameworkElement editingElement, object uneditedValue) { if (editingElement is TextBox box) { box.SetCurrentValue(TextBox.TextProperty, uneditedValue as string ?? ""); box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource(); } base.CancelCellEdit(editingElement, uneditedValue); } }
    }
}
