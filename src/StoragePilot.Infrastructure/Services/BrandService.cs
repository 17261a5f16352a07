/*
 * Holds the current application brand behind a lock and raises BrandChanged after each update. The
 * lock guards only the field, and the event is raised outside the lock, so handlers run on the
 * updating thread without holding it.
 */
using System;
using StoragePilot.Core.Branding;
using StoragePilot.Core.Interfaces;

namespace StoragePilot.Infrastructure.Services;

public class BrandService : IBrandService
{
    private readonly object _lock = new();
    private ApplicationBrand _currentBrand = ApplicationBrand.Default;

    public ApplicationBrand CurrentBrand
    {
        get { lock (_lock) { return _currentBrand; } }
    }

    public event EventHandler<ApplicationBrand>? BrandChanged;

    public void UpdateBrand(ApplicationBrand brand)
    {
        ArgumentNullException.ThrowIfNull(brand);
        lock (_lock)
        {
            _currentBrand = brand;
        }
        BrandChanged?.Invoke(this, brand);
    }
}
