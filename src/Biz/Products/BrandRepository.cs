/*
 * Reads and writes brand tags in the platform database's Brands collection. List queries return
 * only VerifiedAndActive brands, while lookups by id or name ignore status. String ids are parsed
 * to DbObjectId before querying, and writes return the same tag instance they were given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Driver;
using TorroZo;
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Biz.Products;
using TorroZo.Common.Platform.Directory;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Biz.Products;

public class BrandRepository : PlatformDbRepository
{
    public BrandRepository(PlatformDb dbCentre, IAppConfig appConfig)
        : base(dbCentre, appConfig)
    {
    }

    public async Task<TagCollection<BrandData>> GetBrandsAsync()
    {
        var brands = await DbCentre.Brands
            .Where(b => b.Status == EntityStatus.VerifiedAndActive)
            .OrderBy(b => b.Name)
            .ToListAsync();

        var result = new TagCollection<BrandData>();
        result.AddRange(brands);
        return result;
    }

    public async Task<Tag<BrandData>> GetBrandAsync(string id)
    {
        // An unparsable id yields null, the same result as an id with no matching brand.
        if (!DbObjectId.TryParse(id, out var brandId))
            return null;
        return await DbCentre.Brands.Where(c => c.Id == brandId)
            .FirstOrDefaultAsync();
    }


    public async Task<Tag<BrandData>> GetBrandByNameAsync(string name)
    {
        // Matches the name exactly; if several brands share it, only the first found is returned.
        return await DbCentre.Brands
            .Where(b => b.Name == name)
            .FirstOrDefaultAsync();
    }

    public async Task<List<Tag<BrandData>>> GetBrandsByManufacturerAsync(string manufacturerId)
    {
        if (!DbObjectId.TryParse(manufacturerId, out var mfgId))
        {
            // Unlike GetBrandAsync, a malformed id here throws instead of returning an empty
            // result.
            throw new ArgumentException("Invalid manufacturer ID format");
        }

        return await DbCentre.Brands
            .Where(b => b.TagData != null && b.TagData.ManufacturerId == mfgId && b.Status == EntityStatus.VerifiedAndActive)
            .ToListAsync();
    }

    public async Task<Tag<BrandData>> CreateAsync(Tag<BrandData> brand)
    {
        await DbCentre.GetCollection<Tag<BrandData>>()
            .InsertOneAsync(brand);
        return brand;
    }

    public async Task<Tag<BrandData>> UpdateAsync(Tag<BrandData> brand)
    {
        await DbCentre.GetCollection<Tag<BrandData>>()
            .ReplaceOneAsync(b => b.Id == brand.Id, brand);
        return brand;
    }
}
