/*
 * Either Gradle build script yields build and .gradle, and pom.xml yields target; a folder with
 * both Gradle scripts still lists each folder once.
 */
namespace StoragePilot.Developer;

public sealed class GradleMavenAnalyzer : ProjectArtifactAnalyzer
{
    public override string EcosystemName => "Gradle / Maven";

    protected override IReadOnlyList<(string ManifestPattern, string[] ArtifactFolders)> Layouts { get; } =
        [("build.gradle", ["build", ".gradle"]), ("build.gradle.kts", ["build", ".gradle"]), ("pom.xml", ["target"])];

    protected override string Recommendation => "Build output is recreated by gradle build or mvn package.";
}
