namespace TorroZo.Common.Platform.Websites;

/// <summary>One line of a user's cart (or wish list) at a merchant's site.</summary>
public class CartItem
{
    public DbObjectId Id { get; set; }

    public DbObjectId? UserId { get; set; }

    public DbObjectId? MerchantId { get; set; }

    public CartType CartType { get; set; }

    public DbObjectId? ProductId { get; set; }

    public DbObjectId? ProductVariantId { get; set; }

    public int Quantity { get; set; }

    public DateTime AddedOnUtc { get; set; }
}

public enum CartType
{
    Shopping,
    Wishlist
}
