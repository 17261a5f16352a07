namespace StoragePilot.Tests;

/// <summary>Tests that point the known folders (temp, app data, Windows folder) at folders they make.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class MachineScopeCollection
{
    /// <summary>
    /// Tests in this collection run one at a time because they change process-wide environment
    /// variables.
    /// </summary>
    public const string Name = "Known folders";
}

/// <summary>
/// Points the process environment, which the known folders follow off Windows, into a temp tree:
/// TMPDIR (user temp), XDG_DATA_HOME (local app data, so the Recovery Vault), SystemRoot (Windows folder).
/// </summary>
public sealed class MachineScope : IDisposable
{
    private readonly Dictionary<string, string?> _saved = new();

    public MachineScope()
    {
        // Tree.Dir creates each folder, so every variable points at an existing directory.
        Set("TMPDIR", Tree.Dir("temp"));
        Set("XDG_DATA_HOME", Tree.Dir("local"));
        Set("SystemRoot", Tree.Dir("windows"));
    }

    public TempTree Tree { get; } = new();
    public string UserTemp => Path.Combine(Tree.Root, "temp");
    public string LocalAppData => Path.Combine(Tree.Root, "local");
    public string WindowsFolder => Path.Combine(Tree.Root, "windows");

    private void Set(string name, string value)
    {
        // The prior value is kept so Dispose puts it back, including null for a variable that was
        // unset.
        _saved[name] = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
    }

    public void Dispose()
    {
        foreach (var (name, value) in _saved)
        {
            Environment.SetEnvironmentVariable(name, value);
        }
        Tree.Dispose();
    }
}
