using MongoDB.Bson.Serialization.Attributes;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Biz.Customers;

/// <summary>
/// A job that erases a customer's data on request. Region holds the tenant id the job was created
/// under (or the no-tenant partition); the status is stored as "erasure_status".
/// </summary>
[DbCollection("customer_erasure_jobs")]
public class CustomerErasureJob
{
    public DbObjectId Id { get; set; }

    public string? RequestId { get; set; }

    public DbObjectId CustomerId { get; set; }

    public string? Region { get; set; }

    [BsonElement("erasure_status")]
    public ErasureJobStatus Status { get; set; }

    public List<string> FailedSteps { get; set; } = new();

    public DateTime? CompletedAtUtc { get; set; }
}

public enum ErasureJobStatus
{
    Pending,
    InProgress,
    Completed,
    Failed
}
