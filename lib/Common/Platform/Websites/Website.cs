namespace TorroZo.Common.Platform.Websites;

/// <summary>A merchant's site, found by its default domain; only Alive sites are read.</summary>
public class Website
{
    public DbObjectId Id { get; set; }

    public DbObjectId OwnerMerchantId { get; set; }

    public string? Name { get; set; }

    public WebsiteDomain? DefaultDomain { get; set; }

    public EntityStatus Status { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }
}

/// <summary>A domain a site answers on; RootDomainName is kept lowercase ("shop.example").</summary>
public class WebsiteDomain
{
    public string? RootDomainName { get; set; }
}
