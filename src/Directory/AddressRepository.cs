/*
 * Reads and writes address documents in the platform database, with most lookups scoped to one
 * merchant. Lookups by contact, customer or purpose return lists ordered newest first by creation
 * time. CreateAsync assigns a fresh id and UTC timestamp before storing, while SaveAsync stores an
 * address under its existing id. An empty id makes a method return null, an empty list or false
 * without querying the database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using MongoDB.Driver;
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Directory;

using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Directory;

public class AddressRepository(PlatformDb dbCentre, IAppConfig appConfig) : PlatformDbRepository(dbCentre, appConfig)
{
    public async Task<Address?> GetByIdAsync(DbObjectId addressId)
    {
        // Unlike the list lookups, this filters by id alone, so it finds an address under any
        // merchant.
        if (addressId.IsNullOrEmpty()) return null;
        return await DbCentre.Addresses.Where(a => a.Id == addressId).FetchAsync();
    }

    public async Task<List<Address>> GetByContactIdAsync(DbObjectId contactId, DbObjectId merchantId)
    {
        if (contactId.IsNullOrEmpty() || merchantId.IsNullOrEmpty()) return new List<Address>();
        return await DbCentre.Addresses
            .Where(a => a.OwnerContactId == contactId && a.OwnerMerchantId == merchantId)
            .OrderByDescending(a => a.CreatedOnUtc)
            .ToListAsync();
    }

    public async Task<List<Address>> GetByCustomerIdAsync(DbObjectId customerId, DbObjectId merchantId)
    {
        if (customerId.IsNullOrEmpty() || merchantId.IsNullOrEmpty()) return new List<Address>();
        return await DbCentre.Addresses
            .Where(a => a.OwnerCustomerId == customerId && a.OwnerMerchantId == merchantId)
            .OrderByDescending(a => a.CreatedOnUtc)
            .ToListAsync();
    }

    public async Task<List<Address>> GetByPurposeAsync(DbObjectId ownerId, AddressPurpose purpose,
        DbObjectId merchantId)
    {
        if (ownerId.IsNullOrEmpty() || merchantId.IsNullOrEmpty()) return new List<Address>();
        return await DbCentre.Addresses
            .Where(a => a.OwnerMerchantId == merchantId
                        && a.AddressPurpose == purpose)
            .Where(a => a.OwnerContactId == ownerId || a.OwnerCustomerId == ownerId)
            .OrderByDescending(a => a.CreatedOnUtc)
            .ToListAsync();
    }

    public async Task<Address?> CreateAsync(Address address)
    {
        if (address == null) return null;
        // Any id the caller already set is replaced, so each call produces a new document rather
        // than overwriting an existing one.
        address.Id = DbObjectId.NewId();
        address.CreatedOnUtc = DateTime.UtcNow;
        await DbCentre.Addresses.ReplaceAsync(address, true);
        return address;
    }

    public async Task<Address?> SaveAsync(Address address)
    {
        // An address without an id is refused here, so new addresses must go through CreateAsync
        // first.
        if (address == null || address.Id.IsNullOrEmpty()) return null;
        await DbCentre.Addresses.ReplaceAsync(address, true);
        return address;
    }

    public async Task<bool> DeleteAsync(DbObjectId addressId)
    {
        if (addressId.IsNullOrEmpty()) return false;
        var result = await DbCentre.Addresses.Where(a => a.Id == addressId).DeleteAsync();
        // A missing id and an already deleted address both give false.
        return result.DeletedCount > 0;
    }

    public async Task<bool> ExistsAsync(DbObjectId addressId, DbObjectId merchantId)
    {
        // Also false when the address exists but belongs to another merchant.
        if (addressId.IsNullOrEmpty() || merchantId.IsNullOrEmpty()) return false;
        return await DbCentre.Addresses
            .Where(a => a.Id == addressId && a.OwnerMerchantId == merchantId)
            .AnyAsync();
    }
}
