/*
 * Subscribes each generated cell's preview left-button-down so that a single click on an editable
 * checkbox cell makes it current, enters edit mode, flips the value, pushes it to the binding and
 * commits. The grid's normal click handling is suppressed, so it cannot also run.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BrariVia;

/// <summary>A DataGridCheckBoxColumn that toggles on the first mouse button-down.</summary>
public sealed partial class SingleClickCheckBoxColumn : DataGridCheckBoxColumn
{
    protected override FrameworkElement GenerateElement(DataGridCell cell, object item)
    {
        // Removing the handler before adding it keeps exactly one subscription when the same cell
        // generates its element again.
        cell.PreviewMouseLeftButtonDown -= ToggleCell;
        cell.PreviewMouseLeftButtonDown += ToggleCell;

        return base.GenerateElement(cell, item);
    }

    private static void ToggleCell(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton is not MouseButton.Left
            || sender is not DataGridCell { Column: SingleClickCheckBoxColumn, IsReadOnly: false, IsEnabled: true } cell)
            return;

        if (Ancestor<DataGrid>(cell) is not { IsReadOnly: false, IsEnabled: true } grid)
            return;

        // Marking the event handled stops the grid's default mouse handling from also acting on
        // this click.
        e.Handled = true;
        grid.CurrentCell = new DataGridCellInfo(cell.DataContext, cell.Column);
        // The grid can keep a different current cell, so toggling is skipped unless it now points
        // at this cell.
        if (!ReferenceEquals(grid.CurrentCell.Item, cell.DataContext) || !ReferenceEquals(grid.CurrentCell.Column, cell.Column))
            return;

        cell.Focus();
        if (!cell.IsEditing && !grid.BeginEdit()) return;
        if (cell.IsEditing && cell.Content is CheckBox editor)
        {
            // Worked through: true becomes null when three-state and false otherwise, false
            // becomes true, and null becomes false through HasValue.
            editor.SetCurrentValue(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
                editor.IsChecked == true ? (editor.IsThreeState ? (bool?)null : false) : editor.IsChecked.HasValue);
            // Pushing the value to the source now ensures the commit sees the toggled value.
            editor.GetBindingExpression(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty)?.UpdateSource();
            grid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
        }
    }
}
