/*
 * A user control for picking one category from a two-level tree shown in a popup and filtered by a
 * search box. SetCategories stores the flat category list and the selected id, then updates the
 * button text and rebuilds the tree. Opening the popup clears the search and rebuilds the tree,
 * and each search edit rebuilds it again. Picking a node or clearing the choice updates the shown
 * path, closes the popup and raises CategoryPicked. Only top-level categories and their direct
 * children get nodes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Collections.ObjectModel;

namespace Finance.Manager;

/// <summary>
/// Kategorieauswahl als TreeView in einem Popup mit Suchfeld – die Kinder
/// einer Kategorie erscheinen unter ihrer Oberkategorie.
/// </summary>
public partial class CategoryPicker : UserControl
{
    /// <summary>
    /// Flat list with parent links. It stays empty until SetCategories is called.
    /// </summary>
    private IReadOnlyList<StoredCategory> _categories = Array.Empty<StoredCategory>();
    private long? _selectedCategoryId;
    /// <summary>
    /// True while RebuildTree sets SelectedItem, so that this selection change is not taken as a
    /// user pick.
    /// </summary>
    private bool _renderingTree;

    public ObservableCollection<CategoryTreeNode> VisibleRoots { get; } = [];

    public CategoryPicker()
    {
        InitializeComponent();
        DataContext = this;
        CategoryPopup.PlacementTarget = PickerButton;
    }

    public string SelectedDisplayName =>
        SelectedCategoryText.Text ?? "Nicht kategorisiert";

    public event EventHandler<CategoryPickedEventArgs>? CategoryPicked;

    public void SetCategories(IReadOnlyList<StoredCategory> categories, long? selectedCategoryId)
    {
        _categories = categories;
        // The id is stored before the rebuild so that the new tree highlights it.
        SetSelectedCategory(selectedCategoryId);
        RebuildTree();
    }

    public void SetSelectedCategory(long? categoryId)
    {
        _selectedCategoryId = categoryId;
        // An id that isn't in the list shows the same text as no category.
        SelectedCategoryText.Text = categoryId is null
            ? "Nicht kategorisiert"
            : _categories.FirstOrDefault(category => category.Id == categoryId)?.PathDisplay ?? "Nicht kategorisiert";
    }

    private void PickerButton_OnClick(object? sender, RoutedEventArgs e)
    {
        // Matches the button width within 360 to 620. For example, a 300-wide button gives 360 and
        // a 700-wide button gives 620.
        PopupBorder.Width = Math.Clamp(PickerButton.Bounds.Width, 360, 620);
        CategoryPopup.IsOpen = !CategoryPopup.IsOpen;
        if (CategoryPopup.IsOpen)
        {
            CategorySearchBox.Text = string.Empty;
            RebuildTree();
            CategorySearchBox.Focus();
        }
    }

    private void CategorySearchBox_OnTextChanged(object? sender, TextChangedEventArgs e)
    {
        RebuildTree();
    }

    private void RebuildTree()
    {
        // Returns early while the tree control isn't available yet.
        if (CategoryTree is null)
        {
            return;
        }

        var search = (CategorySearchBox.Text ?? string.Empty).Trim();
        var childrenByParent = _categories
            .Where(category => category.ParentId is not null)
            .GroupBy(category => category.ParentId!.Value)
            .ToDictionary(group => group.Key, group => group.ToArray());
        var roots = new List<CategoryTreeNode>();

        foreach (var root in _categories.Where(category => category.ParentId is null))
        {
            childrenByParent.TryGetValue(root.Id, out var children);
            children ??= [];
            var rootMatches = Matches(root.Name, search);
            // A matching root keeps all its children. Otherwise only matching children are kept:
            // with search "miet", a root "Wohnen" keeps only a child "Miete", and a root with no
            // match at all is skipped.
            var visibleChildren = search.Length == 0 || rootMatches
                ? children
                : children.Where(child => Matches(child.Name, search)).ToArray();
            if (search.Length > 0 && !rootMatches && visibleChildren.Length == 0)
            {
                continue;
            }

            var childNodes = visibleChildren
                .Select(child => new CategoryTreeNode(child, [], false))
                .ToArray();
            // While searching, every root is expanded. Without a search, only the root that holds
            // the selected child is expanded, and a selected root stays collapsed.
            roots.Add(new CategoryTreeNode(
                root,
                childNodes,
                search.Length > 0 || childNodes.Any(node => node.Category.Id == _selectedCategoryId)));
        }

        _renderingTree = true;
        VisibleRoots.Clear();
        foreach (var root in roots)
        {
            VisibleRoots.Add(root);
        }
        // Ausgewählte Kategorie im Baum hervorheben (auch innerhalb eines
        // aufgeklappten Teils des Baums).
        CategoryTree.SelectedItem = roots
            .SelectMany(root => root.Children.Prepend(root))
            .FirstOrDefault(node => node.Category.Id == _selectedCategoryId);
        _renderingTree = false;
    }

    private void CategoryTree_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Skips changes made by RebuildTree and selections that are not a node, such as a cleared
        // selection.
        if (_renderingTree || CategoryTree.SelectedItem is not CategoryTreeNode node)
        {
            return;
        }

        Choose(node.Category.Id);
    }

    private void ClearCategory_OnClick(object? sender, RoutedEventArgs e)
    {
        Choose(null);
    }

    private void Choose(long? categoryId)
    {
        SetSelectedCategory(categoryId);
        CategoryPopup.IsOpen = false;
        // Subscribers receive the event after the text is updated and the popup is closed.
        CategoryPicked?.Invoke(this, new CategoryPickedEventArgs(categoryId));
    }

    private static bool Matches(string value, string search)
    {
        // An empty search matches every name. Otherwise it is a substring test that ignores case
        // under the current culture.
        return search.Length == 0 ||
            value.Contains(search, StringComparison.CurrentCultureIgnoreCase);
    }
}
