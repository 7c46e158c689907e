/*
 * Stores and looks up customer records in the platform database's Customers collection. Every
 * lookup other than by ID is limited to one merchant. Creating and updating both end in SaveAsync,
 * which gives the customer an ID if it lacks one and then writes the whole record with an upsert.
 * SearchAsync and CountAsync build the same merchant, text and business-type filters, so a caller
 * can page through results and show a matching total; the two filter blocks must be changed
 * together.
 */
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Biz.Customers;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Accounts;

public class CustomerRepository : PlatformDbRepository
{
	public CustomerRepository(PlatformDb dbCentre, IAppConfig appConfig) : base(dbCentre, appConfig)
	{
	}
	
	/// <summary>
	/// Create a new customer
	/// </summary>
	public async Task<Customer> CreateAsync(Customer customer)
	{
		if (customer.Id.IsNullOrEmpty())
			customer.Id = DbObjectId.NewId();
		
		// Any status the caller set is overwritten, so customers created here start Active, while
		// SaveAsync leaves status as it is on updates.
		customer.Status = EntityStatus.Active;
		return await SaveAsync(customer);
	}
	
	/// <summary>
	/// Get customer by ID
	/// </summary>
	public async Task<Customer?> GetByIdAsync(DbObjectId customerId)
	{
		return await DbCentre.Customers
			.Where(c => c.Id == customerId)
			.FetchAsync();
	}
	
	/// <summary>
	/// Update customer
	/// </summary>
	public async Task<Customer> SaveAsync(Customer customer)
	{
		// An empty ID marks a new customer, so the upsert inserts it rather than replacing an
		// existing document.
		if (customer.Id.IsNullOrEmpty())
			customer.Id = DbObjectId.NewId();
		
		// Use upsert to avoid race conditions
		await DbCentre.Customers.ReplaceAsync(customer, upsert: true);
		// The same object passed in is returned, now carrying its ID.
		return customer;
	}
	
	/// <summary>
	/// Get customer by email for a specific merchant
	/// </summary>
	public async Task<Customer?> GetByEmailAsync(string email, DbObjectId merchantId)
	{
		// Scoping by merchant means an email lookup never returns another merchant's customer.
		return await DbCentre.Customers
			.Where(c => c.PrimaryEmail == email && 
							   c.OwnerMerchantId == merchantId)
			.FetchAsync();
	}
	
	/// <summary>
	/// Delete customer
	/// </summary>
	public async Task<bool> DeleteAsync(DbObjectId customerId)
	{
		var result = await DbCentre.Customers
			.Where(c => c.Id == customerId)
			.DeleteAsync();
		
		// True only if a document with this ID was removed; an unknown ID gives false.
		return result.DeletedCount > 0;
	}
	
	/// <summary>
	/// Search customers
	/// </summary>
	public async Task<List<Customer>> SearchAsync(
		DbObjectId merchantId,
		string? searchTerm = null,
		CustomerBusinessType? businessType = null,
		string sortBy = "CreatedOnUtc",
		bool ascending = false,
		int skip = 0,
		int limit = 20)
	{
		var query = DbCentre.Customers
			.Where(c => c.OwnerMerchantId == merchantId);
		
		// Apply filters
		if (!string.IsNullOrEmpty(searchTerm))
		{
			// A match needs the term in the name, or in the email, phone or city where those are
			// present; the null checks keep missing optional fields out of the comparison.
			query = query.Where(c => 
				c.Name.Contains(searchTerm) || 
				(c.PrimaryEmail != null && c.PrimaryEmail.Contains(searchTerm)) ||
				(c.OfficePhone != null && c.OfficePhone.Contains(searchTerm)) ||
				(c.City != null && c.City.Contains(searchTerm)));
		}
		
		if (businessType.HasValue)
		{
			query = query.Where(c => c.BusinessType == businessType.Value);
		}
		
		// Apply sorting
		query = sortBy switch
		{
			"Name" => ascending 
				? query.OrderBy(c => c.Name)
				: query.OrderByDescending(c => c.Name),
			"PrimaryEmail" => ascending
				? query.OrderBy(c => c.PrimaryEmail)
				: query.OrderByDescending(c => c.PrimaryEmail),
			_ => ascending
				? query.OrderBy(c => c.CreatedOnUtc)
				: query.OrderByDescending(c => c.CreatedOnUtc)
		};
		
		// Sorting comes before paging. Any sortBy other than Name or PrimaryEmail falls back to
		// CreatedOnUtc. With the defaults, the newest 20 customers come back; the third page of 20
		// would use skip 40.
		return await query.Skip(skip).Take(limit).ToListAsync() ?? new List<Customer>();
	}
	
	/// <summary>
	/// Get total count of customers
	/// </summary>
	public async Task<long> CountAsync(
		DbObjectId merchantId,
		string? searchTerm = null,
		CustomerBusinessType? businessType = null)
	{
		var query = DbCentre.Customers
			.Where(c => c.OwnerMerchantId == merchantId);
		
		if (!string.IsNullOrEmpty(searchTerm))
		{
			query = query.Where(c => 
				c.Name.Contains(searchTerm) || 
				(c.PrimaryEmail != null && c.PrimaryEmail.Contains(searchTerm)) ||
				(c.OfficePhone != null && c.OfficePhone.Contains(searchTerm)) ||
				(c.City != null && c.City.Contains(searchTerm)));
		}
		
		if (businessType.HasValue)
		{
			query = query.Where(c => c.BusinessType == businessType.Value);
		}
		
		// Counts with SearchAsync's filters but without sorting or paging, which gives the total
		// behind its pages.
		return await query.CountAsync();
	}
	
	/// <summary>
	/// Get all customers for a merchant
	/// </summary>
	public async Task<List<Customer>> GetByMerchantAsync(DbObjectId merchantId)
	{
		var customers = await DbCentre.Customers
			.Where(c => c.OwnerMerchantId == merchantId)
			.ToListAsync();

		// Returns an empty list rather than null if the fetch yields null.
		return customers ?? new List<Customer>();
	}
}
