/*
 * Reads permalink records from the platform database, filtered by website id, URL expression or
 * both. The single lookup runs no query and returns null when neither filter is set. The list
 * lookup keeps every record in that case, then sorts by Id and returns one page.
 */
using System.Linq.Expressions;
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Websites;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Websites;

public class SiteRouteRepository : PlatformDbRepository
{
    public SiteRouteRepository(PlatformDb dbCentre, IAppConfig appConfig) : base(dbCentre, appConfig)
    {
    }

    /// <summary>
    /// When both filters are set, a record must match the website id and the URL expression
    /// together.
    /// </summary>
    public async Task<Permalink?> GetSiteRouteAsync(PermalinkQuery query)
    {
        var mongoQuery = DbCentre.Permalinks;

        if (query.WebsiteId.HasValue && !string.IsNullOrEmpty(query.UrlExpression))
        {
            return await mongoQuery.Where(p => p.WebsiteId == query.WebsiteId && p.UrlExpression == query.UrlExpression)
                .FetchAsync();
        }
        else if (query.WebsiteId.HasValue)
        {
            return await mongoQuery.Where(p => p.WebsiteId == query.WebsiteId).FetchAsync();
        }
        else if (!string.IsNullOrEmpty(query.UrlExpression))
        {
            return await mongoQuery.Where(p => p.UrlExpression == query.UrlExpression).FetchAsync();
        }

        return null;
    }

    /// <summary>
    /// With no filter set, every record stays in the query instead of returning nothing.
    /// </summary>
    public async Task<PermalinkCollection> GetSiteRoutesAsync(PermalinkQuery query)
    {
        var mongoQuery = DbCentre.Permalinks;

        if (query.WebsiteId.HasValue && !string.IsNullOrEmpty(query.UrlExpression))
        {
            mongoQuery = mongoQuery.Where(p => p.WebsiteId == query.WebsiteId && p.UrlExpression == query.UrlExpression);
        }
        else if (query.WebsiteId.HasValue)
        {
            mongoQuery = mongoQuery.Where(p => p.WebsiteId == query.WebsiteId);
        }
        else if (!string.IsNullOrEmpty(query.UrlExpression))
        {
            mongoQuery = mongoQuery.Where(p => p.UrlExpression == query.UrlExpression);
        }

        // An empty Sort means descending. Any Sort text containing "desc" (case-sensitive) orders
        // by Id descending and all other text orders ascending, so a field named in Sort has no
        // effect.
        if ((string.IsNullOrEmpty(query.Sort) ? "Id desc" : query.Sort).Contains("desc"))
        {
            mongoQuery = mongoQuery.OrderByDescending(p => p.Id);
        }
        else
        {
            mongoQuery = mongoQuery.OrderBy(p => p.Id);
        }

        // Paging starts at index zero: PageIndex 2 with PageSize 10 skips 20 records and takes the
        // next 10.
        var result = await mongoQuery.Skip(query.PageIndex * query.PageSize)
            .Take(query.PageSize)
            .ToListAsync();
        PermalinkCollection data = new();
        data.AddRange(result);
        return data;
    }
}
