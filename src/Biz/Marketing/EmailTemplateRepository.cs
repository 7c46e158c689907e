using MongoDB.Driver;
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Biz.Marketing;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Biz.Marketing;

/// <summary>
/// Repository for managing email templates in MongoDB
/// </summary>
public class EmailTemplateRepository : PlatformDbRepository
{
    public EmailTemplateRepository(PlatformDb dbCentre, IAppConfig appConfig)
        : base(dbCentre, appConfig)
    {
    }

    /// <summary>
    /// Create a new email template
    /// </summary>
    public async Task<EmailTemplate> CreateAsync(EmailTemplate template, DbObjectId userId)
    {
        // CreatedOnUtc is set only when a new Id is assigned here. A template that arrives with an
        // Id keeps its creation time, and the upsert replaces any stored document with that Id.
        if (template.Id == DbObjectId.Empty)
        {
            template.Id = DbObjectId.NewId();
            template.CreatedOnUtc = DateTime.UtcNow;
        }

        template.UpdatedOnUtc = DateTime.UtcNow;
        template.CreatedByUserId = userId;
        template.LastModifiedByUserId = userId;

        await DbCentre.EmailTemplates.ReplaceAsync(template, isUpsert: true);
        return template;
    }

    /// <summary>
    /// Get template by ID
    /// </summary>
    public async Task<EmailTemplate?> GetByIdAsync(DbObjectId id, DbObjectId merchantId)
    {
        // Returns null when the Id exists but belongs to another merchant.
        return await DbCentre.EmailTemplates
            .Where(t => t.Id == id && t.OwnerMerchantId == merchantId)
            .FetchAsync();
    }

    /// <summary>
    /// List templates for a merchant with filtering and pagination
    /// </summary>
    public async Task<(List<EmailTemplate> templates, int total)> ListAsync(
        DbObjectId merchantId,
        EmailTemplateCategory? category = null,
        EmailTemplateStatus? status = null,
        string? searchTerm = null,
        List<string>? tags = null,
        int page = 1,
        int pageSize = 20,
        string? sortBy = "created_desc")
    {
        var query = DbCentre.EmailTemplates
            .Where(t => t.OwnerMerchantId == merchantId);

        if (category.HasValue)
            query = query.Where(t => t.Category == category.Value);

        if (status.HasValue)
            query = query.Where(t => t.Status == status.Value);

        // A whitespace-only search term applies no filter.
        if (!string.IsNullOrWhiteSpace(searchTerm))
        {
            // A match in any one field is enough. Notes is optional, so it is null-checked before
            // matching.
            query = query.Where(t => 
                t.Name.Contains(searchTerm) || 
                t.Subject.Contains(searchTerm) ||
                (t.Notes != null && t.Notes.Contains(searchTerm)));
        }

        if (tags != null && tags.Count > 0)
        {
            // A template matches if it carries at least one of the given tags, not all of them.
            query = query.Where(t => t.Tags.Any(tag => tags.Contains(tag)));
        }

        // Counted after filtering but before sorting and paging, so the total covers every match,
        // not just the returned page.
        var total = (int)await query.CountAsync();

        // Apply sorting
        query = sortBy?.ToLower() switch
        {
            "name_asc" => query.OrderBy(t => t.Name),
            "name_desc" => query.OrderByDescending(t => t.Name),
            "usage_desc" => query.OrderByDescending(t => t.UsageCount),
            "lastused_desc" => query.OrderByDescending(t => t.LastUsedUtc),
            "updated_desc" => query.OrderByDescending(t => t.UpdatedOnUtc),
            "created_asc" => query.OrderBy(t => t.CreatedOnUtc),
            _ => query.OrderByDescending(t => t.CreatedOnUtc)
        };

        // Sort keys are matched case-insensitively, and a null or unknown sortBy falls back to
        // newest-created first. Pages are 1-based: page 3 with pageSize 20 skips 40 and returns up
        // to 20.
        var templates = await query
            .Skip((page - 1) * pageSize)
            .Limit(pageSize)
            .FetchAsync();

        return (templates, total);
    }

    /// <summary>
    /// Update an existing template
    /// </summary>
    public async Task<EmailTemplate?> UpdateAsync(EmailTemplate template, DbObjectId userId)
    {
        template.UpdatedOnUtc = DateTime.UtcNow;
        template.LastModifiedByUserId = userId;

        await DbCentre.EmailTemplates.ReplaceAsync(template);
        return template;
    }

    /// <summary>
    /// Delete a template
    /// </summary>
    public async Task<bool> DeleteAsync(DbObjectId id, DbObjectId merchantId)
    {
        var result = await DbCentre.EmailTemplates
            .Where(t => t.Id == id && t.OwnerMerchantId == merchantId)
            .DeleteAsync();

        // False when nothing matched, including an Id owned by another merchant.
        return result.DeletedCount > 0;
    }

    /// <summary>
    /// Increment usage count and update last used timestamp
    /// </summary>
    public async Task IncrementUsageAsync(DbObjectId id, DbObjectId merchantId)
    {
        // One update on the server, so sends at the same time each add their increment. Its filter
        // is scoped to the merchant, so a missing or foreign template is left unchanged without error.
        await DbCentre.EmailTemplates
            .Where(t => t.Id == id && t.OwnerMerchantId == merchantId)
            .UpdateAsync(update => update
                .Inc(t => t.UsageCount, 1)
                .Set(t => t.LastUsedUtc, DateTime.UtcNow));
    }

    /// <summary>
    /// Find templates by category
    /// </summary>
    public async Task<List<EmailTemplate>> GetByCategoryAsync(
        DbObjectId merchantId,
        EmailTemplateCategory category,
        EmailTemplateStatus? status = null)
    {
        var query = DbCentre.EmailTemplates
            .Where(t => t.OwnerMerchantId == merchantId && t.Category == category);

        if (status.HasValue)
            query = query.Where(t => t.Status == status.Value);

        return await query.OrderByDescending(t => t.CreatedOnUtc).FetchAsync();
    }
}
