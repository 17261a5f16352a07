using StoragePilot.Core.Models;
using StoragePilot.FileSystem;

namespace StoragePilot.Tests;

public class FileSystemTraversalTests
{
    /// <summary>
    /// Drains the async stream into a list so assertions can run over every emitted entry.
    /// </summary>
    private static async Task<List<FileSystemEntry>> Collect(string root, FileSystemTraversalOptions options)
    {
        var list = new List<FileSystemEntry>();
        await foreach (var entry in new FileSystemTraversalService().TraverseAsync(root, options))
        {
            list.Add(entry);
        }
        return list;
    }

    [Fact]
    public async Task TraverseAsync_EmitsFilesAboveMinimumAndSkipsExcludedFolders()
    {
        using var tree = new TempTree();
        tree.File("a.bin", 100);
        tree.File("sub/deep/b.bin", 300);
        // 5 bytes is under MinFileSizeBytes = 50, so tiny.txt is dropped even though its folder is
        // walked.
        tree.File("sub/tiny.txt", 5);
        tree.File("skipme/c.bin", 400);

        var options = new FileSystemTraversalOptions { MinFileSizeBytes = 50 };
        // Exclusion is by folder name. c.bin's 400 bytes clear the minimum, so only the exclusion
        // keeps it out.
        options.ExcludedDirectoryNames.Add("skipme");
        var files = await Collect(tree.Root, options);

        Assert.Equal(new[] { "a.bin", "b.bin" }, files.Select(f => f.Name).OrderBy(n => n));
        Assert.All(files, f => Assert.False(f.IsDirectory));
        var deep = files.Single(f => f.Name == "b.bin");
        Assert.Equal(300, deep.SizeBytes);
        Assert.Equal(".bin", deep.Extension);
        Assert.Equal(Path.Combine(tree.Root, "sub", "deep"), deep.ParentPath);

        options.IncludeFiles = false;
        options.IncludeDirectories = true;
        var dirs = await Collect(tree.Root, options);
        // With files off and folders on, the same options emit only folders: skipme stays excluded
        // and the root is not listed.
        Assert.Equal(new[] { "deep", "sub" }, dirs.Select(d => d.Name).OrderBy(n => n));
        Assert.All(dirs, d => Assert.True(d.IsDirectory));
    }

    [Fact]
    public async Task MeasureDirectoryAsync_TotalsBytesFilesAndFolders()
    {
        using var tree = new TempTree();
        tree.File("a.bin", 100);
        tree.File("sub/deep/b.bin", 300);
        tree.File("sub/tiny.txt", 5);

        var measurement = await new FileSystemTraversalService().MeasureDirectoryAsync(tree.Root);

        // 100 + 300 + 5 = 405: measuring counts the 5-byte file too.
        Assert.Equal(405, measurement.TotalBytes);
        Assert.Equal(3, measurement.FileCount);
        // The bound 2 covers sub and sub/deep; the exact count is not pinned.
        Assert.True(measurement.DirectoryCount >= 2);
    }
}
