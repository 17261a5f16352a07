/*
 * A folder holding any C#, F# or Visual Basic project file yields its bin and obj folders, in the
 * default BuildArtifacts category.
 */
namespace StoragePilot.Developer;

public sealed class DotNetAnalyzer : ProjectArtifactAnalyzer
{
    public override string EcosystemName => ".NET";

    protected override IReadOnlyList<(string ManifestPattern, string[] ArtifactFolders)> Layouts { get; } =
        [("*.csproj", ["bin", "obj"]), ("*.fsproj", ["bin", "obj"]), ("*.vbproj", ["bin", "obj"])];

    protected override string Recommendation => "bin and obj are rebuilt by dotnet build.";
}
