/*
 * Turns a flat list of snapshot entries into a nested folder tree. Directory nodes are built first
 * and indexed by their exact path. A second pass then hangs every entry, directories included,
 * under its parent directory or leaves it at the top level. The returned list holds only top-level
 * nodes, and everything deeper is reached through Children.
 */
using System.Text.Json;
using MelneVex.Platform.Services.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace MelneVex.Platform.Services.Endpoints;

/// <summary>
/// Helpers for backup and restore endpoints
/// </summary>
public static class BackupEndpointHelpers
{
    /// <summary>
    /// If an entry's parent directory is missing from the list, the entry is not dropped but placed
    /// at the top level.
    /// </summary>
    public static List<SnapshotTreeNode> BuildFileTree(List<ResticFileInfo> files)
    {
        // Build hierarchical tree by finding common prefixes
        var directories = new Dictionary<string, SnapshotTreeNode>();
        var root = new List<SnapshotTreeNode>();

        // First pass: create directory nodes
        foreach (var file in files.Where(f => f.Type == "dir").OrderBy(f => f.Path))
        {
            var parts = file.Path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;
            var node = new SnapshotTreeNode(
                Name: parts.Last(),
                Path: file.Path,
                Type: "dir",
                Size: 0,
                ModTime: file.ModTime,
                Children: new List<SnapshotTreeNode>()
            );
            // The key is the path exactly as listed, so the parent lookup below must try both with
            // and without a leading slash.
            directories[file.Path] = node;
        }

        // Second pass: add files to directories or root
        foreach (var file in files.OrderBy(f => f.Path))
        {
            var parts = file.Path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            // An empty path, or one made only of slashes, has no name and is skipped.
            if (parts.Length == 0) continue;

            SnapshotTreeNode node;
            if (file.Type == "dir")
            {
                // Reuses the node from the first pass, so children attached later through the
                // dictionary appear under this same node wherever it is placed.
                node = directories[file.Path];
            }
            else
            {
                node = new SnapshotTreeNode(
                    Name: parts.Last(),
                    Path: file.Path,
                    Type: "file",
                    Size: file.Size,
                    ModTime: file.ModTime,
                    Children: new List<SnapshotTreeNode>()
                );
            }

            // For /home/u/x.txt the parts are home, u and x.txt, giving parentPath home/u. A
            // single-part path like /etc gives an empty parentPath and goes to the root.
            var parentPath = string.Join('/', parts.Take(parts.Length - 1));
            if (string.IsNullOrEmpty(parentPath))
            {
                root.Add(node);
            }
            else
            {
                // Looks up home/u and then /home/u, so listings with or without a leading slash
                // both match.
                if (directories.TryGetValue(parentPath, out var parent) ||
                    directories.TryGetValue("/" + parentPath, out parent))
                {
                    parent.Children.Add(node);
                }
                else
                {
                    // If parent not found, add to root
                    root.Add(node);
                }
            }
        }

        return root;
    }
}

public record SnapshotTreeNode(
    string Name,
    string Path,
    string Type,
    long Size,
    string ModTime,
    List<SnapshotTreeNode> Children
);
