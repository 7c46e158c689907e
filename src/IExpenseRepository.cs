/*
 * Storage contract for expenses, with CRUD and a paged listing that can be narrowed by an optional
 * category string.
 */
using TorroZo.Biz.Finance;

namespace TorroZo.Data.Platform;

public interface IExpenseRepository
{
    Task<Expense> GetByIdAsync(string id);
    Task<List<Expense>> ListAsync(int page = 1, int pageSize = 20, string category = null);
    Task<Expense> CreateAsync(Expense expense);
    Task<bool> UpdateAsync(Expense expense);
    Task<bool> DeleteAsync(string id);
}
