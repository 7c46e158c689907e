/*
 * Stores and reads customer erasure jobs in a MongoDB collection, partitioning every document by
 * its Region field. The three reads and UpdateAsync pass their filter through TenantScope, which
 * adds Region equal to the current tenant id or, when none is set, a sentinel. CreateAsync stamps
 * the same value, so later scoped lookups find the document. The tenant context comes from the
 * constructor and BindTenant can swap it, so the partition is whatever the context holds at call
 * time. MarkLostTenantJobFailedAsync alone skips the tenant filter. Errors leave every method as
 * TorroZoException, most of them wrapped with code DATA_ACCESS_ERROR.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Driver;
using TorroZo.Biz.Customers;
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Security;
using TorroZo;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Biz.Customers
{
    public class CustomerErasureJobRepository : PlatformDbRepository<PlatformDb>, ICustomerErasureJobRepository, IScopedService, IOEliteService
    {
        /// <summary>
        /// Resolved from DbCentre on each access rather than cached in a field.
        /// </summary>
        private IMongoCollection<CustomerErasureJob> Collection => DbCentre.GetCollection<CustomerErasureJob>("customer_erasure_jobs");
        /// <summary>
        /// Not readonly because BindTenant replaces it after construction.
        /// </summary>
        private ITenantContext _tenantContext;
        /// <summary>
        /// Read on every call, so a context swapped in by BindTenant affects the next query without
        /// rebuilding anything.
        /// </summary>
        private string? CurrentTenantId => _tenantContext.TenantId;
        /// <summary>
        /// Failsafe region value used when TenantContext is empty (e.g. background/cleanup workers
        /// or test harness wiring).
        /// </summary>
        private const string NoTenantSentinel = "__no_tenant__";
        /// <summary>
        /// Public so callers can recognise the marker that MarkLostTenantJobFailedAsync adds to
        /// FailedSteps.
        /// </summary>
        public const string LostTenantFailReason = "tenant-context-lost";

        public CustomerErasureJobRepository(PlatformDb dbCentre, IAppConfig appConfig, ITenantContext tenantContext) : base(dbCentre, appConfig)
        {
            // A null context is rejected here, so CurrentTenantId can dereference it without
            // checks.
            _tenantContext = tenantContext ?? throw new ArgumentNullException(nameof(tenantContext));
        }

        /// <summary>
        /// Example: with tenant id t1, a filter on Id becomes Id = x AND Region = t1; with a null
        /// or empty tenant id it becomes Id = x AND Region = the sentinel, so jobs stamped with a
        /// real tenant are not returned.
        /// </summary>
        private FilterDefinition<CustomerErasureJob> TenantScope(FilterDefinition<CustomerErasureJob> filter)
        {
            // Always constrain by Region = currentTenant or sentinel. This guarantees every read/write
            // scopes to a stable partition.
            var region = !string.IsNullOrEmpty(CurrentTenantId) ? CurrentTenantId : NoTenantSentinel;
            return filter & Builders<CustomerErasureJob>.Filter.Eq(j => j.Region, region);
        }

        public void BindTenant(string? tenantId)
        {
            // Replaces the context for every later call on this instance; documents already stored
            // are not touched.
            _tenantContext = new StaticTenantContext(tenantId);
        }

        public async Task<CustomerErasureJob?> GetByIdAsync(string id)
        {
            try
            {
                // An id that does not parse returns null without querying, the same answer as a
                // job that does not exist or lies in another Region.
                if (!DbObjectId.TryParse(id, out var objectId))
                {
                    return null;
                }
                var filter = TenantScope(Builders<CustomerErasureJob>.Filter.Eq(j => j.Id, objectId));
                return await Collection.Find(filter).FirstOrDefaultAsync();
            }
            catch (Exception ex)
            {
                // Any failure inside the try, driver errors included, is logged with the raw id
                // and wrapped with the DATA_ACCESS_ERROR code.
                AppConfig.LogError(ex, "Error fetching erasure job by id: {JobId}", id);
                throw new TorroZoException("Failed to fetch erasure job: " + ex.Message, ex, "DATA_ACCESS_ERROR");
            }
        }

        /// <summary>
        /// Returns the most recent erasure job for the request id within the current tenant scope
        /// (tenant or sentinel), or null when none matches.
        /// </summary>
        public async Task<CustomerErasureJob?> GetByRequestIdAsync(string requestId)
        {
            try
            {
                // Null, empty or whitespace request ids return null before a filter is built.
                if (string.IsNullOrWhiteSpace(requestId))
                {
                    return null;
                }
                var filter = TenantScope(Builders<CustomerErasureJob>.Filter.Eq(j => j.RequestId, requestId));
                // When several jobs share the request id, only the first in Id-descending order is
                // returned.
                return await Collection.Find(filter).SortByDescending(j => j.Id).FirstOrDefaultAsync();
            }
            catch (Exception ex)
            {
                AppConfig.LogError(ex, "Error fetching erasure job by requestId: {RequestId}", requestId);
                throw new TorroZoException("Failed to fetch erasure job: " + ex.Message, ex, "DATA_ACCESS_ERROR");
            }
        }

        public async Task<List<CustomerErasureJob>> ListByCustomerAsync(string customerId)
        {
            try
            {
                // An unparseable customer id yields an empty list rather than an exception, the
                // same result as a customer with no jobs.
                if (!DbObjectId.TryParse(customerId, out var customerObjectId))
                {
                    return new List<CustomerErasureJob>();
                }
                var filter = TenantScope(Builders<CustomerErasureJob>.Filter.Eq(j => j.CustomerId, customerObjectId));
                return await Collection.Find(filter).SortByDescending(j => j.Id).ToListAsync();
            }
            catch (Exception ex)
            {
                AppConfig.LogError(ex, "Error listing erasure jobs for customer: {CustomerId}", customerId);
                throw new TorroZoException("Failed to list erasure jobs: " + ex.Message, ex, "DATA_ACCESS_ERROR");
            }
        }

        public async Task<bool> CreateAsync(CustomerErasureJob job)
        {
            try
            {
                if (job is null)
                {
                    // Because this throw sits inside the try, the generic catch logs it and
                    // rethrows it as a TorroZoException with DATA_ACCESS_ERROR instead of letting
                    // ArgumentNullException escape.
                    throw new ArgumentNullException(nameof(job), "Erasure job cannot be null.");
                }
                if (job.Id.IsNullOrEmpty())
                {
                    // A caller-supplied Id is kept; only a null or empty one is replaced, and the
                    // new id is written back onto the passed object.
                    job.Id = DbObjectId.NewId();
                }
                // Stamp tenant context on the persisted document so subsequent reads/updates can scope correctly.
                if (!string.IsNullOrEmpty(CurrentTenantId))
                {
                    // The current tenant overwrites any Region the caller set: with tenant t1 and
                    // job.Region t2, the stored Region is t1.
                    job.Region = CurrentTenantId;
                }
                else if (string.IsNullOrEmpty(job.Region))
                {
                    // With no tenant, a caller-supplied Region is kept and only a blank one
                    // becomes the sentinel.
                    job.Region = NoTenantSentinel;
                }
                await Collection.InsertOneAsync(job);
                // Success is always reported as true; failures surface as exceptions instead of
                // false.
                return true;
            }
            catch (Exception ex)
            {
                AppConfig.LogError(ex, "Error creating erasure job for customer: {CustomerId}", job?.CustomerId);
                throw new TorroZoException("Failed to create erasure job: " + ex.Message, ex, "DATA_ACCESS_ERROR");
            }
        }

        public async Task<bool> UpdateAsync(CustomerErasureJob job)
        {
            try
            {
                if (job is null)
                {
                    throw new ArgumentNullException(nameof(job), "Erasure job cannot be null.");
                }
                // With a tenant set, a job whose Region differs is refused with a 403 before any
                // write; with no tenant this check is skipped and the sentinel filter below
                // decides what can match.
                if (!string.IsNullOrEmpty(CurrentTenantId) && job.Region != CurrentTenantId)
                {
                    throw new TorroZoException("Erasure job region does not match current tenant.", "TENANT_MISMATCH", null, 403);
                }
                var filter = TenantScope(Builders<CustomerErasureJob>.Filter.Eq(j => j.Id, job.Id));
                // Replaces the whole document; a job whose Id exists but whose stored Region is
                // outside the scope is not matched, and the method returns false.
                var result = await Collection.ReplaceOneAsync(filter, job);
                // MatchedCount rather than ModifiedCount, so replacing a job with identical
                // content still reports true.
                return result.MatchedCount > 0;
            }
            catch (TorroZoException)
            {
                // The mismatch error is rethrown unchanged so its 403 and TENANT_MISMATCH code are
                // not rewrapped below; an ArgumentNullException for a null job is still wrapped.
                throw;
            }
            catch (Exception ex)
            {
                AppConfig.LogError(ex, "Error updating erasure job: {JobId}", job?.Id);
                throw new TorroZoException("Failed to update erasure job: " + ex.Message, ex, "DATA_ACCESS_ERROR");
            }
        }

        /// <summary>
        /// Terminal-state writer for jobs whose tenant context was lost mid-erasure. Matches an
        /// in-progress job by Id with a tenant-agnostic filter (its Region must be set and not the
        /// sentinel), sets status to Failed, records tenant-context-lost on FailedSteps, and stamps
        /// CompletedAtUtc. Returns the matched RequestId, or null when nothing matched.
        /// </summary>
        public async Task<string?> MarkLostTenantJobFailedAsync(string jobId)
        {
            try
            {
                if (!DbObjectId.TryParse(jobId, out var objectId))
                {
                    return null;
                }
                // Built without TenantScope, so it works whatever the current context holds; the
                // status is matched through its stored field name erasure_status rather than an
                // expression.
                var filter =
                    Builders<CustomerErasureJob>.Filter.Eq(j => j.Id, objectId)
                    & Builders<CustomerErasureJob>.Filter.Eq("erasure_status", ErasureJobStatus.InProgress)
                    & Builders<CustomerErasureJob>.Filter.Ne(j => j.Region, null)
                    & Builders<CustomerErasureJob>.Filter.Ne(j => j.Region, string.Empty)
                    & Builders<CustomerErasureJob>.Filter.Ne(j => j.Region, NoTenantSentinel);

                // AddToSet leaves FailedSteps with a single copy of the marker if it is already
                // present; CompletedAtUtc comes from this process's UTC clock.
                var update =
                    Builders<CustomerErasureJob>.Update
                        .Set("erasure_status", ErasureJobStatus.Failed)
                        .Set(j => j.CompletedAtUtc, DateTime.UtcNow)
                        .AddToSet(j => j.FailedSteps, LostTenantFailReason);

                // A single atomic find-and-modify, so of two concurrent calls for one job only one
                // can match: once the first sets Failed, the InProgress condition fails for the
                // second.
                var matched = await Collection.FindOneAndUpdateAsync(
                    filter,
                    update,
                    new FindOneAndUpdateOptions<CustomerErasureJob, string>
                    {
                        Projection = Builders<CustomerErasureJob>.Projection.Expression(j => j.RequestId),
                    });
                // The projection returns just RequestId as a string; no match gives null, and an
                // empty RequestId is also reported as null, so callers see the two cases alike.
                return string.IsNullOrEmpty(matched) ? null : matched;
            }
            catch (Exception ex)
            {
                AppConfig.LogError(ex, "Error marking lost-tenant erasure job failed: {JobId}", jobId);
                throw new TorroZoException("Failed to mark erasure job failed: " + ex.Message, ex, "DATA_ACCESS_ERROR");
            }
        }
    }
}
