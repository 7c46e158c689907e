/*
 * Stores and reads Expense records in the "expenses" collection of the platform database, offering
 * list, fetch, create, replace and delete. Each method catches any exception, logs it through the
 * app config, and returns an empty list, null or false instead of throwing, so callers must check
 * these results. Listing loads the whole collection, filters it by category in memory, then pages
 * it.
 */
using MongoDB.Driver;
using TorroZo.Biz.Finance;
using TorroZo.Common.Infrastructure;
using TorroZo.Data.Platform;

namespace TorroZo.Data.Platform.Biz.Finance;

public class ExpenseRepository(PlatformDb dbCentre, IAppConfig appConfig)
    : PlatformDbRepository<PlatformDb>(dbCentre, appConfig), IExpenseRepository
{
    public async Task<List<Expense>> ListAsync(int page = 1, int pageSize = 20, string? category = null)
    {
        try
        {
            // Complex logic (Category) is handled in memory.
            var expenses = (await DbCentre.GetMongoDbCollection<Expense>("expenses").FindAsync(x => true)).ToList();
            if (!string.IsNullOrWhiteSpace(category))
            {
                // A null or whitespace category skips this step, so every expense is kept;
                // otherwise the match ignores case, so "travel" also keeps "Travel".
                expenses = expenses.Where(e => string.Equals(e.Category, category, StringComparison.OrdinalIgnoreCase)).ToList();
            }
            // Pages start at 1: page 3 with pageSize 20 skips 40 and returns items 41 to 60, and a
            // page past the end yields an empty list.
            var skip = (page - 1) * pageSize;
            return expenses.Skip(skip).Take(pageSize).ToList();
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error listing expenses: page={Page}, category={Category}", page, category);
            return new List<Expense>();
        }
    }

    public async Task<Expense> GetByIdAsync(string id)
    {
        try
        {
            return await DbCentre.GetMongoDbCollection<Expense>("expenses").FindOneAsync(e => e.Id == new TorroZo.DbObjectId(id));
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error fetching expense by id: {Id}", id);
            return null;
        }
    }

    public async Task<Expense> CreateAsync(Expense expense)
    {
        try
        {
            await DbCentre.GetMongoDbCollection<Expense>("expenses").InsertOneAsync(expense);
            // The same instance passed in is returned once the insert completes.
            return expense;
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error creating expense: Category={Category}", expense.Category);
            return null;
        }
    }

    public async Task<bool> UpdateAsync(Expense expense)
    {
        try
        {
            await DbCentre.GetMongoDbCollection<Expense>("expenses")
                .ReplaceOneAsync(e => e.Id == expense.Id, expense);
            // True means only that the replace call did not throw; it does not tell whether any
            // document had a matching Id.
            return true;
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error updating expense: {Id}", expense.Id);
            return false;
        }
    }

    public async Task<bool> DeleteAsync(string id)
    {
        try
        {
            await DbCentre.GetMongoDbCollection<Expense>("expenses").DeleteOneAsync(e => e.Id == new TorroZo.DbObjectId(id));
            return true;
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error deleting expense: {Id}", id);
            return false;
        }
    }
}
