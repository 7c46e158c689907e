/*
 * Runs product performance queries against MongoDB along one of two paths. ExecuteAsync first asks
 * RequiresAggregation whether the query filters on product-side data. If it does, an aggregation
 * pipeline joins each performance document to its product and then matches, sorts and pages the
 * result. If not, the injected query goes through ApplyBasicFilters and ApplySorting and is
 * fetched directly. Category performance queries have their own route that only adds sorting. Sort
 * strings are comma-separated "field [ASC|DESC]" clauses, and the same parsing loop appears in
 * three methods.
 */
using TorroZo.Common.Platform.Biz.Products;
using TorroZo.Common.Platform.Websites;
using TorroZo.Restme.MongoDb;
using System.Linq.Expressions;

namespace TorroZo.Data.Platform.Helpers;

public partial class ProductPerformanceQueryBuilder
{
    /// <summary>
    /// Starting query for the non-aggregation path only; the aggregation path ignores it and
    /// queries the database handle instead.
    /// </summary>
    private readonly IMongoQuery<ProductPerformance> _query;
    /// <summary>
    /// Used only by the aggregation path, through its ProductPerformances collection.
    /// </summary>
    private readonly PlatformDb _dbCentre;

    public ProductPerformanceQueryBuilder(IMongoQuery<ProductPerformance> query, PlatformDb dbCentre)
    {
        _query = query;
        _dbCentre = dbCentre;
    }

    /// <summary>
    /// A null ExpectTotalCount counts as false, so by default no total count is requested on the
    /// direct path.
    /// </summary>
    public async Task<ProductPerformanceCollection> ExecuteAsync(ProductQuery query)
    {
        // Check if we need aggregation for cross-collection filtering
        if (RequiresAggregation(query))
        {
            // The pipeline path never reads ExpectTotalCount. A query filtering only on dates,
            // prices, a sales channel or a website takes the direct path, because none of those
            // fields triggers aggregation.
            return await ExecuteWithAggregationAsync(query);
        }

        // Apply basic filters to the ProductPerformance query
        var dbQuery = _query;
        dbQuery = ApplyBasicFilters(dbQuery, query);
        
        // Apply sorting
        dbQuery = ApplySorting(dbQuery, query);
        
        // Execute queries
        return await dbQuery
            .FetchAsync<ProductPerformance, ProductPerformanceCollection>(query.ExpectTotalCount ?? false);
    }

    /// <summary>
    /// Null and empty Statuses, CategoryIds and ProductIds all count as "no filter", because each
    /// of those checks is true only when at least one element is present.
    /// </summary>
    private bool RequiresAggregation(ProductQuery query)
    {
        // Check if we need to filter by properties from the Products collection
        return query.OwnerMerchantId.IsNotNullOrEmpty() || query.Statuses?.Any() == true ||
               query.CategoryIds?.Length > 0 ||
               query.ProductIds?.Length > 0;
    }

    /// <summary>
    /// Stages run in this order: $lookup, $unwind, optional $match, optional $sort, then optional
    /// $skip and $limit. With MongoDB's default $unwind, a performance document whose product is
    /// not found yields no output, so it drops out of the results even when no filter is set.
    /// </summary>
    private async Task<ProductPerformanceCollection> ExecuteWithAggregationAsync(ProductQuery query)
    {
        // Each stage is a single-key dictionary whose key is the stage operator.
        var pipeline = new List<Dictionary<string, object>>();
        
        // Add a $lookup stage to join with Products collection
        pipeline.Add(new Dictionary<string, object>
        {
            ["$lookup"] = new Dictionary<string, object>
            {
                ["from"] = "products",
                ["localField"] = nameof(ProductPerformance.ProductId),
                ["foreignField"] = "_id",
                ["as"] = "product"
            }
        });
        
        // Add a $unwind stage to flatten the product array
        pipeline.Add(new Dictionary<string, object>
        {
            ["$unwind"] = "$product"
        });
        
        // Build match stage with filters
        var matchStage = new Dictionary<string, object>();
        // Filters on "product." fields only work after $unwind has turned the joined array into a
        // single embedded document, so $match has to come after it.
        ApplyAggregationFilters(matchStage, query);
        
        // When no filter applies, the $match stage is left out rather than sent empty.
        if (matchStage.Count > 0)
        {
            pipeline.Add(new Dictionary<string, object>
            {
                ["$match"] = matchStage
            });
        }
        
        // Add sorting
        if (!string.IsNullOrEmpty(query.Sort))
        {
            // This is reached only when Sort is non-empty. Without a sort string the pipeline has
            // no $sort stage, and documents come back in whatever order the aggregation produces.
            var sortStage = ParseSortExpression(query.Sort);
            pipeline.Add(new Dictionary<string, object>
            {
                ["$sort"] = sortStage
            });
        }
        
        // Add paging
        if (query.PageSize > 0)
        {
            // Page 2 with PageSize 20 skips 40 documents and takes the next 20. When PageSize is
            // zero or negative, all matches are returned.
            pipeline.Add(new Dictionary<string, object>
            {
                ["$skip"] = query.PageIndex * query.PageSize
            });
            pipeline.Add(new Dictionary<string, object>
            {
                ["$limit"] = query.PageSize
            });
        }
        
        // Execute aggregation
        var results = await _dbCentre.ProductPerformances.AggregateAsync<ProductPerformance>(pipeline.ToArray());
        
        // Convert to collection
        var result = new ProductPerformanceCollection();
        // Only the items are filled in; no total count is set on this collection.
        result.AddRange(results);
        return result;
    }
    
    /// <summary>
    /// Only sorting is added here, and only when Sort is non-empty. Any filtering must already be
    /// on categoryQuery when it is passed in.
    /// </summary>
    public async Task<ProductCategoryPerformanceCollection> ExecuteCategoryAsync(ProductQuery query, 
        IMongoQuery<ProductCategoryPerformance> categoryQuery, bool isSiteQuery = false)
    {
        // Apply sorting
        if (!string.IsNullOrEmpty(query.Sort))
            categoryQuery = ApplyCategorySorting(categoryQuery, query.Sort);

        // Execute query
        return await categoryQuery
            .FetchAsync<ProductCategoryPerformance, ProductCategoryPerformanceCollection>(query.ExpectTotalCount ?? false);
    }

    private IMongoQuery<ProductCategoryPerformance> ApplyCategorySorting(
        IMongoQuery<ProductCategoryPerformance> dbQuery, string sortExpression)
    {
        // "TotalRevenue DESC, CategoryId" splits into two clauses, and each clause adds its own
        // ordering call in turn.
        var sortClauses = sortExpression.Split(',');
        
        foreach (var clause in sortClauses)
        {
            var trimmedClause = clause.Trim();
            var isDescending = false;
            
            // The suffix must be preceded by a space. "totalrevenue desc" loses its last 5
            // characters and becomes "totalrevenue" sorted descending. A clause without a suffix
            // sorts ascending.
            if (trimmedClause.EndsWith(" DESC", StringComparison.OrdinalIgnoreCase))
            {
                isDescending = true;
                trimmedClause = trimmedClause.Substring(0, trimmedClause.Length - 5).Trim();
            }
            else if (trimmedClause.EndsWith(" ASC", StringComparison.OrdinalIgnoreCase))
            {
                isDescending = false;
                trimmedClause = trimmedClause.Substring(0, trimmedClause.Length - 4).Trim();
            }

            switch (trimmedClause.ToLowerInvariant())
            {
                case "categoryid":
                    dbQuery = isDescending 
                        ? dbQuery.OrderByDescending(cp => cp.Category.Id)
                        : dbQuery.OrderBy(cp => cp.Category.Id);
                    break;
                // "totalrevenue" maps to the SalesTotal field.
                case "totalrevenue":
                    dbQuery = isDescending 
                        ? dbQuery.OrderByDescending(cp => cp.SalesTotal)
                        : dbQuery.OrderBy(cp => cp.SalesTotal);
                    break;
                // An unknown field name falls back to sorting by category id.
                default:
                    dbQuery = isDescending 
                        ? dbQuery.OrderByDescending(cp => cp.Category.Id)
                        : dbQuery.OrderBy(cp => cp.Category.Id);
                    break;
            }
        }
        
        return dbQuery;
    }

    /// <summary>
    /// Every condition becomes a separate key in one $match document, and MongoDB requires all keys
    /// to hold. Keys starting with "product." address the joined product document; the others
    /// address the performance document itself.
    /// </summary>
    private void ApplyAggregationFilters(Dictionary<string, object> matchFilters, ProductQuery query)
    {
        // Product owner filter - comes from product.OwnerMerchantId (joined Product document)
        if (query.OwnerMerchantId.IsNotNullOrEmpty())
        {
            // The merchant id is compared as its string form.
            matchFilters["product.OwnerMerchantId"] = query.OwnerMerchantId!.ToString();
        }
        
        // Sales channel filter
        if (query.SalesChannelId.IsNotNullOrEmpty())
        {
            // Matches documents whose SalesChannelPerformances subdocument contains a key equal to
            // the channel id. For channel id X, the key becomes "SalesChannelPerformances.X" with
            // {$exists: true}.
            matchFilters["SalesChannelPerformances." + (string)query.SalesChannelId!.Value] =
                new Dictionary<string, object> { ["$exists"] = true };
        }
        
        // Product status filter
        if (query.Statuses?.Any() == true)
        {
            // Statuses are matched by their integer enum values, so the product status must be
            // stored as a number.
            var statusValues = query.Statuses.Select(c => (int)c).ToArray();
            matchFilters[$"product.Status"] = new Dictionary<string, object>
            {
                ["$in"] = statusValues
            };
        }
        
        // Website filter for site product queries
        if (query is SiteProductQuery siteProductQuery && siteProductQuery.WebsiteId.IsNotNullOrEmpty())
        {
            // Same key-existence test as the sales channel filter, applied to the per-website
            // subdocument. It applies only when the query is a SiteProductQuery.
            matchFilters[$"{nameof(ProductPerformance.WebsitePerformances)}.{(string)siteProductQuery.WebsiteId!.Value}"] = 
                new Dictionary<string, object> { ["$exists"] = true };
        }

        // Product IDs filter
        if (query.ProductIds?.Length > 0)
        {
            // Filters on the performance document's own ProductId, not on the joined product.
            matchFilters[nameof(ProductPerformance.ProductId)] = new Dictionary<string, object>
            {
                ["$in"] = query.ProductIds
            };
        }
        
        // Category IDs filter
        if (query.CategoryIds?.Length > 0)
        {
            matchFilters["product.CategoryId"] = new Dictionary<string, object>
            {
                ["$in"] = query.CategoryIds
            };
        }
        
        // Created date filters
        if (query.CreatedOnUtcFrom.HasValue)
        {
            // When both bounds are given, this entry ends up holding both $gte and $lte.
            matchFilters["product.CreatedOnUtc"] = new Dictionary<string, object>
            {
                ["$gte"] = query.CreatedOnUtcFrom.Value
            };
        }
        
        if (query.CreatedOnUtcTo.HasValue)
        {
            // The cast holds because the only value stored under this key is the Dictionary
            // created just above.
            if (matchFilters.ContainsKey("product.CreatedOnUtc"))
            {
                ((Dictionary<string, object>)matchFilters["product.CreatedOnUtc"])["$lte"] = 
                    query.CreatedOnUtcTo.Value;
            }
            else
            {
                matchFilters["product.CreatedOnUtc"] = new Dictionary<string, object>
                {
                    ["$lte"] = query.CreatedOnUtcTo.Value
                };
            }
        }

        // unit price filters
        if (query.StockUnitPriceFrom.HasValue || query.StockUnitPriceTo.HasValue)
        {
            // Holds either bound or both, so a one-sided price range works.
            var priceFilter = new Dictionary<string, object>();
            if (query.StockUnitPriceFrom.HasValue)
            {
                priceFilter["$gte"] = query.StockUnitPriceFrom.Value;
            }

            if (query.StockUnitPriceTo.HasValue)
            {
                priceFilter["$lte"] = query.StockUnitPriceTo.Value;
            }
            matchFilters["product.StockUnitPrice"] = priceFilter;
        }
    }

    /// <summary>
    /// With no sort string, results sort by ProductId descending.
    /// </summary>
    private IMongoQuery<ProductPerformance> ApplySorting(IMongoQuery<ProductPerformance> dbQuery, ProductQuery query)
    {
        if (string.IsNullOrEmpty(query.Sort))
        {
            return dbQuery.OrderByDescending(pp => pp.ProductId);
        }

        // Uses the same clause and suffix parsing as ApplyCategorySorting.
        var sortClauses = query.Sort.Split(',');
        
        foreach (var clause in sortClauses)
        {
            var trimmedClause = clause.Trim();
            var isDescending = false;
            
            if (trimmedClause.EndsWith(" DESC", StringComparison.OrdinalIgnoreCase))
            {
                isDescending = true;
                trimmedClause = trimmedClause.Substring(0, trimmedClause.Length - 5).Trim();
            }
            else if (trimmedClause.EndsWith(" ASC", StringComparison.OrdinalIgnoreCase))
            {
                isDescending = false;
                trimmedClause = trimmedClause.Substring(0, trimmedClause.Length - 4).Trim();
            }

            switch (trimmedClause.ToLowerInvariant())
            {
                case "productid":
                    dbQuery = isDescending 
                        ? dbQuery.OrderByDescending(pp => pp.ProductId)
                        : dbQuery.OrderBy(pp => pp.ProductId);
                    break;
                case "salescount":
                    // Sorting by sales count falls back to ProductId
                    dbQuery = isDescending 
                        ? dbQuery.OrderByDescending(pp => pp.ProductId)
                        : dbQuery.OrderBy(pp => pp.ProductId);
                    break;
                // Every recognised name and every unknown name here ends up ordering by ProductId.
                default:
                    dbQuery = isDescending 
                        ? dbQuery.OrderByDescending(pp => pp.ProductId)
                        : dbQuery.OrderBy(pp => pp.ProductId);
                    break;
            }
        }
        
        return dbQuery;
    }

    /// <summary>
    /// Builds the $sort document, using 1 for ascending and -1 for descending. "StockUnitPrice
    /// DESC, ProductId" gives {"product.StockUnitPrice": -1, "ProductId": 1}.
    /// </summary>
    private Dictionary<string, object> ParseSortExpression(string sortExpression)
    {
        var sortStage = new Dictionary<string, object>();
        
        // Handle default sorting when no sort expression is provided
        if (string.IsNullOrEmpty(sortExpression))
        {
            // This default applies only when the caller passes an empty or null string.
            sortStage["ProductId"] = -1;
            return sortStage;
        }
        
        var sortClauses = sortExpression.Split(',');
        
        foreach (var clause in sortClauses)
        {
            var trimmedClause = clause.Trim();
            var isDescending = false;
            
            if (trimmedClause.EndsWith(" DESC", StringComparison.OrdinalIgnoreCase))
            {
                isDescending = true;
                trimmedClause = trimmedClause.Substring(0, trimmedClause.Length - 5).Trim();
            }
            else if (trimmedClause.EndsWith(" ASC", StringComparison.OrdinalIgnoreCase))
            {
                isDescending = false;
                trimmedClause = trimmedClause.Substring(0, trimmedClause.Length - 4).Trim();
            }

            switch (trimmedClause.ToLowerInvariant())
            {
                case "productid":
                    // A repeated field overwrites the earlier direction. "SalesCount DESC,
                    // ProductId" leaves ProductId set to 1.
                    sortStage["ProductId"] = isDescending ? -1 : 1;
                    break;
                case "salescount":
                    sortStage["ProductId"] = isDescending ? -1 : 1; // Fallback to ProductId
                    break;
                case "createdonutc":
                    // The "product." fields can be sorted on because the $unwind stage has already
                    // embedded the joined product.
                    sortStage["product.CreatedOnUtc"] = isDescending ? -1 : 1;
                    break;
                case "updatedonutc":
                    sortStage["product.UpdatedOnUtc"] = isDescending ? -1 : 1;
                    break;
                case "stockunitprice":
                    sortStage["product.StockUnitPrice"] = isDescending ? -1 : 1;
                    break;
                default:
                    sortStage["ProductId"] = isDescending ? -1 : 1;
                    break;
            }
        }
        
        return sortStage;
    }
}

/// <summary>
/// Lets a caller write query.CreateProductPerformanceQuery(db).ExecuteAsync(productQuery).
/// </summary>
public static class ProductPerformanceQueryExtensions
{
    public static ProductPerformanceQueryBuilder CreateProductPerformanceQuery(
        this IMongoQuery<ProductPerformance> query, PlatformDb dbCentre)
    {
        return new ProductPerformanceQueryBuilder(query, dbCentre);
    }
}
