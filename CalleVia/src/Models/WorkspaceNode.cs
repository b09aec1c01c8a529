/*
 * Represents one immutable file or folder entry in a workspace tree; only the child collection can
 * change.
 */
using System.Collections.ObjectModel;

namespace CalleVia.Models;

public sealed class WorkspaceNode
{
    public WorkspaceNode(string name, string fullPath, bool isDirectory, IEnumerable<WorkspaceNode>? children = null)
    {
        Name = name;
        FullPath = fullPath;
        IsDirectory = isDirectory;
        // The children are copied into a new observable collection, and a null argument gives an
        // empty one.
        Children = new ObservableCollection<WorkspaceNode>(children ?? []);
    }

    public string Name { get; }
    public string FullPath { get; }
    public bool IsDirectory { get; }
    public ObservableCollection<WorkspaceNode> Children { get; }
    /// <summary>
    /// Returns one of two fixed icon characters, depending on IsDirectory.
    /// </summary>
    public string Glyph => IsDirectory ? "\uE8B7" : "\uE8A5";
}
