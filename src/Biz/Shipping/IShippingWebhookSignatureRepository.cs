using System;
using System.Threading.Tasks;

namespace TorroZo.Data.Platform.Biz.Shipping
{
    /// <summary>
    /// Repository for processed carrier webhook signatures. Stored in the platform database
    /// (collection: <c>shipping_webhook_processed</c>) so webhook handlers can check / mark
    /// deliveries idempotently.
    /// </summary>
    public interface IShippingWebhookSignatureRepository
    {
        /// <summary>
        /// Blank or null keys report false rather than throwing.
        /// </summary>
        Task<bool> IsProcessedAsync(string? carrierCode, string? signatureId);

        /// <summary>
        /// True only for the call that first records the delivery; false means a replay, a lost
        /// race, or blank keys.
        /// </summary>
        Task<bool> MarkProcessedAsync(string carrierCode, string signatureId, DateTime receivedAt);
    }
}
