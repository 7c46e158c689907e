/*
 * Reads and writes customer records in the "customers" collection of the platform MongoDB,
 * fetching that collection from DbCentre on every call. Each operation catches any exception, logs
 * it through AppConfig and returns a neutral result instead: null for lookups and creation, false
 * for update and delete, and an empty list for listing. Callers see failures only through these
 * return values and the log.
 */
using TorroZo.Common.Infrastructure;
using TorroZo.Data.Platform.Biz.Customers;
using TorroZo.Common.Platform.Biz.Customers;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Biz.Customers;

/// <summary>
/// Implementation of customer repository using PlatformDb (MongoDB)
/// </summary>
public class CustomerRepository : PlatformDbRepository<PlatformDb>, ICustomerRepository
{
    /// <summary>
    /// Both dependencies go to the base repository, which exposes them here as DbCentre and
    /// AppConfig.
    /// </summary>
    public CustomerRepository(PlatformDb dbCentre, IAppConfig appConfig)
        : base(dbCentre, appConfig)
    {
    }

    /// <summary>
    /// The string id becomes a DbObjectId inside the filter, so an exception raised there or by the
    /// query is caught, logged with the id and returned as null.
    /// </summary>
    public async Task<Customer?> GetByIdAsync(string id)
    {
        try
        {
            return await DbCentre
                .GetMongoDbCollection<Customer>("customers")
                .FindOneAsync(e => e.Id == new DbObjectId(id));
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error fetching customer by id: {Id}", id);
            return null;
        }
    }

    public async Task<Customer?> GetByEmailAsync(string email)
    {
        try
        {
            return await DbCentre
                .GetMongoDbCollection<Customer>("customers")
                .FindOneAsync(e => e.Email == email);
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error fetching customer by email: {Email}", email);
            return null;
        }
    }

    public async Task<List<Customer>> ListAsync(int page = 1, int pageSize = 20, string? search = null)
    {
        try
        {
            // Every document is loaded first; search and paging then run in memory on that list.
            var customers = (await DbCentre
                .GetMongoDbCollection<Customer>("customers")
                .FindAsync(e => true))
                .ToList();

            // Apply search if provided
            if (!string.IsNullOrWhiteSpace(search))
            {
                // Search is a case-insensitive substring match over first name, last name and
                // email, so "ann" matches a first name of "Joanna".
                var searchLower = search.ToLower();
                customers = customers
                    .Where(e =>
                        e.FirstName.ToLower().Contains(searchLower) ||
                        e.LastName.ToLower().Contains(searchLower) ||
                        e.Email.ToLower().Contains(searchLower))
                    .ToList();
            }

            // Apply pagination
            var skip = (page - 1) * pageSize;
            // Pages start at 1: page 3 with pageSize 20 skips 40 matches and returns the 41st to
            // 60th, or fewer if the list ends sooner.
            return customers
                .Skip(skip)
                .Take(pageSize)
                .ToList();
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error listing customers: page={Page}, search={Search}", page, search);
            return new List<Customer>();
        }
    }

    public async Task<Customer?> CreateAsync(Customer customer)
    {
        try
        {
            await DbCentre
                .GetMongoDbCollection<Customer>("customers")
                .InsertOneAsync(customer);

            // The same instance that was passed in is returned once the insert completes.
            return customer;
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error creating customer: {Email}", customer.Email);
            return null;
        }
    }

    public async Task<bool> UpdateAsync(Customer customer)
    {
        try
        {
            await DbCentre
                .GetMongoDbCollection<Customer>("customers")
                .ReplaceOneAsync(e => e.Id == customer.Id, customer);
            // True means only that the replace, matched on customer.Id, finished without an
            // exception.
            return true;
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error updating customer: {Id}", customer.Id);
            return false;
        }
    }

    public async Task<bool> DeleteAsync(string id)
    {
        try
        {
            await DbCentre
                .GetMongoDbCollection<Customer>("customers")
                .DeleteOneAsync(e => e.Id == new DbObjectId(id));
            // Likewise, true means only that the delete finished without throwing.
            return true;
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error deleting customer: {Id}", id);
            return false;
        }
    }
}
