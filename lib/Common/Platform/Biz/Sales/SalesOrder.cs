using TorroZo.Restme.MongoDb;

namespace TorroZo.Common.Platform.Biz.Sales;

/// <summary>An order that a merchant took through one of its sales channels.</summary>
[DbCollection("sales_orders")]
public class SalesOrder
{
    public DbObjectId Id { get; set; }

    public DbObjectId OwnerMerchantId { get; set; }

    public string? OrderNumber { get; set; }

    public DbObjectId? SalesChannelId { get; set; }

    public DbObjectId? CustomerId { get; set; }

    public string? CustomerName { get; set; }

    public SalesOrderAddress? BillingAddress { get; set; }

    public SalesOrderAddress? ShippingAddress { get; set; }

    public OrderStatus OrderStatus { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }
}

/// <summary>A billing or shipping address of an order, with whom to contact there.</summary>
public class SalesOrderAddress
{
    public string? ContactEmail { get; set; }

    public string? ContactPhoneNumber { get; set; }
}

/// <summary>
/// What SearchAsync filters on, within the merchant's orders: each filter that is set narrows the
/// result; the text filters match a part of their field. ExpectTotalCount also counts every match.
/// </summary>
public class SalesOrderQuery
{
    public DbObjectId MerchantId { get; set; }

    public DbObjectId? SalesOrderId { get; set; }

    public string? OrderNumber { get; set; }

    public DbObjectId? CustomerId { get; set; }

    public string? CustomerName { get; set; }

    public string? CustomerContactEmail { get; set; }

    public string? CustomerContactPhoneNumber { get; set; }

    public DbObjectId? SalesChannelId { get; set; }

    public List<OrderStatus>? OrderStatuses { get; set; }

    public DateTime? CreatedOnUtcFrom { get; set; }

    public DateTime? CreatedOnUtcTo { get; set; }

    public bool? ExpectTotalCount { get; set; }
}

public class SalesOrderCollection : EntityCollection<SalesOrder>
{
}
