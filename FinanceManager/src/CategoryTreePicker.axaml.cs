using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using System;
using System.Collections.Generic;

namespace Finance.Manager;

/// <summary>
/// Event raised when a category is picked.
/// </summary>
public sealed class CategoryPickedEventArgs : EventArgs
{
    public CategoryPickedEventArgs(long? categoryId) => CategoryId = categoryId;

    /// <summary>
    /// Null means the selection was cleared rather than a category being chosen.
    /// </summary>
    public long? CategoryId { get; }
}

/// <summary>
/// One node in the projected tree behind <see cref="CategoryTreePicker"/>.
/// Carries weight (bold for roots) alongside the underlying category record.
/// </summary>
public sealed class CategoryTreeNode
{
    /// <summary>
    /// Children are taken as given; expansion state is fixed per node instance, so changing it
    /// means building a new node.
    /// </summary>
    public CategoryTreeNode(
        StoredCategory category,
        IReadOnlyList<CategoryTreeNode> children,
        bool isExpanded)
    {
        Category = category;
        Children = children;
        IsExpanded = isExpanded;
    }

    public StoredCategory Category { get; }

    public string Name => Category.Name;

    public IReadOnlyList<CategoryTreeNode> Children { get; }

    public bool IsExpanded { get; }

    /// <summary>Bold for roots, regular for children.</summary>
    public FontWeight Weight => Category.ParentId is null ? FontWeight.SemiBold : FontWeight.Normal;
}
