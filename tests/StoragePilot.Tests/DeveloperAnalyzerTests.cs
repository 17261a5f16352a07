using StoragePilot.Core.Interfaces;
using StoragePilot.Developer;

namespace StoragePilot.Tests;

public class DeveloperAnalyzerTests
{
    [Fact]
    public async Task EachAnalyzerFindsItsProjectsOutputBesideTheManifestOnly()
    {
        using var tree = new TempTree();
        tree.File("web/package.json", 10);
        tree.File("web/node_modules/react/index.js", 1000);
        // The nested package.json must not become a second project, but its 5 bytes count toward
        // web: 1000 + 5 = 1005.
        tree.File("web/node_modules/react/node_modules/x/package.json", 5);
        tree.File("api/Api.csproj", 10);
        tree.File("api/Program.cs", 10);
        // api's 500 is bin 300 + obj 200; the manifest and Program.cs are not counted.
        tree.File("api/bin/Debug/Api.dll", 300);
        tree.File("api/obj/project.assets.json", 200);
        tree.File("crate/Cargo.toml", 10);
        tree.File("crate/target/debug/app", 700);
        tree.File("tool/requirements.txt", 10);
        tree.File("tool/.venv/lib/site.py", 400);
        tree.File("tool/__pycache__/main.pyc", 50);
        tree.File("android/build.gradle", 10);
        tree.File("android/build/outputs/app.apk", 900);
        tree.File("service/pom.xml", 10);
        tree.File("service/target/service.jar", 600);
        // A bin folder with no manifest beside it is not a project, so loose yields nothing.
        tree.File("loose/bin/leftover.dll", 100);
        // DockerWslAnalyzer finds nothing in this tree, so the expected list has no entry for it.
        IDeveloperAnalyzer[] analyzers = [new NodeJsAnalyzer(), new DotNetAnalyzer(), new RustCargoAnalyzer(), new PythonAnalyzer(), new GradleMavenAnalyzer(), new DockerWslAnalyzer()];

        var found = new List<(string Name, long Size, string[] Artifacts)>();
        foreach (var analyzer in analyzers)
        {
            foreach (var project in await analyzer.AnalyzeProjectsAsync(tree.Root))
            {
                found.Add((project.Name, project.ReclaimableSizeBytes, project.TargetArtifactPaths.Select(p => Path.GetRelativePath(tree.Root, p)).ToArray()));
            }
        }

        // Sequences are compared in order: analyzer order first, then android before service.
        // Relative paths use the platform separator.
        Assert.Equal(
            new (string, long, string[])[]
            {
                ("web", 1005, ["web/node_modules"]),
                ("api", 500, ["api/bin", "api/obj"]),
                ("crate", 700, ["crate/target"]),
                ("tool", 450, ["tool/.venv", "tool/__pycache__"]),
                ("android", 900, ["android/build"]),
                ("service", 600, ["service/target"])
            }.Select(p => (p.Item1, p.Item2, string.Join(",", p.Item3.Select(a => a.Replace('/', Path.DirectorySeparatorChar))))),
            found.Select(p => (p.Name, p.Size, string.Join(",", p.Artifacts))));
    }
}
