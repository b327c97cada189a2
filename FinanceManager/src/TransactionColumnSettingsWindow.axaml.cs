/*
 * Shows a dialog for reordering the transaction view's columns and switching each one on or off.
 * It edits ColumnItem wrappers built from the given preferences. Save closes the dialog with an
 * array of preferences in the current list order. Cancel closes it with null, and Reset reloads
 * the defaults.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace Finance.Manager;

public partial class TransactionColumnSettingsWindow : Window
{
    /// <summary>
    /// Wraps one preference so a bound checkbox can change IsVisible, which is the only field that
    /// can be edited.
    /// </summary>
    public sealed class ColumnItem : INotifyPropertyChanged
    {
        private bool _isVisible;

        public ColumnItem(TransactionView2ColumnPreference preference)
        {
            Key = preference.Key;
            DisplayName = preference.DisplayName;
            _isVisible = preference.IsVisible;
        }

        public string Key { get; }
        public string DisplayName { get; }

        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                // Returning early means PropertyChanged is raised only on a real change.
                if (_isVisible == value)
                    return;

                _isVisible = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisible)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public TransactionView2ColumnPreference ToPreference()
        {
            return new TransactionView2ColumnPreference(Key, DisplayName, IsVisible);
        }
    }

    public TransactionColumnSettingsWindow()
        : this(TransactionView2ColumnSettings.Defaults)
    {
    }

    public TransactionColumnSettingsWindow(
        System.Collections.Generic.IReadOnlyList<TransactionView2ColumnPreference> preferences)
    {
        Columns = new ObservableCollection<ColumnItem>(
            preferences.Select(item => new ColumnItem(item)));

        InitializeComponent();
        DataContext = this;

        // Selecting the first row gives the move buttons a target. An empty list is left with no
        // selection.
        if (Columns.Count > 0)
        {
            ColumnsListBox.SelectedIndex = 0;
        }
    }

    public ObservableCollection<ColumnItem> Columns { get; }

    private void MoveUp_OnClick(object? sender, RoutedEventArgs e)
    {
        MoveSelected(-1);
    }

    private void MoveDown_OnClick(object? sender, RoutedEventArgs e)
    {
        MoveSelected(1);
    }

    private void MoveSelected(int offset)
    {
        var oldIndex = ColumnsListBox.SelectedIndex;
        var newIndex = oldIndex + offset;

        // For example, Move Up on row 0 gives newIndex -1 and is ignored. No selection (index -1)
        // is also ignored.
        if (oldIndex < 0 || newIndex < 0 || newIndex >= Columns.Count)
            return;

        Columns.Move(oldIndex, newIndex);
        // Selecting the new index again lets repeated clicks keep moving the same column.
        ColumnsListBox.SelectedIndex = newIndex;
    }

    private void Reset_OnClick(object? sender, RoutedEventArgs e)
    {
        Columns.Clear();
        foreach (var item in TransactionView2ColumnSettings.Defaults)
        {
            Columns.Add(new ColumnItem(item));
        }

        ColumnsListBox.SelectedIndex = 0;
        ValidationText.IsVisible = false;
    }

    private void Cancel_OnClick(object? sender, RoutedEventArgs e)
    {
        Close(null);
    }

    private void Save_OnClick(object? sender, RoutedEventArgs e)
    {
        // At least one column must stay visible. Otherwise the warning is shown and the dialog
        // stays open.
        if (!Columns.Any(item => item.IsVisible))
        {
            ValidationText.IsVisible = true;
            return;
        }

        // Order here is the on-screen order after any moves.
        Close(Columns.Select(item => item.ToPreference()).ToArray());
    }
}
