using TorroZo.Restme.MongoDb;

namespace TorroZo.Common.Platform.Biz.Customers;

/// <summary>What a customer group adds to its Tag; the groups are kept in their own collection.</summary>
[DbCollection("customer_groups")]
public class CustomerGroupData
{
}
