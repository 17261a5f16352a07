/*
 * Any of the three Python manifests yields virtual environments and tool caches; they share one
 * folder array, so matches are merged into single entries.
 */
namespace StoragePilot.Developer;

public sealed class PythonAnalyzer : ProjectArtifactAnalyzer
{
    private static readonly string[] Output = [".venv", "venv", "__pycache__", ".pytest_cache", ".mypy_cache", ".tox"];

    public override string EcosystemName => "Python";

    protected override IReadOnlyList<(string ManifestPattern, string[] ArtifactFolders)> Layouts { get; } =
        [("pyproject.toml", Output), ("requirements.txt", Output), ("setup.py", Output)];

    protected override string Recommendation => "Virtual environments and caches are recreated by python -m venv and pip install.";
}
