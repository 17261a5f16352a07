/*
 * A Cargo.toml manifest yields its target folder, in the default BuildArtifacts category.
 */
namespace StoragePilot.Developer;

public sealed class RustCargoAnalyzer : ProjectArtifactAnalyzer
{
    public override string EcosystemName => "Rust (Cargo)";

    protected override IReadOnlyList<(string ManifestPattern, string[] ArtifactFolders)> Layouts { get; } =
        [("Cargo.toml", ["target"])];

    protected override string Recommendation => "target is rebuilt by cargo build.";
}
