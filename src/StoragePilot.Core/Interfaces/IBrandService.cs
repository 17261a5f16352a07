using System;
using StoragePilot.Core.Branding;

namespace StoragePilot.Core.Interfaces
{
    /// <summary>
    /// Contracts for accessing active branding properties dynamically without hardcoding.
    /// </summary>
    public interface IBrandService
    {
        /// <summary>
        /// Gets the current active brand model.
        /// </summary>
        ApplicationBrand CurrentBrand { get; }

        /// <summary>
        /// Occurs when branding details are modified (e.g. during runtime configuration update).
        /// </summary>
        event EventHandler<ApplicationBrand> BrandChanged;

        /// <summary>
        /// Replaces the current active brand and triggers brand-changed notifications.
        /// </summary>
        void UpdateBrand(ApplicationBrand brand);
    }
}
