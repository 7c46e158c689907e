/*
 * Declares create, read, update and delete access to tax rates; listing takes three nullable
 * filters: active flag, country code and tax class.
 */
using TorroZo.Biz.Tax;

namespace TorroZo.Data.Platform;

public interface ITaxRateRepository
{
    Task<TaxRate?> GetByIdAsync(string id);
    Task<List<TaxRate>> ListAsync(bool? isActive = null, string? countryCode = null, TaxClass? taxClass = null);
    Task<TaxRate?> CreateAsync(TaxRate rate);
    Task<bool> UpdateAsync(TaxRate rate);
    Task<bool> DeleteAsync(string id);
}
