using System.Linq.Expressions;
using TorroZo.Common.Infrastructure;
using MongoDB.Driver;
using TorroZo.Common.Platform.Documents;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Documents;

/// <summary>
/// Repository for document template operations
/// </summary>
public class DocumentTemplateRepository : PlatformDbRepository
{
    public DocumentTemplateRepository(PlatformDb dbCentre, IAppConfig appConfig) : base(dbCentre, appConfig)
    {
    }

    /// <summary>
    /// Creates a new document template
    /// </summary>
    public async Task<DocumentTemplate> CreateAsync(DocumentTemplate template)
    {
        // Any Id already on the template is replaced, so CreateAsync always inserts a new
        // document.
        template.Id = DbObjectId.NewId();
        template.CreatedOnUtc = DateTime.UtcNow;
        template.UpdatedOnUtc = DateTime.UtcNow;
        
        return await SaveAsync(template);
    }

    /// <summary>
    /// Saves a document template (insert if new, update if exists)
    /// </summary>
    private async Task<DocumentTemplate> SaveAsync(DocumentTemplate template)
    {
        // Callers that skip CreateAsync still get an Id before the upsert.
        if (template.Id == DbObjectId.Empty)
            template.Id = DbObjectId.NewId();
        
        // Passing true upserts, so an unknown Id inserts a new document rather than failing.
        await DbCentre.DocumentTemplates.ReplaceAsync(template, true);
        return template;
    }

    /// <summary>
    /// Gets a document template by ID
    /// </summary>
    public async Task<DocumentTemplate> GetByIdAsync(DbObjectId templateId)
    {
        return await DbCentre.DocumentTemplates
            .Where(t => t.Id == templateId)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Gets a document template by name
    /// </summary>
    public async Task<DocumentTemplate> GetByNameAsync(string name, DbObjectId? merchantId = null)
    {
        var query = DbCentre.DocumentTemplates
            .Where(t => t.Name == name);
        
        // With a merchant, the match may be the merchant's own template or a shared one; the
        // owner sorts descending, so the merchant's own (a null owner sorts last) comes back when
        // both share the name. Without a merchant, only shared templates are searched.
        if (merchantId.HasValue)
            query = query.Where(t => t.OwnerMerchantId == merchantId.Value || t.OwnerMerchantId == null);
        else
            query = query.Where(t => t.OwnerMerchantId == null);
        
        return await query.OrderByDescending(t => t.OwnerMerchantId).FirstOrDefaultAsync();
    }

    /// <summary>
    /// Gets templates by document type
    /// </summary>
    public async Task<List<DocumentTemplate>> GetByDocumentTypeAsync(
        PdfDocumentType documentType, 
        DbObjectId? merchantId = null)
    {
        var query = DbCentre.DocumentTemplates
            .Where(t => t.DocumentType == documentType && t.Status == DocumentTemplateStatus.Active);
        
        if (merchantId.HasValue)
            query = query.Where(t => t.OwnerMerchantId == merchantId.Value || t.OwnerMerchantId == null);
        else
            query = query.Where(t => t.OwnerMerchantId == null);
        
        // Shared system templates sort ahead of the merchant's own ones, then the most recently
        // updated come first within each group.
        return await query
            .OrderByDescending(t => t.IsSystemTemplate) // System templates first
            .ThenByDescending(t => t.UpdatedOnUtc)
            .ToListAsync();
    }

    /// <summary>
    /// Gets system templates
    /// </summary>
    public async Task<List<DocumentTemplate>> GetSystemTemplatesAsync()
    {
        return await DbCentre.DocumentTemplates
            .Where(t => t.IsSystemTemplate && t.Status == DocumentTemplateStatus.Active)
            .OrderBy(t => t.DocumentType)
            .ThenBy(t => t.Name)
            .ToListAsync();
    }

    /// <summary>
    /// Gets all templates for a merchant
    /// </summary>
    public async Task<List<DocumentTemplate>> GetByMerchantIdAsync(DbObjectId merchantId)
    {
        // Only templates owned by this merchant; shared templates with a null owner are excluded.
        return await DbCentre.DocumentTemplates
            .Where(t => t.OwnerMerchantId == merchantId)
            .OrderByDescending(t => t.UpdatedOnUtc)
            .ToListAsync();
    }

    /// <summary>
    /// Updates a document template
    /// </summary>
    public async Task<DocumentTemplate> UpdateAsync(DocumentTemplate template)
    {
        // CreatedOnUtc is left as supplied; the caller must keep the stored value or the upsert
        // overwrites it.
        template.UpdatedOnUtc = DateTime.UtcNow;
        return await SaveAsync(template);
    }

    /// <summary>
    /// Deletes a document template
    /// </summary>
    public async Task<bool> DeleteAsync(DbObjectId templateId)
    {
        // Don't allow deletion of system templates
        var template = await GetByIdAsync(templateId);
        // A missing template and a system template both return false, so callers cannot tell them
        // apart. Only non-system templates reach the delete.
        if (template == null || template.IsSystemTemplate)
            return false;
        
        var result = await DbCentre.DocumentTemplates
            .Where(t => t.Id == templateId)
            .DeleteAsync();
        
        return result.DeletedCount > 0;
    }

    /// <summary>
    /// Increments usage count for a template
    /// </summary>
    public async Task IncrementUsageAsync(DbObjectId templateId)
    {
        // The count is raised on the server ($inc) and only the two usage fields are written, so
        // concurrent calls each count and edits made meanwhile are kept. A missing template
        // matches nothing and is left as it is.
        await DbCentre.DocumentTemplates
            .Where(t => t.Id == templateId)
            .UpdateAsync(update => update
                .Inc(t => t.UsageCount, 1)
                .Set(t => t.LastUsedUtc, DateTime.UtcNow));
    }
}
