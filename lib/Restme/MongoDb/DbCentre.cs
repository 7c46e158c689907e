using TorroZo.Common.Infrastructure;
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
}
