/*
 * Exposes the platform database's entity sets as properties. Each is an expression-bodied getter
 * that hands one entity type to GetQuery, so every read of a property calls GetQuery again and
 * returns an IMongoQuery over that type. Repositories reach these sets through the DbCentre that
 * DataRepository holds, and they narrow with Where, which returns a new query, so narrowing one
 * caller's query leaves the property as it was. None of the properties adds a Where of its own.
 * SalesChannels and EnhancedSalesChannels both pass the same type, SalesChannel.
 */
using TorroZo.Biz.Products;
using TorroZo.Biz.Shipping;
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Accounts;
using TorroZo.Common.Platform.Biz.Campaigns;
using TorroZo.Common.Platform.Biz.Customers;
using TorroZo.Common.Platform.Biz.Inventory;
using TorroZo.Common.Platform.Biz.Marketing;
using TorroZo.Common.Platform.Biz.Products;
using TorroZo.Common.Platform.Biz.Sales;
using TorroZo.Common.Platform.Biz.Search;
using TorroZo.Common.Platform.Biz.Subscriptions;
using TorroZo.Common.Platform.Biz.Suppliers;
using TorroZo.Common.Platform.Communications;
using TorroZo.Common.Platform.Directory;
using TorroZo.Common.Platform.Documents;
using TorroZo.Common.Platform.Old.Storage;
using TorroZo.Common.Platform.OmniChannel;
using TorroZo.Common.Platform.Payments;
using TorroZo.Common.Platform.ProductFeeds;
using TorroZo.Common.Platform.Security;
using TorroZo.Common.Platform.Storage;
using TorroZo.Common.Platform.Websites;
using TorroZo.Common.Platform.Workflows;
using TorroZo.Data.Platform.ProductFeeds.Taxonomy;
using SystemSetting = TorroZo.Common.Platform.System.SystemSetting;

namespace TorroZo.Restme.MongoDb;

/// <summary>The platform database's named sets of entities, each a query over its own collection.</summary>
public class DbCentre(IAppConfig appConfig) : MongoDbCentre(appConfig)
{
    // Directory
    public IMongoQuery<Address> Addresses => GetQuery<Address>();
    public IMongoQuery<Country> Countries => GetQuery<Country>();
    public IMongoQuery<Currency> Currencies => GetQuery<Currency>();
    public IMongoQuery<Language> Languages => GetQuery<Language>();

    // Shipping
    public IMongoQuery<ShippingMethod> ShippingMethods => GetQuery<ShippingMethod>();

    // Product feeds
    public IMongoQuery<ProductFeed> ProductFeeds => GetQuery<ProductFeed>();
    public IMongoQuery<MerchantProductFeed> MerchantProductFeeds => GetQuery<MerchantProductFeed>();
    public IMongoQuery<ProductFeedProduct> ProductFeedProducts => GetQuery<ProductFeedProduct>();
    public IMongoQuery<ProductFeedSync> ProductFeedSyncs => GetQuery<ProductFeedSync>();
    public IMongoQuery<PlatformTaxonomyData> PlatformTaxonomies => GetQuery<PlatformTaxonomyData>();

    // Marketing, campaigns, subscriptions, communications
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
    /// <summary>
    /// The property name differs from its entity type, SubscriptionBillingRecord, so search by that
    /// type when tracing where these documents are read.
    /// </summary>
    public IMongoQuery<SubscriptionBillingRecord> SubscriptionBillingHistory => GetQuery<SubscriptionBillingRecord>();
    public IMongoQuery<SubscriptionChangeRequest> SubscriptionChangeRequests => GetQuery<SubscriptionChangeRequest>();
    public IMongoQuery<EmailAccount> EmailAccounts => GetQuery<EmailAccount>();

    // Accounts
    public IMongoQuery<AuthCredentials> AuthCredentials => GetQuery<AuthCredentials>();
    public IMongoQuery<Contact> Contacts => GetQuery<Contact>();
    public IMongoQuery<Customer> Customers => GetQuery<Customer>();
    /// <summary>
    /// Customer groups, Brands and ProductTags all use the generic Tag, each closed over a
    /// different data type. That type argument is the only thing that sets the three apart when
    /// they reach GetQuery.
    /// </summary>
    public IMongoQuery<Tag<CustomerGroupData>> CustomerGroups => GetQuery<Tag<CustomerGroupData>>();
    /// <summary>
    /// The merchant repository of TorroZo.Biz.Merchants reads the same stored merchants through
    /// MerchantStatus. Its first five values are numbered as EntityStatus's, so a status written
    /// through one type reads the same through the other.
    /// </summary>
    public IMongoQuery<Merchant> Merchants => GetQuery<Merchant>();
    public IMongoQuery<SocialIdentity> SocialIdentities => GetQuery<SocialIdentity>();

    // Platform services: security, websites, documents, workflows, storage, settings
    public IMongoQuery<Permission> Permissions => GetQuery<Permission>();
    public IMongoQuery<PermissionGroup> PermissionGroups => GetQuery<PermissionGroup>();
    public IMongoQuery<RolePermissionTemplate> RolePermissionTemplates => GetQuery<RolePermissionTemplate>();
    public IMongoQuery<PermissionAuditLog> PermissionAuditLogs => GetQuery<PermissionAuditLog>();
    public IMongoQuery<DataProtectionAuditLog> DataProtectionAuditLogs => GetQuery<DataProtectionAuditLog>();
    public IMongoQuery<StaffImpersonationPermission> StaffImpersonationPermissions => GetQuery<StaffImpersonationPermission>();
    public IMongoQuery<AppClient> AppClients => GetQuery<AppClient>();
    /// <summary>
    /// Website documents in every status come back from this query. A lookup that should see only
    /// Alive sites, as Website describes, has to add a Where on Status itself.
    /// </summary>
    public IMongoQuery<Website> Sites => GetQuery<Website>();
    public IMongoQuery<SiteContent> SiteContents => GetQuery<SiteContent>();
    public IMongoQuery<Permalink> Permalinks => GetQuery<Permalink>();
    public IMongoQuery<Banner> Banners => GetQuery<Banner>();
    public IMongoQuery<CartItem> CartItems => GetQuery<CartItem>();
    /// <summary>
    /// Themes come back in every WebsiteThemeStatus (Draft 0, Published 10, Retired 20). Handing
    /// out only Published ones needs a Where on Status.
    /// </summary>
    public IMongoQuery<WebsiteTheme> SiteThemes => GetQuery<WebsiteTheme>();
    public IMongoQuery<DocumentTemplate> DocumentTemplates => GetQuery<DocumentTemplate>();
    public IMongoQuery<PdfGenerationResult> PdfGenerationResults => GetQuery<PdfGenerationResult>();
    /// <summary>
    /// A WorkflowInstance points back to its definition through WorkflowDefinitionId, which holds
    /// the Id of a document in this set.
    /// </summary>
    public IMongoQuery<WorkflowDefinition> WorkflowDefinitions => GetQuery<WorkflowDefinition>();
    /// <summary>
    /// Nothing here narrows instances to one merchant. Code serving a single merchant compares
    /// OwnerMerchantId, and WorkflowInstanceQuery carries that merchant as MerchantId.
    /// </summary>
    public IMongoQuery<WorkflowInstance> WorkflowInstances => GetQuery<WorkflowInstance>();
    public IMongoQuery<FileItem> FileItems => GetQuery<FileItem>();
    /// <summary>
    /// LegacyFileItem comes from TorroZo.Common.Platform.Old.Storage and is a separate entity type
    /// from FileItem in TorroZo.Common.Platform.Storage.
    /// </summary>
    public IMongoQuery<LegacyFileItem> LegacyFileItems => GetQuery<LegacyFileItem>();
    public IMongoQuery<SystemSetting> SystemSettings => GetQuery<SystemSetting>();
    public IMongoQuery<PaymentSolution> PaymentSolutions => GetQuery<PaymentSolution>();

    // OmniChannel: TalvoRo accounts and usage events
    public IMongoQuery<TalvoRoAccount> TalvoRoAccounts => GetQuery<TalvoRoAccount>();
    public IMongoQuery<TalvoRoUsageEvent> TalvoRoUsageEvents => GetQuery<TalvoRoUsageEvent>();

    // Catalog and stock
    public IMongoQuery<Product> Products => GetQuery<Product>();
    public IMongoQuery<Tag<BrandData>> Brands => GetQuery<Tag<BrandData>>();
    public IMongoQuery<Tag<ProductTagData>> ProductTags => GetQuery<Tag<ProductTagData>>();
    public IMongoQuery<Price> Prices => GetQuery<Price>();
    public IMongoQuery<ProductTierPrice> ProductTierPrices => GetQuery<ProductTierPrice>();
    public IMongoQuery<ProductPerformance> ProductPerformances => GetQuery<ProductPerformance>();
    public IMongoQuery<Manufacturer> Manufacturers => GetQuery<Manufacturer>();
    public IMongoQuery<ProductStock> ProductStock => GetQuery<ProductStock>();
    public IMongoQuery<ProductStockOperationLog> ProductStockOperationLogs => GetQuery<ProductStockOperationLog>();

    // Commerce: sales and search
    public IMongoQuery<SalesChannel> SalesChannels => GetQuery<SalesChannel>();
    /// <summary>
    /// Sales orders share the OrderStatus values with the orders.
    /// </summary>
    public IMongoQuery<SalesOrder> SalesOrders => GetQuery<SalesOrder>();
    public IMongoQuery<SearchHistory> SearchHistory => GetQuery<SearchHistory>();
    public IMongoQuery<SearchSuggestion> SearchSuggestions => GetQuery<SearchSuggestion>();
    public IMongoQuery<TrendingSearch> TrendingSearches => GetQuery<TrendingSearch>();

    // OmniChannel: sales channels, stock allocation, shipping providers
    public IMongoQuery<SalesChannel> EnhancedSalesChannels => GetQuery<SalesChannel>();
    public IMongoQuery<SalesChannelStockAllocation> SalesChannelStockAllocations => GetQuery<SalesChannelStockAllocation>();
    public IMongoQuery<ShippingProvider> ShippingProviders => GetQuery<ShippingProvider>();
    public IMongoQuery<MerchantShippingProvider> MerchantShippingProviders => GetQuery<MerchantShippingProvider>();
}
