namespace TorroZo.Common.Platform.Payments;

/// <summary>A way a merchant takes payments (a provider and its settings).</summary>
public class PaymentSolution
{
    public DbObjectId Id { get; set; }

    public DbObjectId? OwnerMerchantId { get; set; }

    public string? Name { get; set; }

    public string? Provider { get; set; }

    public bool IsActive { get; set; }
}

/// <summary>A page (PageIndex from zero) of payment solutions, of one merchant when set; sorts by id.</summary>
public class PaymentSolutionQuery : EntityQuery
{
    public DbObjectId? OwnerMerchantId { get; set; }
}

public class PaymentSolutionCollection : EntityCollection<PaymentSolution>
{
}
