using MongoDB.Bson.Serialization.Attributes;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Common.Platform.OmniChannel;

/// <summary>
/// A merchant's prepaid TalvoRo account: its available, pending and reserved balances, usage and
/// auto top-up settings, and the named wallets that the Biz repository moves amounts in. The Biz
/// repository names its collection "talvoro_accounts"; the DbCentre set reaches the same one.
/// </summary>
[DbCollection("talvoro_accounts")]
public class TalvoRoAccount
{
    public DbObjectId Id { get; set; }

    public DbObjectId MerchantId { get; set; }

    public string? MerchantName { get; set; }

    public string? AccountName { get; set; }

    public string? AccountNumber { get; set; }

    public DbObjectId OwnerId { get; set; }

    public string? OwnerType { get; set; }

    public TalvoRoAccountType AccountType { get; set; }

    public EntityStatus Status { get; set; }

    public bool IsActive { get; set; }

    public decimal AvailableBalance { get; set; }

    public decimal PendingBalance { get; set; }

    public decimal ReservedBalance { get; set; }

    public decimal LowBalanceThreshold { get; set; }

    public bool AutoTopUpEnabled { get; set; }

    public decimal AutoTopUpThreshold { get; set; }

    public decimal AutoTopUpAmount { get; set; }

    public decimal CurrentMonthUsage { get; set; }

    public decimal LifetimeUsage { get; set; }

    public DateTime? LastTransactionUtc { get; set; }

    public string? WalletAddress { get; set; }

    public string? EncryptedPrivateKey { get; set; }

    /// <summary>Balances by wallet name.</summary>
    public Dictionary<string, decimal> Wallets { get; set; } = new();

    /// <summary>The sum of the wallets' balances (not stored).</summary>
    [BsonIgnore]
    public decimal TotalBalance => Wallets.Values.Sum();

    public DateTime CreatedOnUtc { get; set; }
}

public enum TalvoRoAccountType
{
    Prepaid,
    Postpaid
}

public class TalvoRoAccountCollection : EntityCollection<TalvoRoAccount>
{
}
