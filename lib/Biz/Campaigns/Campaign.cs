/*
 * A merchant's marketing campaign kept in the "campaigns" collection, with a name, a channel type
 * (email, SMS, social or display) and a status enum.
 */
using TorroZo.Restme.MongoDb;

namespace TorroZo.Biz.Campaigns;

/// <summary>A marketing campaign of a merchant.</summary>
[DbCollection("campaigns")]
public class Campaign
{
    public DbObjectId Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public CampaignType Type { get; set; }

    public CampaignStatus Status { get; set; }
}

public enum CampaignType
{
    Email,
    Sms,
    Social,
    Display
}

public enum CampaignStatus
{
    Draft,
    Scheduled,
    Active,
    Paused,
    Completed,
    Cancelled
}
