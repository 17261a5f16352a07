/*
 * package.json yields node_modules and four framework cache folders, filed under NodeModules
 * instead of BuildArtifacts; the walk never enters those folders, so packages inside node_modules
 * are not listed.
 */
using StoragePilot.Core.Enums;

namespace StoragePilot.Developer;

public sealed class NodeJsAnalyzer : ProjectArtifactAnalyzer
{
    public override string EcosystemName => "Node.js";

    protected override IReadOnlyList<(string ManifestPattern, string[] ArtifactFolders)> Layouts { get; } =
        [("package.json", ["node_modules", ".next", ".nuxt", ".parcel-cache", ".turbo"])];

    protected override CleanupCategory ArtifactCategory => CleanupCategory.NodeModules;

    protected override string Recommendation => "Dependencies and framework caches are restored by npm install (or yarn, pnpm) and the next build.";
}
