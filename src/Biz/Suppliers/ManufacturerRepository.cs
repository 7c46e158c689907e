/*
 * Reads and writes manufacturer records in DbCentre.Manufacturers and keeps deletion soft: records
 * are marked Deleted, not removed. Every read here filters to Active status, so a deleted
 * manufacturer drops out of listing, lookup and search. DeleteAsync builds on GetByIdAsync, so it
 * only acts on active records.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Biz.Suppliers;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Biz.Suppliers;

public class ManufacturerRepository : PlatformDbRepository
{
    public ManufacturerRepository(PlatformDb dbCentre, IAppConfig appConfig) : base(dbCentre, appConfig)
    {
    }

    /// <summary>
    /// Get all active manufacturers
    /// </summary>
    public async Task<ManufacturerCollection> GetManufacturersAsync()
    {
        return await DbCentre.Manufacturers
            .Where(m => m.Status == EntityStatus.Active)
            .OrderBy(m => m.Name)
            .FetchAsync<Manufacturer, ManufacturerCollection>();
    }

    /// <summary>
    /// Get manufacturer by ID
    /// </summary>
    public async Task<Manufacturer> GetByIdAsync(DbObjectId manufacturerId)
    {
        return await DbCentre.Manufacturers
            .Where(m => m.Id == manufacturerId && m.Status == EntityStatus.Active)
            .FetchAsync();
    }

    /// <summary>
    /// Create a new manufacturer
    /// </summary>
    public async Task<Manufacturer> CreateAsync(Manufacturer manufacturer)
    {
        // A caller-supplied Id is kept and an empty one gets a fresh id. Status is forced to
        // Active whatever the caller set, so the new record is visible to the reads.
        if (manufacturer.Id.IsNullOrEmpty())
            manufacturer.Id = DbObjectId.NewId();
        manufacturer.Status = EntityStatus.Active;
        await DbCentre.Manufacturers.ReplaceAsync(manufacturer, true);
        return manufacturer;
    }

    /// <summary>
    /// Update an existing manufacturer
    /// </summary>
    public async Task<Manufacturer> UpdateAsync(Manufacturer manufacturer)
    {
        // Stores the record as given, Status included; unlike CreateAsync it assigns no id and
        // resets no status.
        await DbCentre.Manufacturers.ReplaceAsync(manufacturer);
        return manufacturer;
    }

    /// <summary>
    /// Delete (soft delete) a manufacturer
    /// </summary>
    public async Task<bool> DeleteAsync(DbObjectId manufacturerId)
    {
        // Because GetByIdAsync filters to active records, both a missing and an already deleted
        // manufacturer return false.
        var manufacturer = await GetByIdAsync(manufacturerId);
        if (manufacturer == null)
            return false;

        manufacturer.Status = EntityStatus.Deleted;
        await DbCentre.Manufacturers.ReplaceAsync(manufacturer);
        return true;
    }

    /// <summary>
    /// Search manufacturers
    /// </summary>
    public async Task<List<Manufacturer>> SearchAsync(string searchTerm = null, string countryCode = null, int skip = 0, int limit = 20)
    {
        var query = DbCentre.Manufacturers
            .Where(m => m.Status == EntityStatus.Active);

        // Blank or whitespace-only filters are skipped, so a call with no arguments returns the
        // first 20 active manufacturers by name.
        if (!string.IsNullOrWhiteSpace(searchTerm))
        {
            // Description and OriginCountry are null-checked first, so records without them simply
            // don't match.
            query = query.Where(m => m.Name.Contains(searchTerm) || 
                                    m.FullName.Contains(searchTerm) || 
                                    (m.Description != null && m.Description.Contains(searchTerm)));
        }

        if (!string.IsNullOrWhiteSpace(countryCode))
        {
            query = query.Where(m => m.OriginCountry != null && m.OriginCountry.TwoLetterIsoCode == countryCode);
        }

        // Paging follows name order: skip 40 with limit 20 returns matches 41 to 60. A null result
        // becomes an empty list.
        return await query
            .OrderBy(m => m.Name)
            .Skip(skip)
            .Take(limit)
            .ToListAsync() ?? new List<Manufacturer>();
    }
}
