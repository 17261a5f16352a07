namespace StoragePilot.Tests;

/// <summary>A folder under the temp path that a test fills and that is removed afterwards.</summary>
public sealed class TempTree : IDisposable
{
    /// <summary>
    /// A GUID in the name gives each tree its own folder, so concurrent tests don't collide.
    /// </summary>
    public string Root { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sp-test-" + Guid.NewGuid().ToString("N"))).FullName;

    public string File(string relative, int sizeBytes, byte fill = 1)
    {
        string path = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Overwrites an existing file, which tests use to change content after a scan.
        System.IO.File.WriteAllBytes(path, Enumerable.Repeat(fill, sizeBytes).ToArray());
        return path;
    }

    /// <summary>A sparse file: large on paper, cheap on disk.</summary>
    public string Sparse(string relative, long sizeBytes)
    {
        string path = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var stream = new FileStream(path, FileMode.Create);
        // Only the length is set and no bytes are written, so the content reads as zeros.
        stream.SetLength(sizeBytes);
        return path;
    }

    public string Dir(string relative) => Directory.CreateDirectory(Path.Combine(Root, relative)).FullName;

    public void Dispose()
    {
        // An IOException, such as a file still open, is swallowed so cleanup never fails a test;
        // the folder may then remain.
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
