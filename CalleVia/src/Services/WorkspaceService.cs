/*
 * Builds, on a thread-pool task, a tree of a directory's subfolders and supported document files,
 * each level listing folders before files, both sorted case-insensitively by name. Hidden folders
 * and reparse points are skipped. A folder appears only when something supported lies beneath it.
 * An access or I/O error in one folder keeps the nodes already gathered there and leaves sibling
 * branches intact. Cancellation throws OperationCanceledException.
 */
using System.IO;
using CalleVia.Models;

namespace CalleVia.Services;

/// <summary>Local-directory tree model for the workspace explorer.</summary>
public sealed class WorkspaceService
{
    private const int MaximumDepth = 16;

    public Task<IReadOnlyList<WorkspaceNode>> LoadAsync(string rootPath, CancellationToken cancellationToken = default)
    {
        // Resolving the path before Task.Run makes a relative path use the current directory at
        // call time and makes invalid-path exceptions throw synchronously.
        string fullRootPath = Path.GetFullPath(rootPath);
        return Task.Run<IReadOnlyList<WorkspaceNode>>(() => BuildChildren(fullRootPath, 0, cancellationToken), cancellationToken);
    }

    private static List<WorkspaceNode> BuildChildren(string directory, int depth, CancellationToken cancellationToken)
    {
        // Folders enumerated at depth 16 still list their files, but their subfolders get depth
        // 17, return empty here and are pruned.
        if (depth > MaximumDepth) return [];
        cancellationToken.ThrowIfCancellationRequested();
        var nodes = new List<WorkspaceNode>();
        try
        {
            foreach (string child in Directory.EnumerateDirectories(directory).OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var info = new DirectoryInfo(child);
                // Skipping reparse points also keeps the walk from following junctions or links
                // back into folders already visited.
                if ((info.Attributes & (FileAttributes.Hidden | FileAttributes.ReparsePoint)) != 0) continue;
                var descendants = BuildChildren(child, depth + 1, cancellationToken);
                // Empty branches are dropped, so a folder holding no supported files at any depth
                // never shows.
                if (descendants.Count > 0) nodes.Add(new WorkspaceNode(info.Name, info.FullName, true, descendants));
            }
            foreach (string file in Directory.EnumerateFiles(directory).OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (DocumentFormatRegistry.IsSupportedPath(file))
                {
                    nodes.Add(new WorkspaceNode(Path.GetFileName(file), Path.GetFullPath(file), false, null));
                }
            }
        }
        catch (UnauthorizedAccessException)
        {
            // Preserve useful siblings while refusing to infer the type of inaccessible content.
        }
        catch (IOException)
        {
            // Directory removal or transient I/O failures in one branch do not make the whole explorer unusable.
        }
        return nodes;
    }
}
