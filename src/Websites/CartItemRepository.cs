/*
 * Stores and queries shopping cart items in a MongoDB collection, and every read and delete here
 * is scoped by merchant. Most queries also filter by user and cart type. Queries chain Where
 * filters on DbCentre.CartItems, then list, fetch, count or delete the matches. CreateAsync
 * assigns the identity and timestamp before inserting, and UpdateAsync writes a whole item back.
 * FindExistingItemAsync matches on product plus variant, so a caller can check for an existing
 * line before choosing between CreateAsync and UpdateAsync.
 */
using TorroZo.Common.Platform.Websites;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Websites;

public class CartItemRepository : PlatformDbRepository
{
    public CartItemRepository(PlatformDb dbCentre, TorroZo.Common.Infrastructure.IAppConfig appConfig) 
        : base(dbCentre, appConfig)
    {
    }
    
    // Get all cart items for a user
    public async Task<List<CartItem>> GetByUserIdAsync(DbObjectId userId, DbObjectId merchantId, TorroZo.Common.Platform.Websites.CartType cartType = TorroZo.Common.Platform.Websites.CartType.Shopping)
    {
        var collection = DbCentre.CartItems
            .Where(c =>  c.UserId == userId && c.MerchantId == merchantId 
                                                         && c.CartType == cartType);
        // Newest first, using the AddedOnUtc value that CreateAsync stamps.
        return await collection.OrderByDescending(c => c.AddedOnUtc).ToListAsync();
    }
    
    // Get specific cart item
    public async Task<CartItem?> GetByIdAsync(DbObjectId cartItemId, DbObjectId merchantId)
    {
        // A null or empty id returns null without touching the database.
        if(cartItemId.IsNullOrEmpty()) return null;
        var collection = DbCentre.CartItems
            .Where(c => c.Id == cartItemId && c.MerchantId == merchantId);
        return await collection.FetchAsync();
    }
    
    // Find existing item by product and variant
    public async Task<CartItem?> FindExistingItemAsync(
        DbObjectId userId, 
        DbObjectId merchantId,
        DbObjectId productId, 
        DbObjectId? variantId,
        TorroZo.Common.Platform.Websites.CartType cartType = TorroZo.Common.Platform.Websites.CartType.Shopping)
    {
        var collection = DbCentre.CartItems
            .Where(c => c.UserId == userId &&
                            c.MerchantId == merchantId &&
                            c.ProductId == productId &&
                            c.CartType == cartType);
        // A supplied, non-empty variant id must match exactly.
        if (variantId != null && !variantId.Value.IsNullOrEmpty())
        {
            collection = collection.Where(c => c.ProductVariantId == variantId);
        }
        else
        {
            // With no variant given, items stored with either a null or an empty variant id both
            // count as a match, so those two forms behave the same. An item saved with a real
            // variant never matches here.
            collection = collection.Where(c => c.ProductVariantId == null ||
                                               c.ProductVariantId == DbObjectId.Empty);
        }

        return await collection.FetchAsync();
    }
    
    // Add new item to cart
    public async Task<CartItem> CreateAsync(CartItem cartItem)
    {
        // Overwrites any Id and AddedOnUtc already set on the passed object, so inserting the same
        // instance twice creates two documents with different ids.
        cartItem.Id = DbObjectId.NewId();
        cartItem.AddedOnUtc = DateTime.UtcNow;
        await DbCentre.GetCollection<CartItem>().InsertOneAsync(cartItem);
        return cartItem;
    }
    
    // Update cart item
    public async Task<CartItem> UpdateAsync(CartItem cartItem)
    {
        // Replaces the stored document with the whole object, and AddedOnUtc is not refreshed.
        await DbCentre.CartItems.ReplaceAsync(cartItem);
        return cartItem;
    }
    
    // Remove item from cart
    public async Task<bool> DeleteAsync(DbObjectId cartItemId, DbObjectId merchantId)
    {
        var collection = DbCentre.CartItems
            .Where(c => c.Id == cartItemId && c.MerchantId == merchantId);
        
        var result = await collection.DeleteOneAsync();
        // Returns false when nothing matched, for example an id that was already deleted or
        // belongs to another merchant.
        return result.DeletedCount > 0;
    }
    
    // Clear entire cart
    public async Task<bool> ClearCartAsync(DbObjectId userId, DbObjectId merchantId, TorroZo.Common.Platform.Websites.CartType cartType = TorroZo.Common.Platform.Websites.CartType.Shopping)
    {
        var result = await DbCentre.CartItems
            .Where(c => c.UserId == userId && c.MerchantId == merchantId 
                                                        && c.CartType == cartType)
            .DeleteManyAsync();
        // An already-empty cart also gives false, so false does not signal an error.
        return result.DeletedCount > 0;
    }   
    
    // Get cart items count
    public async Task<int> GetCartItemCountAsync(DbObjectId userId, DbObjectId merchantId, TorroZo.Common.Platform.Websites.CartType cartType = TorroZo.Common.Platform.Websites.CartType.Shopping)
    {
        var count = await DbCentre.CartItems
            .Where(c => c.UserId == userId && c.MerchantId == merchantId
                                                        && c.CartType == cartType)
            .CountAsync();
        // Counts item documents, not any quantity inside them.
        return (int)count;
    }
}
