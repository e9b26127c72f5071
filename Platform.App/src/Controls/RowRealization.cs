using System.Windows;
using System.Windows.Controls;
using Platform.App.ViewModels;

namespace Platform.App.Controls;

/// <summary>
/// Reports the process grid's realized rows to the view-model
/// (<see cref="MonitorViewModel.RowRealized"/>). DataGrid virtualises, so only a
/// screenful of rows is realized at a time. Column sorting is routed to the view-model too.
/// </summary>
public static class RowRealization
{
    public static readonly DependencyProperty TrackProperty =
        DependencyProperty.RegisterAttached("Track", typeof(bool), typeof(RowRealization),
            new PropertyMetadata(false, OnTrackChanged));

    public static bool GetTrack(DependencyObject d) => (bool)d.GetValue(TrackProperty);
    public static void SetTrack(DependencyObject d, bool v) => d.SetValue(TrackProperty, v);

    private static void OnTrackChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not DataGrid grid) return;
        // Always detaching first means setting Track true twice never double-subscribes the
        // handlers.
        grid.LoadingRow   -= OnLoading;
        grid.UnloadingRow -= OnUnloading;
        grid.Sorting      -= OnSorting;
        grid.Loaded       -= OnGridLoaded;
        if ((bool)e.NewValue)
        {
            grid.LoadingRow   += OnLoading;
            grid.UnloadingRow += OnUnloading;
            grid.Sorting      += OnSorting;
            grid.Loaded       += OnGridLoaded;
        }
    }

    private static void OnLoading(object? sender, DataGridRowEventArgs e)   => Report(sender, e.Row, true);
    private static void OnUnloading(object? sender, DataGridRowEventArgs e) => Report(sender, e.Row, false);

    /// <summary>
    /// Prefers SortMemberPath, then the binding path of a bound column; template columns with
    /// neither give null and cannot be sorted.
    /// </summary>
    private static string? KeyOf(DataGridColumn c) =>
        !string.IsNullOrEmpty(c.SortMemberPath)
            ? c.SortMemberPath
            : (c as DataGridBoundColumn)?.Binding is System.Windows.Data.Binding b
              && b.Path is { Path: { Length: > 0 } p } ? p : null;

    /// <summary>Puts the arrow on the CURRENT sort column. Native grids do this on Sorting;
    /// we sort ourselves, so it is ours to repaint.</summary>
    private static void ShowArrows(DataGrid grid, MonitorViewModel vm)
    {
        // Each column is reset, so only the column whose key matches the view-model's SortKey
        // shows an arrow.
        foreach (var col in grid.Columns)
            col.SortDirection = KeyOf(col) == vm.SortKey
                ? (vm.SortDescending ? System.ComponentModel.ListSortDirection.Descending
                                     : System.ComponentModel.ListSortDirection.Ascending)
                : null;
    }

    /// <summary>
    /// Restores the arrows when the grid loads again, since the column state is not kept by the
    /// view-model.
    /// </summary>
    private static void OnGridLoaded(object? sender, RoutedEventArgs e)
    {
        if (sender is DataGrid { DataContext: MonitorViewModel vm } grid) ShowArrows(grid, vm);
    }

    private static void OnSorting(object? sender, DataGridSortingEventArgs e)
    {
        if (sender is not DataGrid { DataContext: MonitorViewModel vm } grid) return;
        var key = KeyOf(e.Column);
        // Unkeyed columns leave the event unhandled, so the grid applies its own default
        // behaviour.
        if (key is null) return;
        vm.SortBy(key);
        ShowArrows(grid, vm);
        e.Handled = true;                   // the view-model sorts the source; the grid must not sort its view
    }

    private static void Report(object? sender, DataGridRow row, bool realized)
    {
        // Rows reach the view-model only when the grid is bound to a MonitorViewModel and the item
        // is a ProcessRow; anything else is ignored.
        if (sender is DataGrid { DataContext: MonitorViewModel vm } && row.Item is ProcessRow p)
            vm.RowRealized(p, realized);
    }
}
