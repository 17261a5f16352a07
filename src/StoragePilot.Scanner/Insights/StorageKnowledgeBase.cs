/*
 * Holds a fixed catalogue of storage insight rules, each pairing one or more path patterns with a
 * category, a risk level, plain-language guidance and an optional shell command. Build assembles
 * the catalogue once, when the static Rules property is initialised, by calling the Rule factory
 * for each entry. Two loops stamp out one set of rules per VS Code-style editor and one cache rule
 * per Chromium browser. Rule sets each entry's in-app cleaning flag from the CleanableRuleIds set,
 * so CanCleanInApp is true only when the id matches a set entry exactly, case included. Path
 * patterns keep their environment-variable tokens and wildcards unexpanded.
 */
using StoragePilot.Core.Enums;
using StoragePilot.Core.Models;

namespace StoragePilot.Scanner.Insights;

/// <summary>
/// Curated explanations of the storage locations StoragePilot knows about: what each
/// location is, how risky it is to remove, what removing it costs, and how to clear it.
///
/// Locations are either literal (%SYSTEMDRIVE%\hiberfil.sys) or wildcards (%LOCALAPPDATA%\JetBrains\*\caches).
/// </summary>
public static class StorageKnowledgeBase
{
    /// <summary>Rules whose target is owned by an application that regenerates it on demand.</summary>
    private static readonly HashSet<string> CleanableRuleIds = new(StringComparer.Ordinal)
    {
        "win-error-reports", "win-shader-cache", "win-inetcache",
        "dev-npm", "dev-yarn", "dev-electron", "dev-pip", "dev-uv", "dev-nuget-http", "dev-nuget-packages", "dev-gradle-caches", "dev-gradle-wrapper", "dev-maven", "dev-cargo", "dev-go-build", "dev-pub", "dev-playwright", "dev-cypress", "dev-puppeteer", "dev-jetbrains", "dev-unity", "dev-godot-templates",
        "editor-code-vsix", "editor-code-cache", "editor-cursor-vsix", "editor-cursor-cache", "editor-windsurf-vsix", "editor-windsurf-cache", "editor-kiro-vsix", "editor-kiro-cache", "editor-antigravity-vsix", "editor-antigravity-cache", "app-updaters",
        "browser-chrome-cache", "browser-edge-cache", "browser-brave-cache", "browser-firefox-cache",
        "app-discord", "app-slack", "app-spotify", "app-filmora-render", "app-adobe-media-cache",
    };

    /// <summary>
    /// Filled once by Build during static initialisation of the class, then shared by every caller.
    /// Entries keep the order Build adds them in: Windows first, then development tools, editors,
    /// browsers and applications, and the Downloads folder last.
    /// </summary>
    public static IReadOnlyList<StorageInsightRule> Rules { get; } = Build();

    /// <summary>
    /// Appends entries in a fixed order and returns the list. Nothing here validates the entries: a
    /// repeated id or an empty path array is accepted as written. An id that is missing from
    /// CleanableRuleIds simply leaves CanCleanInApp false.
    /// </summary>
    private static List<StorageInsightRule> Build()
    {
        var rules = new List<StorageInsightRule>();

        // ---------------------------------------------------------------- Windows

        rules.Add(Rule(
            id: "win-hiberfil", app: "Windows", title: "Hibernation file",
            kind: InsightKind.SystemFile, risk: RiskLevel.Review,
            paths: new[] { @"%SYSTEMDRIVE%\hiberfil.sys" },
            what: "Saves memory contents for hibernate and Fast Startup. Its size scales with installed RAM.",
            ifRemoved: "Turning hibernation off removes the file but also disables Hibernate and Fast Startup.",
            how: "Run as administrator: powercfg /hibernate off  (or powercfg /h /type reduced to shrink it and keep Fast Startup).",
            command: "powercfg /hibernate off", files: true));

        // files: true marks the single pattern as a file, not a folder. No command is given
        // because the guidance only allows resizing the page file in system settings.
        rules.Add(Rule(
            id: "win-pagefile", app: "Windows", title: "Virtual memory (page file)",
            kind: InsightKind.SystemFile, risk: RiskLevel.Protected,
            paths: new[] { @"%SYSTEMDRIVE%\pagefile.sys" },
            what: "Virtual memory used when RAM is full. Windows grows it automatically when it is system-managed.",
            ifRemoved: "Never delete it. Too small a page file causes app crashes and out-of-memory errors.",
            how: "Only resize it: System > Advanced system settings > Performance > Advanced > Virtual memory.",
            files: true));

        // LowRisk rather than Safe because removal loses the rollback. The id is not in
        // CleanableRuleIds, so CanCleanInApp is false and only the Settings path is offered as
        // guidance.
        rules.Add(Rule(
            id: "win-old", app: "Windows", title: "Previous Windows installation",
            kind: InsightKind.TemporaryFiles, risk: RiskLevel.LowRisk,
            paths: new[] { @"%SYSTEMDRIVE%\Windows.old" },
            what: "Copy of the previous Windows version kept after a feature update.",
            ifRemoved: "You can no longer roll back to the previous Windows version.",
            how: "Settings > System > Storage > Temporary files > Previous Windows installation(s)."));

        // The pattern covers only the Download subfolder, not the rest of SoftwareDistribution. It
        // is not a cleanable id, so CanCleanInApp stays false.
        rules.Add(Rule(
            id: "win-update-download", app: "Windows", title: "Windows Update downloads",
            kind: InsightKind.TemporaryFiles, risk: RiskLevel.LowRisk,
            paths: new[] { @"%WINDIR%\SoftwareDistribution\Download" },
            what: "Update packages already downloaded by Windows Update.",
            ifRemoved: "Pending updates are downloaded again.",
            how: "Settings > System > Storage > Temporary files > Windows Update Cleanup."));

        // A DISM command is set, but files stays false, so WinSxS is treated as a folder. The what
        // text warns that hard links make its measured size larger than the space it actually
        // uses.
        rules.Add(Rule(
            id: "win-components", app: "Windows", title: "Component store (WinSxS)",
            kind: InsightKind.SystemFile, risk: RiskLevel.Review,
            paths: new[] { @"%WINDIR%\WinSxS" },
            what: "Windows components and superseded versions kept for updates and repairs. Sizes are overstated because many files are hard links.",
            ifRemoved: "Never delete files here manually; it can break Windows Update and repair.",
            how: "Run as administrator to remove superseded components safely.",
            command: "DISM /Online /Cleanup-Image /StartComponentCleanup"));

        // Protected, with no command, because the guidance is to uninstall programs rather than
        // touch this folder.
        rules.Add(Rule(
            id: "win-installer", app: "Windows", title: "Windows Installer cache",
            kind: InsightKind.InstallerCache, risk: RiskLevel.Protected,
            paths: new[] { @"%WINDIR%\Installer" },
            what: "Copies of installers Windows needs to repair, update or uninstall programs.",
            ifRemoved: "Programs may become impossible to update or uninstall.",
            how: "Leave alone. Uninstall unused programs instead; their entries are removed automatically."));

        // Two patterns cover the same kind of cache: one machine-wide under ProgramData and one
        // per user under LocalAppData. Both share this rule's id and risk level.
        rules.Add(Rule(
            id: "win-package-cache", app: "Windows", title: "Installer package cache",
            kind: InsightKind.InstallerCache, risk: RiskLevel.Protected,
            paths: new[] { @"%PROGRAMDATA%\Package Cache", @"%LOCALAPPDATA%\Package Cache" },
            what: "Setup bundles (Visual C++ runtimes, SDKs, Visual Studio parts) kept for repair and uninstall.",
            ifRemoved: "Related programs may fail to repair, update or uninstall.",
            how: "Leave alone. Uninstall the related program instead."));

        // Marked Safe, but the id is absent from CleanableRuleIds, so CanCleanInApp is false. Risk
        // level and in-app cleaning are set independently in this class.
        rules.Add(Rule(
            id: "win-temp-user", app: "Windows", title: "Your temporary files",
            kind: InsightKind.TemporaryFiles, risk: RiskLevel.Safe,
            paths: new[] { @"%TEMP%" },
            what: "Scratch files created by apps and installers.",
            ifRemoved: "Nothing you need; files in use are skipped.",
            how: "Use Clean > Safe Cleanup, or Settings > System > Storage > Temporary files."));

        // The 48-hour age limit appears only in the guidance text. Nothing in this rule stores or
        // enforces that limit.
        rules.Add(Rule(
            id: "win-temp-system", app: "Windows", title: "Windows temporary files",
            kind: InsightKind.TemporaryFiles, risk: RiskLevel.LowRisk,
            paths: new[] { @"%WINDIR%\Temp" },
            what: "Scratch files created by Windows services and installers.",
            ifRemoved: "Nothing you need; recent files may still be in use.",
            how: "Use Clean > Safe Cleanup (only files older than 48 hours), or Settings > System > Storage > Temporary files."));

        // Six patterns spread across ProgramData, LocalAppData and the Windows folder share one
        // id. The id is in CleanableRuleIds, so CanCleanInApp is true for all of them together.
        rules.Add(Rule(
            id: "win-error-reports", app: "Windows", title: "Error reports and crash dumps",
            kind: InsightKind.TemporaryFiles, risk: RiskLevel.Safe,
            paths: new[]
            {
                @"%PROGRAMDATA%\Microsoft\Windows\WER\ReportArchive",
                @"%PROGRAMDATA%\Microsoft\Windows\WER\ReportQueue",
                @"%LOCALAPPDATA%\Microsoft\Windows\WER",
                @"%LOCALAPPDATA%\CrashDumps",
                @"%WINDIR%\Minidump",
                @"%WINDIR%\LiveKernelReports",
            },
            what: "Diagnostic reports and memory dumps written after apps or Windows crashed.",
            ifRemoved: "Only useful if you are actively troubleshooting a crash.",
            how: "Settings > System > Storage > Temporary files > Windows error reports, or Clean > Safe Cleanup."));

        // Lists the DirectX cache plus the NVIDIA, AMD and Intel driver caches. A machine usually
        // has only some of these vendor folders; the rule names them all regardless.
        rules.Add(Rule(
            id: "win-shader-cache", app: "Windows / GPU drivers", title: "Graphics shader caches",
            kind: InsightKind.TemporaryFiles, risk: RiskLevel.Safe,
            paths: new[]
            {
                @"%LOCALAPPDATA%\D3DSCache",
                @"%LOCALAPPDATA%\NVIDIA\DXCache",
                @"%LOCALAPPDATA%\NVIDIA\GLCache",
                @"%LOCALAPPDATA%\AMD\DxCache",
                @"%LOCALAPPDATA%\AMD\DxcCache",
                @"%LOCALAPPDATA%\AMD\VkCache",
                @"%LOCALAPPDATA%\Intel\ShaderCache",
            },
            what: "Compiled graphics shaders kept so games and apps start faster.",
            ifRemoved: "Rebuilt automatically; the first launch of some games may stutter briefly.",
            how: "Settings > System > Storage > Temporary files > DirectX Shader Cache, or delete the folders."));

        // One pattern for the whole Explorer folder. The rule is Safe but not in the cleanable
        // set, so CanCleanInApp is false.
        rules.Add(Rule(
            id: "win-thumbnails", app: "Windows", title: "Thumbnail and icon cache",
            kind: InsightKind.TemporaryFiles, risk: RiskLevel.Safe,
            paths: new[] { @"%LOCALAPPDATA%\Microsoft\Windows\Explorer" },
            what: "Preview thumbnails File Explorer has generated for your pictures and videos.",
            ifRemoved: "Thumbnails are regenerated as you browse folders.",
            how: "Settings > System > Storage > Temporary files > Thumbnails."));

        // Included in CleanableRuleIds, so CanCleanInApp is true for this folder.
        rules.Add(Rule(
            id: "win-inetcache", app: "Windows", title: "Internet cache (legacy)",
            kind: InsightKind.TemporaryFiles, risk: RiskLevel.Safe,
            paths: new[] { @"%LOCALAPPDATA%\Microsoft\Windows\INetCache" },
            what: "Web cache used by older Windows components and embedded browsers.",
            ifRemoved: "Regenerated when needed.",
            how: "Settings > System > Storage > Temporary files > Temporary Internet Files."));

        // Review risk and absent from the cleanable set. The guidance steers the user to
        // rebuilding the index rather than deleting it.
        rules.Add(Rule(
            id: "win-search-index", app: "Windows", title: "Search index",
            kind: InsightKind.TemporaryFiles, risk: RiskLevel.Review,
            paths: new[] { @"%PROGRAMDATA%\Microsoft\Search\Data" },
            what: "Index Windows Search uses to find files quickly.",
            ifRemoved: "Search is slow and incomplete until the index rebuilds.",
            how: "Control Panel > Indexing Options > Advanced > Rebuild (or index fewer locations)."));

        // ---------------------------------------------------------------- Development tools

        rules.Add(Rule(
            id: "dev-vs-packages", app: "Visual Studio", title: "Visual Studio installer package cache",
            kind: InsightKind.InstallerCache, risk: RiskLevel.LowRisk,
            paths: new[] { @"%PROGRAMDATA%\Microsoft\VisualStudio\Packages" },
            what: "Copies of every Visual Studio component installer you have downloaded.",
            ifRemoved: "Visual Studio downloads packages again when you modify, repair or update it.",
            how: "Visual Studio Installer can stop caching (run its modify command with --nocache), or delete the folder while Visual Studio is closed."));

        // The command is npm's own cache clean. The id is also in CleanableRuleIds, so
        // CanCleanInApp is true as well.
        rules.Add(Rule(
            id: "dev-npm", app: "Node.js (npm)", title: "npm download cache",
            kind: InsightKind.DeveloperCache, risk: RiskLevel.LowRisk,
            paths: new[] { @"%LOCALAPPDATA%\npm-cache" },
            what: "Every npm package version you have ever installed.",
            ifRemoved: "Packages are downloaded again on the next npm install.",
            how: "Run the command below.", command: "npm cache clean --force"));

        // A cleanable id with a command attached, following the same shape as the npm entry.
        rules.Add(Rule(
            id: "dev-yarn", app: "Node.js (Yarn)", title: "Yarn cache",
            kind: InsightKind.DeveloperCache, risk: RiskLevel.LowRisk,
            paths: new[] { @"%LOCALAPPDATA%\Yarn\Cache" },
            what: "Yarn's offline package cache.",
            ifRemoved: "Packages are downloaded again on the next install.",
            how: "Run the command below.", command: "yarn cache clean"));

        // Not in CleanableRuleIds, so CanCleanInApp is false. The command prunes only unreferenced
        // packages rather than emptying the store.
        rules.Add(Rule(
            id: "dev-pnpm", app: "Node.js (pnpm)", title: "pnpm store",
            kind: InsightKind.DeveloperCache, risk: RiskLevel.LowRisk,
            paths: new[] { @"%LOCALAPPDATA%\pnpm\store" },
            what: "pnpm's shared package store, linked into your projects.",
            ifRemoved: "Pruning only removes packages no project references.",
            how: "Run the command below.", command: "pnpm store prune"));

        // Three tool caches share one Safe rule. No command is given, and the id is in the
        // cleanable set.
        rules.Add(Rule(
            id: "dev-electron", app: "Electron tooling", title: "Electron download caches",
            kind: InsightKind.DeveloperCache, risk: RiskLevel.Safe,
            paths: new[] { @"%LOCALAPPDATA%\electron\Cache", @"%LOCALAPPDATA%\electron-builder\Cache", @"%LOCALAPPDATA%\node-gyp\Cache" },
            what: "Electron and native-build toolchain downloads.",
            ifRemoved: "Downloaded again on the next build.",
            how: "Delete the folders."));

        // Cleanable id; the command is the tool's own purge.
        rules.Add(Rule(
            id: "dev-pip", app: "Python (pip)", title: "pip download cache",
            kind: InsightKind.DeveloperCache, risk: RiskLevel.LowRisk,
            paths: new[] { @"%LOCALAPPDATA%\pip\Cache" },
            what: "Wheels and source packages pip has downloaded.",
            ifRemoved: "Packages are downloaded again when installed.",
            how: "Run the command below.", command: "pip cache purge"));

        // Cleanable id; the command is the tool's own clean.
        rules.Add(Rule(
            id: "dev-uv", app: "Python (uv)", title: "uv cache",
            kind: InsightKind.DeveloperCache, risk: RiskLevel.LowRisk,
            paths: new[] { @"%LOCALAPPDATA%\uv\cache" },
            what: "uv's package and interpreter cache.",
            ifRemoved: "Downloaded again when needed.",
            how: "Run the command below.", command: "uv cache clean"));

        // Both patterns sit under the user profile, one for the full distribution layout and one
        // for the minimal one. The id is not cleanable, so CanCleanInApp is false.
        rules.Add(Rule(
            id: "dev-conda", app: "Python (Conda)", title: "Conda package cache",
            kind: InsightKind.DeveloperCache, risk: RiskLevel.LowRisk,
            paths: new[] { @"%USERPROFILE%\anaconda3\pkgs", @"%USERPROFILE%\miniconda3\pkgs" },
            what: "Downloaded Conda package tarballs and unused extracted packages.",
            ifRemoved: "Your environments keep working; packages are downloaded again when needed.",
            how: "Run the command below.", command: "conda clean --all"));

        // NuGetScratch lies inside %TEMP%, which win-temp-user also matches. That means one
        // location can fall under two rules, both with CanCleanInApp true.
        rules.Add(Rule(
            id: "dev-nuget-http", app: "NuGet / .NET", title: "NuGet HTTP and temp caches",
            kind: InsightKind.DeveloperCache, risk: RiskLevel.Safe,
            paths: new[] { @"%LOCALAPPDATA%\NuGet\v3-cache", @"%LOCALAPPDATA%\NuGet\plugins-cache", @"%TEMP%\NuGetScratch" },
            what: "Cached NuGet feed responses and scratch files.",
            ifRemoved: "Rebuilt on the next restore.",
            how: "Run the command below.", command: "dotnet nuget locals http-cache --clear"));

        // The how text asks the user to close IDEs before running the command. The id is in the
        // cleanable set.
        rules.Add(Rule(
            id: "dev-nuget-packages", app: "NuGet / .NET", title: "NuGet global packages",
            kind: InsightKind.DeveloperCache, risk: RiskLevel.LowRisk,
            paths: new[] { @"%USERPROFILE%\.nuget\packages" },
            what: "Every NuGet package version your .NET projects have restored.",
            ifRemoved: "Packages are downloaded again on the next build or restore.",
            how: "Close Visual Studio/IDEs, then run the command below.", command: "dotnet nuget locals global-packages --clear"));

        // The command only stops Gradle daemons. Deleting the caches folder is left to the how
        // text, and the id is cleanable.
        rules.Add(Rule(
            id: "dev-gradle-caches", app: "Gradle (Android/Java)", title: "Gradle caches",
            kind: InsightKind.DeveloperCache, risk: RiskLevel.LowRisk,
            paths: new[] { @"%USERPROFILE%\.gradle\caches" },
            what: "Downloaded dependencies, transformed artifacts and build caches for every Gradle version used.",
            ifRemoved: "The next Android/Java build is slower while dependencies are downloaded again.",
            how: "Stop Gradle daemons (gradle --stop), then delete the caches folder.", command: "gradle --stop"));

        // No command, and the guidance is selective deletion by version. The id is still in
        // CleanableRuleIds, so CanCleanInApp is true for the whole dists folder.
        rules.Add(Rule(
            id: "dev-gradle-wrapper", app: "Gradle (Android/Java)", title: "Old Gradle distributions",
            kind: InsightKind.DeveloperCache, risk: RiskLevel.LowRisk,
            paths: new[] { @"%USERPROFILE%\.gradle\wrapper\dists" },
            what: "Full Gradle versions downloaded by project wrappers; old versions are never removed.",
            ifRemoved: "A project downloads its Gradle version again on its next build.",
            how: "Delete versions your current projects no longer use."));

        // Cleanable id with no command; the guidance suggests deleting the whole folder or
        // individual artifacts.
        rules.Add(Rule(
            id: "dev-maven", app: "Maven (Java)", title: "Maven local repository",
            kind: InsightKind.DeveloperCache, risk: RiskLevel.LowRisk,
            paths: new[] { @"%USERPROFILE%\.m2\repository" },
            what: "Every Maven dependency your Java projects have downloaded.",
            ifRemoved: "Dependencies are downloaded again on the next build.",
            how: "Delete the folder, or individual old artifacts."));

        // The how text is a regular string literal, so the escaped backslash is shown as a single
        // one in .cargo\bin. The pattern covers only the registry folder, never bin.
        rules.Add(Rule(
            id: "dev-cargo", app: "Rust (Cargo)", title: "Cargo registry cache",
            kind: InsightKind.DeveloperCache, risk: RiskLevel.LowRisk,
            paths: new[] { @"%USERPROFILE%\.cargo\registry" },
            what: "Downloaded crate sources and the crates.io index.",
            ifRemoved: "Crates are downloaded again on the next build.",
            how: "Delete the registry folder (keep .cargo\\bin, which holds installed tools)."));

        // Safe and cleanable; the command clears only the build cache.
        rules.Add(Rule(
            id: "dev-go-build", app: "Go", title: "Go build cache",
            kind: InsightKind.DeveloperCache, risk: RiskLevel.Safe,
            paths: new[] { @"%LOCALAPPDATA%\go-build" },
            what: "Compiled Go packages reused between builds.",
            ifRemoved: "The next build is slower.",
            how: "Run the command below.", command: "go clean -cache"));

        // Unlike the Go build cache, this id is not in CleanableRuleIds, so CanCleanInApp is
        // false.
        rules.Add(Rule(
            id: "dev-go-mod", app: "Go", title: "Go module cache",
            kind: InsightKind.DeveloperCache, risk: RiskLevel.LowRisk,
            paths: new[] { @"%USERPROFILE%\go\pkg\mod" },
            what: "Downloaded Go module sources.",
            ifRemoved: "Modules are downloaded again when needed.",
            how: "Run the command below.", command: "go clean -modcache"));

        // Cleanable id. The ifRemoved text says each project needs its packages fetched again
        // afterwards.
        rules.Add(Rule(
            id: "dev-pub", app: "Flutter / Dart", title: "Pub package cache",
            kind: InsightKind.DeveloperCache, risk: RiskLevel.LowRisk,
            paths: new[] { @"%LOCALAPPDATA%\Pub\Cache" },
            what: "Dart and Flutter packages used by your projects.",
            ifRemoved: "Run flutter pub get in each project to download them again.",
            how: "Run the command below.", command: "dart pub cache clean"));

        // Classified as VirtualDisk even though the pattern is a folder. files stays false, and
        // the id is not cleanable.
        rules.Add(Rule(
            id: "dev-android-images", app: "Android SDK", title: "Android emulator system images",
            kind: InsightKind.VirtualDisk, risk: RiskLevel.Review,
            paths: new[] { @"%LOCALAPPDATA%\Android\Sdk\system-images" },
            what: "Android OS images used to create emulators; each API level is several GB.",
            ifRemoved: "Emulators using a removed image stop working until it is installed again.",
            how: "Android Studio > SDK Manager > SDK Platforms: untick API levels you no longer test on."));

        // Each emulator's data lives here. The rule has Review risk and is not cleanable.
        rules.Add(Rule(
            id: "dev-android-avd", app: "Android SDK", title: "Android emulators (AVDs)",
            kind: InsightKind.VirtualDisk, risk: RiskLevel.Review,
            paths: new[] { @"%USERPROFILE%\.android\avd" },
            what: "Virtual devices with their own storage, snapshots and installed apps.",
            ifRemoved: "Deleted emulators and their data are gone.",
            how: "Android Studio > Device Manager: delete devices you no longer use, or Wipe Data."));

        // Cleanable id with an uninstall-all command. The ifRemoved text gives the reinstall step
        // needed before the next test run.
        rules.Add(Rule(
            id: "dev-playwright", app: "Playwright", title: "Playwright browsers",
            kind: InsightKind.DeveloperCache, risk: RiskLevel.LowRisk,
            paths: new[] { @"%LOCALAPPDATA%\ms-playwright" },
            what: "Chromium, Firefox and WebKit builds downloaded for browser tests, often several versions.",
            ifRemoved: "Run npx playwright install before the next test run.",
            how: "Run the command below.", command: "npx playwright uninstall --all"));

        // Cleanable id; the command clears the runner's binary cache.
        rules.Add(Rule(
            id: "dev-cypress", app: "Cypress", title: "Cypress binaries",
            kind: InsightKind.DeveloperCache, risk: RiskLevel.LowRisk,
            paths: new[] { @"%LOCALAPPDATA%\Cypress\Cache" },
            what: "Cypress test runner binaries, one per version used.",
            ifRemoved: "Downloaded again on the next npm install of Cypress.",
            how: "Run the command below.", command: "npx cypress cache clear"));

        // Shares the %USERPROFILE%\.cache parent with the Hugging Face rule below but matches a
        // different subfolder. The id is cleanable.
        rules.Add(Rule(
            id: "dev-puppeteer", app: "Puppeteer", title: "Puppeteer browsers",
            kind: InsightKind.DeveloperCache, risk: RiskLevel.LowRisk,
            paths: new[] { @"%USERPROFILE%\.cache\puppeteer" },
            what: "Chrome builds downloaded by Puppeteer.",
            ifRemoved: "Downloaded again on the next install.",
            how: "Delete the folder."));

        // Kind is UserData and risk is Review. The id is not in the cleanable set, because
        // re-downloading can cost many GB.
        rules.Add(Rule(
            id: "dev-huggingface", app: "Hugging Face", title: "Downloaded AI models",
            kind: InsightKind.UserData, risk: RiskLevel.Review,
            paths: new[] { @"%USERPROFILE%\.cache\huggingface" },
            what: "Model weights and datasets downloaded by Python AI libraries.",
            ifRemoved: "Models are downloaded again (often many GB) the next time code uses them.",
            how: "Run huggingface-cli delete-cache and pick models you no longer use."));

        // Review risk with no command. The how text names per-model removal instead of deleting
        // the folder.
        rules.Add(Rule(
            id: "dev-ollama", app: "Ollama", title: "Local AI models",
            kind: InsightKind.UserData, risk: RiskLevel.Review,
            paths: new[] { @"%USERPROFILE%\.ollama\models" },
            what: "Large language models you have pulled for local use.",
            ifRemoved: "Removed models must be pulled again.",
            how: "Run ollama list, then ollama rm <model> for models you no longer use."));

        // The * segment stands for each IDE version folder under JetBrains, so one rule covers the
        // caches of every installed or leftover version.
        rules.Add(Rule(
            id: "dev-jetbrains", app: "JetBrains IDEs", title: "JetBrains IDE caches",
            kind: InsightKind.DeveloperCache, risk: RiskLevel.LowRisk,
            paths: new[] { @"%LOCALAPPDATA%\JetBrains\*\caches" },
            what: "Indexes and caches for each JetBrains IDE version, including versions you no longer use.",
            ifRemoved: "The IDE re-indexes projects on next open.",
            how: "In the IDE: File > Invalidate Caches. Delete whole folders of old IDE versions."));

        // Cleanable id; the how text asks that Unity be closed first.
        rules.Add(Rule(
            id: "dev-unity", app: "Unity", title: "Unity cache",
            kind: InsightKind.DeveloperCache, risk: RiskLevel.LowRisk,
            paths: new[] { @"%LOCALAPPDATA%\Unity\cache" },
            what: "Downloaded Unity packages and asset store cache.",
            ifRemoved: "Downloaded again when a project needs them.",
            how: "Delete the folder while Unity is closed."));

        // The pattern is under roaming AppData rather than LocalAppData. The id is in the
        // cleanable set.
        rules.Add(Rule(
            id: "dev-godot-templates", app: "Godot", title: "Godot export templates",
            kind: InsightKind.DeveloperCache, risk: RiskLevel.LowRisk,
            paths: new[] { @"%APPDATA%\Godot\export_templates" },
            what: "Export templates for each Godot version you have exported with.",
            ifRemoved: "Download templates again before exporting with that version.",
            how: "Godot: Editor > Manage Export Templates, remove old versions."));

        // Two disk-file patterns with files: true, so they name files rather than folders. The
        // prune command frees space inside the disk; the how text notes the file shrinks only
        // after compaction.
        rules.Add(Rule(
            id: "dev-docker", app: "Docker Desktop", title: "Docker disk image",
            kind: InsightKind.VirtualDisk, risk: RiskLevel.Review,
            paths: new[] { @"%LOCALAPPDATA%\Docker\wsl\disk\docker_data.vhdx", @"%LOCALAPPDATA%\Docker\wsl\data\ext4.vhdx" },
            what: "Virtual disk holding all Docker images, containers and volumes.",
            ifRemoved: "Never delete the file; all containers, images and volumes would be lost.",
            how: "Remove unused images/containers with the command below. The disk file only shrinks after it is compacted.",
            command: "docker system prune -a", files: true));

        // The * segment matches each app package folder, so any package holding
        // LocalState\ext4.vhdx is picked up. The rule has files: true and no command.
        rules.Add(Rule(
            id: "dev-wsl", app: "WSL", title: "WSL Linux distribution disks",
            kind: InsightKind.VirtualDisk, risk: RiskLevel.Review,
            paths: new[] { @"%LOCALAPPDATA%\Packages\*\LocalState\ext4.vhdx" },
            what: "Virtual disks of installed Linux distributions. They grow but do not shrink on their own.",
            ifRemoved: "Never delete the file; the distribution and all its files would be lost.",
            how: "Free space inside Linux, then let Windows reclaim it with wsl --manage <distro> --set-sparse true. Remove unused distros with wsl --unregister <distro> (deletes them).", files: true));

        // ------------------------------------------------- Editors (VS Code family mirrors)

        foreach (var (app, folder) in new[] { ("Visual Studio Code", "Code"), ("Cursor", "Cursor"), ("Windsurf", "Windsurf"), ("Kiro", "Kiro"), ("Antigravity", "Antigravity") })
        {
            // The lower-cased folder becomes the id stem. For example, "Code" gives
            // editor-code-vsix and "Antigravity" gives editor-antigravity-cache. Using the folder
            // rather than the display name keeps spaces out of the id for Visual Studio Code.
            var id = folder.ToLowerInvariant();
            // Both the vsix and cache ids of every editor in the loop appear in CleanableRuleIds,
            // so CanCleanInApp is true for them.
            rules.Add(Rule(
                id: $"editor-{id}-vsix", app: app, title: $"{app} extension installers",
                kind: InsightKind.AppCache, risk: RiskLevel.Safe,
                paths: new[] { $@"%APPDATA%\{folder}\CachedExtensionVSIXs" },
                what: "Copies of extension packages kept after they were installed.",
                ifRemoved: "Installed extensions keep working.",
                how: $"Close {app} and delete the folder."));
            // Five cache folders under each editor's roaming folder share one rule. Verbatim
            // interpolation keeps backslashes literal and substitutes only the folder name.
            rules.Add(Rule(
                id: $"editor-{id}-cache", app: app, title: $"{app} caches",
                kind: InsightKind.AppCache, risk: RiskLevel.Safe,
                paths: new[] { $@"%APPDATA%\{folder}\Cache", $@"%APPDATA%\{folder}\CachedData", $@"%APPDATA%\{folder}\Code Cache", $@"%APPDATA%\{folder}\GPUCache", $@"%APPDATA%\{folder}\Service Worker\CacheStorage" },
                what: "Compiled code and web caches, including leftovers from older versions.",
                ifRemoved: "Rebuilt automatically; the next start may be a little slower.",
                how: $"Close {app} and delete the folders."));
            // No editor-*-workspaces id is in CleanableRuleIds, so CanCleanInApp is false for all
            // five editors. The how text points to workspace.json for deciding which subfolders to
            // delete.
            rules.Add(Rule(
                id: $"editor-{id}-workspaces", app: app, title: $"{app} workspace history",
                kind: InsightKind.UserData, risk: RiskLevel.Review,
                paths: new[] { $@"%APPDATA%\{folder}\User\workspaceStorage" },
                what: "Per-folder state (and AI chat history) for every project ever opened, including deleted projects.",
                ifRemoved: "Opened projects lose local UI state and chat history.",
                how: $"Close {app}, then delete subfolders for projects you no longer use (each has a workspace.json naming the project)."));
        }
        // One rule, listed under Visual Studio Code, covers both the .vscode and .cursor extension
        // folders. The other loop editors get no extension rule.
        rules.Add(Rule(
            id: "editor-vscode-extensions", app: "Visual Studio Code", title: "VS Code extensions",
            kind: InsightKind.UserData, risk: RiskLevel.Review,
            paths: new[] { @"%USERPROFILE%\.vscode\extensions", @"%USERPROFILE%\.cursor\extensions" },
            what: "Installed editor extensions; some bundle language servers or runtimes of several hundred MB.",
            ifRemoved: "Uninstalled extensions stop working.",
            how: "Uninstall extensions you no longer use from the Extensions view."));

        // ---------------------------------------------------------------- Desktop applications

        rules.Add(Rule(
            id: "app-updaters", app: "Electron apps", title: "Downloaded app updates",
            kind: InsightKind.AppCache, risk: RiskLevel.Safe,
            paths: new[] { @"%LOCALAPPDATA%\*-updater" },
            what: "Update installers downloaded in the background by Electron apps (Cursor, Kiro, Lunar Client and others).",
            ifRemoved: "Apps download the update again if it is still needed.",
            how: "Delete the folders while the apps are closed."));

        // Each tuple pairs a display name with that browser's User Data root. Firefox is added
        // separately below because its cache sits under a different profile layout.
        foreach (var (browser, user) in new[] { ("Google Chrome", @"%LOCALAPPDATA%\Google\Chrome\User Data"), ("Microsoft Edge", @"%LOCALAPPDATA%\Microsoft\Edge\User Data"), ("Brave", @"%LOCALAPPDATA%\BraveSoftware\Brave-Browser\User Data") })
        {
            // Takes the last word of the display name: "Google Chrome" gives chrome, "Microsoft
            // Edge" gives edge, and "Brave" gives brave. These produce ids that match the browser
            // entries in CleanableRuleIds, so renaming a browser also changes its id.
            var id = browser.Split(' ').Last().ToLowerInvariant();
            // The * segment covers each profile, so for Chrome the first pattern is
            // %LOCALAPPDATA%\Google\Chrome\User Data\*\Cache. ShaderCache and GrShaderCache are
            // matched directly under the root, without a wildcard.
            rules.Add(Rule(
                id: $"browser-{id}-cache", app: browser, title: $"{browser} caches (all profiles)",
                kind: InsightKind.BrowserCache, risk: RiskLevel.Safe,
                paths: new[] { $@"{user}\*\Cache", $@"{user}\*\Code Cache", $@"{user}\*\GPUCache", $@"{user}\ShaderCache", $@"{user}\GrShaderCache" },
                what: "Images, scripts and compiled code cached by every browser profile.",
                ifRemoved: "Pages load a little slower at first. You stay signed in; history and passwords are kept.",
                how: $"{browser}: Settings > Privacy > Clear browsing data > Cached images and files (repeat per profile)."));
        }
        // Lives under Chrome's User Data root but is not matched by the cache patterns above. It
        // has Review risk and is not cleanable.
        rules.Add(Rule(
            id: "browser-chrome-ai-model", app: "Google Chrome", title: "Chrome on-device AI model",
            kind: InsightKind.AppCache, risk: RiskLevel.Review,
            paths: new[] { @"%LOCALAPPDATA%\Google\Chrome\User Data\OptGuideOnDeviceModel" },
            what: "Gemini Nano model Chrome downloads for built-in AI features.",
            ifRemoved: "Chrome downloads it again unless its on-device AI features are turned off.",
            how: "Turn off Chrome's on-device AI features first (Settings > System), then delete the folder."));
        // The wildcard covers every profile folder's cache2 under LocalAppData. The id is in the
        // cleanable set.
        rules.Add(Rule(
            id: "browser-firefox-cache", app: "Mozilla Firefox", title: "Firefox cache (all profiles)",
            kind: InsightKind.BrowserCache, risk: RiskLevel.Safe,
            paths: new[] { @"%LOCALAPPDATA%\Mozilla\Firefox\Profiles\*\cache2" },
            what: "Web content cached by Firefox profiles.",
            ifRemoved: "Pages load a little slower at first.",
            how: "Firefox: Settings > Privacy & Security > Cookies and Site Data > Clear Data > Cached Web Content."));
        // Mixes roaming paths under the lower-case discord folder with the packages folder under
        // LocalAppData, all in one cleanable rule.
        rules.Add(Rule(
            id: "app-discord", app: "Discord", title: "Discord cache and old versions",
            kind: InsightKind.AppCache, risk: RiskLevel.Safe,
            paths: new[] { @"%APPDATA%\discord\Cache", @"%APPDATA%\discord\Code Cache", @"%APPDATA%\discord\GPUCache", @"%LOCALAPPDATA%\Discord\packages" },
            what: "Cached images/media and installers of previous Discord versions.",
            ifRemoved: "Rebuilt automatically.",
            how: "Quit Discord from the tray, then delete the folders."));
        // Like Discord, it combines roaming cache folders with the local packages folder. The id
        // is cleanable.
        rules.Add(Rule(
            id: "app-slack", app: "Slack", title: "Slack cache",
            kind: InsightKind.AppCache, risk: RiskLevel.Safe,
            paths: new[] { @"%APPDATA%\Slack\Cache", @"%APPDATA%\Slack\Code Cache", @"%APPDATA%\Slack\Service Worker\CacheStorage", @"%LOCALAPPDATA%\slack\packages" },
            what: "Cached files and installers of previous Slack versions.",
            ifRemoved: "Rebuilt automatically.",
            how: "Slack: Help > Troubleshooting > Clear Cache and Restart."));
        // Two LocalAppData folders make up one cleanable rule. The ifRemoved text states that
        // downloaded playlists are stored elsewhere.
        rules.Add(Rule(
            id: "app-spotify", app: "Spotify", title: "Spotify offline cache",
            kind: InsightKind.AppCache, risk: RiskLevel.Safe,
            paths: new[] { @"%LOCALAPPDATA%\Spotify\Storage", @"%LOCALAPPDATA%\Spotify\Data" },
            what: "Streamed songs cached to save bandwidth.",
            ifRemoved: "Songs stream again. Downloaded playlists are kept in a separate location.",
            how: "Spotify: Settings > Storage > Clear cache."));
        // LowRisk and cleanable; only the render folder is matched.
        rules.Add(Rule(
            id: "app-filmora-render", app: "Wondershare Filmora", title: "Filmora render previews",
            kind: InsightKind.AppCache, risk: RiskLevel.LowRisk,
            paths: new[] { @"%APPDATA%\Wondershare\Wondershare Filmora\Render" },
            what: "Preview render files generated while editing timelines.",
            ifRemoved: "Timelines render previews again when you play them. Your projects and exports are not affected.",
            how: "Filmora: Preferences > Performance > clear render files, or delete the folder while Filmora is closed."));
        // The Download folder of the same app has Review risk and is not cleanable, unlike the
        // render folder.
        rules.Add(Rule(
            id: "app-filmora-downloads", app: "Wondershare Filmora", title: "Filmora downloaded effects",
            kind: InsightKind.AppCache, risk: RiskLevel.Review,
            paths: new[] { @"%APPDATA%\Wondershare\Wondershare Filmora\Download" },
            what: "Effects, templates and stock media downloaded from Filmora's library.",
            ifRemoved: "Projects using them download them again when opened.",
            how: "Delete the folder while Filmora is closed if you no longer use these assets."));
        // Two folder names are listed so that either media cache layout is matched. The id is
        // cleanable.
        rules.Add(Rule(
            id: "app-adobe-media-cache", app: "Adobe Premiere / After Effects", title: "Adobe media cache",
            kind: InsightKind.AppCache, risk: RiskLevel.LowRisk,
            paths: new[] { @"%APPDATA%\Adobe\Common\Media Cache Files", @"%APPDATA%\Adobe\Common\Media Cache" },
            what: "Conformed audio and indexed media for projects you have opened.",
            ifRemoved: "Media is re-indexed when a project opens.",
            how: "Premiere Pro: Preferences > Media Cache > Delete Unused."));
        // The pattern uses the %ProgramFiles(x86)% token and so covers only the Steam folder under
        // it. The rule is Safe but not in the cleanable set.
        rules.Add(Rule(
            id: "game-steam-shaders", app: "Steam", title: "Steam shader pre-cache",
            kind: InsightKind.AppCache, risk: RiskLevel.Safe,
            paths: new[] { @"%ProgramFiles(x86)%\Steam\steamapps\shadercache" },
            what: "Pre-compiled shaders downloaded for your games.",
            ifRemoved: "Shaders are rebuilt or downloaded again when games launch.",
            how: "Steam: Settings > Downloads > Shader Pre-Caching, or delete the folder while Steam is closed."));
        // Matches the entire .minecraft folder, saves included. That is why the rule has Review
        // risk and no in-app cleaning.
        rules.Add(Rule(
            id: "game-minecraft", app: "Minecraft", title: "Minecraft Java data",
            kind: InsightKind.UserData, risk: RiskLevel.Review,
            paths: new[] { @"%APPDATA%\.minecraft" },
            what: "Game versions, assets, mods, screenshots, replays, backups and your worlds (saves).",
            ifRemoved: "Worlds in the saves folder are lost unless backed up.",
            how: "Review replay_recordings, backup and old versions; keep saves you want."));
        // Review risk, not cleanable. The what and ifRemoved texts leave every decision about this
        // folder to the user.
        rules.Add(Rule(
            id: "user-downloads", app: "Your files", title: "Downloads folder",
            kind: InsightKind.UserData, risk: RiskLevel.Review,
            paths: new[] { @"%USERPROFILE%\Downloads" },
            what: "Files you downloaded, often including old installers and archives.",
            ifRemoved: "These are your files; only you can decide.",
            how: "Sort by size in File Explorer and remove installers you have already used. Analyze > Large Files can help."));

        // Returned as a List and exposed through Rules only as IReadOnlyList.
        return rules;
    }

    /// <summary>
    /// Builds one rule from named arguments. Command defaults to null and TargetsFiles to false
    /// unless a caller passes files: true. CanCleanInApp comes from an exact, ordinal lookup of the
    /// id, so "dev-npm" qualifies but "Dev-npm" would not.
    /// </summary>
    private static StorageInsightRule Rule(string id, string app, string title,
                                           InsightKind kind, RiskLevel risk,
                                           string[] paths, string what, string ifRemoved, string how,
                                           string? command = null, bool files = false)
        => new()
        {
            Id = id,
            AppName = app,
            Title = title,
            Kind = kind,
            Risk = risk,
            PathPatterns = paths,
            WhatItIs = what,
            IfRemoved = ifRemoved,
            HowToClear = how,
            Command = command,
            TargetsFiles = files,
            // Only rules whose target is recreated by its owner are safe to clear from the app.
            CanCleanInApp = CleanableRuleIds.Contains(id),
        };
}
