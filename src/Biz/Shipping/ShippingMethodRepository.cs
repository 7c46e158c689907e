/*
 * Reads shipping methods from the platform database, optionally limited to one merchant, sorts
 * them by name and returns one page as a ShippingMethodCollection.
 */
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Biz.Shipping;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Biz.Shipping;

public class ShippingMethodRepository : PlatformDbRepository
{
    public ShippingMethodRepository(PlatformDb dbCentre, IAppConfig appConfig) : base(dbCentre, appConfig)
    {
    }
    
    public async Task<ShippingMethodCollection> GetShippingMethodsAsync(ShippingMethodQuery shippingMethodQuery)
    {
        var shippingMethods = DbCentre.ShippingMethods;
        if (shippingMethodQuery.OwnerMerchantId.IsNotNullOrEmpty())
            shippingMethods = shippingMethods.Where(sm => sm.OwnerMerchantId == shippingMethodQuery.OwnerMerchantId);
        
        // An empty or missing sort defaults to ascending name, so paging always runs over a stable
        // order.
        var sortColumn = shippingMethodQuery.Sort.IsNullOrEmpty() ? "name asc" : shippingMethodQuery.Sort;
        var sortBy = sortColumn?.Split(' ')[0];
        // Direction matches "desc" anywhere in the string, so "name desc" and "name descending"
        // both sort descending.
        var sortDescending = sortColumn?.Contains("desc") == true;
        // Any other sort column falls back to ascending name.
        if (sortBy == "name")
            shippingMethods = sortDescending ? shippingMethods.OrderByDescending(sm => sm.Name) : shippingMethods.OrderBy(sm => sm.Name);
        else
            shippingMethods = shippingMethods.OrderBy(sm => sm.Name);
        
        // PageIndex is zero-based: PageIndex 2 with PageSize 20 skips 40 items and takes the next
        // 20.
        var methods = await shippingMethods
                            .Skip(shippingMethodQuery.PageIndex * shippingMethodQuery.PageSize)
                            .Take(shippingMethodQuery.PageSize).ToListAsync();
        
        var response = new ShippingMethodCollection();
        response.AddRange(methods);
        return response;
    }
}
