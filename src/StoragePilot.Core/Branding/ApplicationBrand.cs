using System;

namespace StoragePilot.Core.Branding
{
    /// <summary>
    /// Holds dynamic application branding details read from configuration to eliminate hardcoded strings.
    /// </summary>
    public record ApplicationBrand
    {
        /// <summary>Full software product name.</summary>
        public string ProductName { get; init; } = "StoragePilot";

        /// <summary>Abbreviated product handle or short name.</summary>
        public string ShortName { get; init; } = "Pilot";

        /// <summary>Marketing slogan or core value proposition.</summary>
        public string Tagline { get; init; } = "Storage intelligence & safe cleanup";

        /// <summary>Developer entity or publisher.</summary>
        public string CompanyName { get; init; } = "ObvoTec Studios";

        /// <summary>Formatted release version string.</summary>
        public string Version { get; init; } = "1.0.0.0";

        /// <summary>Software license tier or plan.</summary>
        public string Edition { get; init; } = "Community Edition";

        /// <summary>Legal copyright footer text.</summary>
        public string Copyright { get; init; } = $"Copyright © {DateTime.UtcNow.Year} ObvoTec Studios. All rights reserved.";

        /// <summary>URL of official product landing page.</summary>
        public string WebsiteUrl { get; init; } = "https://storagepilot.example";

        /// <summary>URL of technical support portal.</summary>
        public string SupportUrl { get; init; } = "https://storagepilot.example/support";

        /// <summary>URL of user/developer documentation.</summary>
        public string DocumentationUrl { get; init; } = "https://storagepilot.example/docs";

        /// <summary>URL of privacy commitment page.</summary>
        public string PrivacyPolicyUrl { get; init; } = "https://storagepilot.example/privacy";

        /// <summary>URL of service usage terms.</summary>
        public string TermsOfServiceUrl { get; init; } = "https://storagepilot.example/terms";

        /// <summary>URL of end-user license agreement (EULA).</summary>
        public string LicenseAgreementUrl { get; init; } = "https://storagepilot.example/eula";

        /// <summary>Name of isolated user application data folder.</summary>
        public string LocalStorageFolderName { get; init; } = "StoragePilot";

        /// <summary>SQLite database file name.</summary>
        public string DatabaseFileName { get; init; } = "storagepilot.db";

        /// <summary>
        /// Generates a customized title string for application windows.
        /// </summary>
        public string GetWindowTitle(string? contextTitle = null)
        {
            // Null, empty and whitespace-only titles all count as no context, so a blank page
            // title never yields a title that starts with the separator.
            if (string.IsNullOrWhiteSpace(contextTitle))
            {
                // Without a context the tagline takes the second slot; with the default brand this
                // gives "StoragePilot — Storage intelligence & safe cleanup".
                return $"{ProductName} — {Tagline}";
            }
            // The context comes first and the product name second; e.g. "Settings" with the
            // default brand gives "Settings — StoragePilot". Whitespace around a non-blank
            // contextTitle is kept as passed.
            return $"{contextTitle} — {ProductName}";
        }

        /// <summary>
        /// Default branding definition for fallback or design-time views.
        /// </summary>
        public static ApplicationBrand Default => new();
    }
}
