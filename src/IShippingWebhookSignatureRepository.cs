namespace TorroZo.Data.Platform;

/// <summary>
/// Tracks webhook signature IDs to prevent replay attacks.
/// </summary>
public interface IShippingWebhookSignatureRepository
{
    /// <summary>
    /// Checks if a signature has already been processed.
    /// </summary>
    Task<bool> IsProcessedAsync(string carrierCode, string signatureId);
    
    /// <summary>
    /// Marks a signature as processed.
    /// </summary>
    Task<bool> MarkProcessedAsync(string carrierCode, string signatureId, DateTime receivedAt);
}
