/*
 * Declares storage for handling fee postings; lookup and reversal both key on the same tenant,
 * event type and subject id.
 */
using TorroZo.Biz.Shipping;

namespace TorroZo.Data.Platform;

public interface IHandlingFeePostingRepository
{
    Task<HandlingFeePosting?> GetAsync(string tenantId, HandlingFeeEventType eventType, string subjectId);
    Task<HandlingFeePosting> CreateAsync(HandlingFeePosting posting);
    Task<bool> ReverseAsync(string tenantId, HandlingFeeEventType eventType, string subjectId);
}
