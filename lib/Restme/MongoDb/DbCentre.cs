using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Biz.Campaigns;
using TorroZo.Common.Platform.Biz.Marketing;
using TorroZo.Common.Platform.Biz.Subscriptions;
using TorroZo.Common.Platform.Communications;
using TorroZo.Common.Platform.Directory;
using TorroZo.Common.Platform.Documents;
using TorroZo.Common.Platform.Old.Storage;
using TorroZo.Common.Platform.Payments;
using TorroZo.Common.Platform.Security;
using TorroZo.Common.Platform.Storage;
using TorroZo.Common.Platform.Websites;
using TorroZo.Common.Platform.Workflows;
using SystemSetting = TorroZo.Common.Platform.System.SystemSetting;

namespace TorroZo.Restme.MongoDb;

/// <summary>The platform database's named sets of entities, each a query over its own collection.</summary>
public class DbCentre(IAppConfig appConfig) : MongoDbCentre(appConfig)
{
    public IMongoQuery<Address> Addresses => GetQuery<Address>();

    public IMongoQuery<Country> Countries => GetQuery<Country>();

    public IMongoQuery<Currency> Currencies => GetQuery<Currency>();

    public IMongoQuery<Language> Languages => GetQuery<Language>();

    // Shipping (issue 6)
    public IMongoQuery<TorroZo.Biz.Shipping.ShippingMethod> ShippingMethods => GetQuery<TorroZo.Biz.Shipping.ShippingMethod>();

    // Product feeds (issue 10)
    public IMongoQuery<Common.Platform.ProductFeeds.ProductFeed> ProductFeeds => GetQuery<Common.Platform.ProductFeeds.ProductFeed>();

    public IMongoQuery<Common.Platform.ProductFeeds.MerchantProductFeed> MerchantProductFeeds => GetQuery<Common.Platform.ProductFeeds.MerchantProductFeed>();

    public IMongoQuery<Common.Platform.ProductFeeds.ProductFeedProduct> ProductFeedProducts => GetQuery<Common.Platform.ProductFeeds.ProductFeedProduct>();

    public IMongoQuery<Common.Platform.ProductFeeds.ProductFeedSync> ProductFeedSyncs => GetQuery<Common.Platform.ProductFeeds.ProductFeedSync>();

    public IMongoQuery<Data.Platform.ProductFeeds.Taxonomy.PlatformTaxonomyData> PlatformTaxonomies => GetQuery<Data.Platform.ProductFeeds.Taxonomy.PlatformTaxonomyData>();

    // Marketing, campaigns, subscriptions, communications (issue 7)
    public IMongoQuery<ABTest> ABTests => GetQuery<ABTest>();

    public IMongoQuery<Promotion> Promotions => GetQuery<Promotion>();

    public IMongoQuery<PromotionUsage> PromotionUsages => GetQuery<PromotionUsage>();

    public IMongoQuery<CampaignAnalytics> CampaignAnalytics => GetQuery<CampaignAnalytics>();

    public IMongoQuery<CustomerSegment> CustomerSegments => GetQuery<CustomerSegment>();

    public IMongoQuery<EmailTemplate> EmailTemplates => GetQuery<EmailTemplate>();

    public IMongoQuery<LeadScore> LeadScores => GetQuery<LeadScore>();

    public IMongoQuery<LeadScoringRule> LeadScoringRules => GetQuery<LeadScoringRule>();

    public IMongoQuery<LeadNurturingCampaign> LeadNurturingCampaigns => GetQuery<LeadNurturingCampaign>();

    public IMongoQuery<MarketingAutomation> MarketingAutomations => GetQuery<MarketingAutomation>();

    public IMongoQuery<SocialMediaPost> SocialMediaPosts => GetQuery<SocialMediaPost>();

    public IMongoQuery<SocialMediaAccount> SocialMediaAccounts => GetQuery<SocialMediaAccount>();

    public IMongoQuery<Subscription> Subscriptions => GetQuery<Subscription>();

    public IMongoQuery<SubscriptionBillingRecord> SubscriptionBillingHistory => GetQuery<SubscriptionBillingRecord>();

    public IMongoQuery<SubscriptionChangeRequest> SubscriptionChangeRequests => GetQuery<SubscriptionChangeRequest>();

    public IMongoQuery<EmailAccount> EmailAccounts => GetQuery<EmailAccount>();

    // Accounts (issue 3)
    public IMongoQuery<TorroZo.Common.Platform.Security.AuthCredentials> AuthCredentials
        => GetQuery<TorroZo.Common.Platform.Security.AuthCredentials>();

    public IMongoQuery<TorroZo.Common.Platform.Accounts.Contact> Contacts => GetQuery<TorroZo.Common.Platform.Accounts.Contact>();

    public IMongoQuery<TorroZo.Common.Platform.Biz.Customers.Customer> Customers
        => GetQuery<TorroZo.Common.Platform.Biz.Customers.Customer>();

    public IMongoQuery<Tag<TorroZo.Common.Platform.Biz.Customers.CustomerGroupData>> CustomerGroups
        => GetQuery<Tag<TorroZo.Common.Platform.Biz.Customers.CustomerGroupData>>();

    public IMongoQuery<TorroZo.Common.Platform.Accounts.Merchant> Merchants => GetQuery<TorroZo.Common.Platform.Accounts.Merchant>();

    public IMongoQuery<TorroZo.Common.Platform.Accounts.SocialIdentity> SocialIdentities
        => GetQuery<TorroZo.Common.Platform.Accounts.SocialIdentity>();

    // Platform services: security, websites, documents, workflows, storage, settings (issue 11)
    public IMongoQuery<Permission> Permissions => GetQuery<Permission>();

    public IMongoQuery<PermissionGroup> PermissionGroups => GetQuery<PermissionGroup>();

    public IMongoQuery<RolePermissionTemplate> RolePermissionTemplates => GetQuery<RolePermissionTemplate>();

    public IMongoQuery<PermissionAuditLog> PermissionAuditLogs => GetQuery<PermissionAuditLog>();

    public IMongoQuery<DataProtectionAuditLog> DataProtectionAuditLogs => GetQuery<DataProtectionAuditLog>();

    public IMongoQuery<StaffImpersonationPermission> StaffImpersonationPermissions => GetQuery<StaffImpersonationPermission>();

    public IMongoQuery<AppClient> AppClients => GetQuery<AppClient>();

    public IMongoQuery<Website> Sites => GetQuery<Website>();

    public IMongoQuery<SiteContent> SiteContents => GetQuery<SiteContent>();

    public IMongoQuery<Permalink> Permalinks => GetQuery<Permalink>();

    public IMongoQuery<Banner> Banners => GetQuery<Banner>();

    public IMongoQuery<CartItem> CartItems => GetQuery<CartItem>();

    public IMongoQuery<WebsiteTheme> SiteThemes => GetQuery<WebsiteTheme>();

    public IMongoQuery<DocumentTemplate> DocumentTemplates => GetQuery<DocumentTemplate>();

    public IMongoQuery<PdfGenerationResult> PdfGenerationResults => GetQuery<PdfGenerationResult>();

    public IMongoQuery<WorkflowDefinition> WorkflowDefinitions => GetQuery<WorkflowDefinition>();

    public IMongoQuery<WorkflowInstance> WorkflowInstances => GetQuery<WorkflowInstance>();

    public IMongoQuery<FileItem> FileItems => GetQuery<FileItem>();

    public IMongoQuery<LegacyFileItem> LegacyFileItems => GetQuery<LegacyFileItem>();

    public IMongoQuery<SystemSetting> SystemSettings => GetQuery<SystemSetting>();

    public IMongoQuery<PaymentSolution> PaymentSolutions => GetQuery<PaymentSolution>();

    // OmniChannel: TalvoRo accounts and usage events (issue 8)
    public IMongoQuery<TorroZo.Common.Platform.OmniChannel.TalvoRoAccount> TalvoRoAccounts
        => GetQuery<TorroZo.Common.Platform.OmniChannel.TalvoRoAccount>();

    public IMongoQuery<TorroZo.Common.Platform.OmniChannel.TalvoRoUsageEvent> TalvoRoUsageEvents
        => GetQuery<TorroZo.Common.Platform.OmniChannel.TalvoRoUsageEvent>();

    // Catalog and stock (issue 4)
    public IMongoQuery<TorroZo.Biz.Products.Product> Products => GetQuery<TorroZo.Biz.Products.Product>();

    public IMongoQuery<Tag<Common.Platform.Biz.Products.BrandData>> Brands => GetQuery<Tag<Common.Platform.Biz.Products.BrandData>>();

    public IMongoQuery<Tag<Common.Platform.Biz.Products.ProductTagData>> ProductTags
        => GetQuery<Tag<Common.Platform.Biz.Products.ProductTagData>>();

    public IMongoQuery<Common.Platform.Biz.Products.Price> Prices => GetQuery<Common.Platform.Biz.Products.Price>();

    public IMongoQuery<Common.Platform.Biz.Products.ProductTierPrice> ProductTierPrices
        => GetQuery<Common.Platform.Biz.Products.ProductTierPrice>();

    public IMongoQuery<Common.Platform.Biz.Products.ProductPerformance> ProductPerformances
        => GetQuery<Common.Platform.Biz.Products.ProductPerformance>();

    public IMongoQuery<Common.Platform.Biz.Suppliers.Manufacturer> Manufacturers => GetQuery<Common.Platform.Biz.Suppliers.Manufacturer>();

    public IMongoQuery<Common.Platform.Biz.Inventory.ProductStock> ProductStock => GetQuery<Common.Platform.Biz.Inventory.ProductStock>();

    public IMongoQuery<Common.Platform.Biz.Inventory.ProductStockOperationLog> ProductStockOperationLogs
        => GetQuery<Common.Platform.Biz.Inventory.ProductStockOperationLog>();

    // Commerce: sales and search (issue 5)
    public IMongoQuery<TorroZo.Common.Platform.Biz.Sales.SalesChannel> SalesChannels => GetQuery<TorroZo.Common.Platform.Biz.Sales.SalesChannel>();

    public IMongoQuery<TorroZo.Common.Platform.Biz.Sales.SalesOrder> SalesOrders => GetQuery<TorroZo.Common.Platform.Biz.Sales.SalesOrder>();

    public IMongoQuery<TorroZo.Common.Platform.Biz.Search.SearchHistory> SearchHistory => GetQuery<TorroZo.Common.Platform.Biz.Search.SearchHistory>();

    public IMongoQuery<TorroZo.Common.Platform.Biz.Search.SearchSuggestion> SearchSuggestions
        => GetQuery<TorroZo.Common.Platform.Biz.Search.SearchSuggestion>();

    public IMongoQuery<TorroZo.Common.Platform.Biz.Search.TrendingSearch> TrendingSearches
        => GetQuery<TorroZo.Common.Platform.Biz.Search.TrendingSearch>();

    // OmniChannel: sales channels, stock allocation, shipping providers (issue 9)
    public IMongoQuery<TorroZo.Common.Platform.Biz.Sales.SalesChannel> EnhancedSalesChannels
        => GetQuery<TorroZo.Common.Platform.Biz.Sales.SalesChannel>();

    public IMongoQuery<TorroZo.Common.Platform.OmniChannel.SalesChannelStockAllocation> SalesChannelStockAllocations
        => GetQuery<TorroZo.Common.Platform.OmniChannel.SalesChannelStockAllocation>();

    public IMongoQuery<TorroZo.Common.Platform.OmniChannel.ShippingProvider> ShippingProviders
        => GetQuery<TorroZo.Common.Platform.OmniChannel.ShippingProvider>();

    public IMongoQuery<TorroZo.Common.Platform.OmniChannel.MerchantShippingProvider> MerchantShippingProviders
        => GetQuery<TorroZo.Common.Platform.OmniChannel.MerchantShippingProvider>();
}
