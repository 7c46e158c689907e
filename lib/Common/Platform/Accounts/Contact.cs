using MongoDB.Bson;

namespace TorroZo.Common.Platform.Accounts;

/// <summary>A person who signs in: a merchant's staff member or a customer's contact.</summary>
public class Contact
{
    public DbObjectId Id { get; set; }

    public DbObjectId? OwnerMerchantId { get; set; }

    public string? Email { get; set; }

    public string? FirstName { get; set; }

    public string? LastName { get; set; }

    public EntityStatus Status { get; set; }
}

/// <summary>Finds one contact by whichever of its fields are set.</summary>
public class ContactQuery : EntityQuery
{
    public DbObjectId? Id { get; set; }

    public DbObjectId? OwnerMerchantId { get; set; }

    public string? Email { get; set; }

    public EntityStatus? Status { get; set; }

    /// <summary>The set fields as one filter document; with none set it matches every contact.</summary>
    public BsonDocument WhereConditionBson()
    {
        var condition = new BsonDocument();
        if (Id.IsNotNullOrEmpty()) condition["_id"] = Id!.Value.ToObjectId();
        if (OwnerMerchantId.IsNotNullOrEmpty()) condition[nameof(Contact.OwnerMerchantId)] = OwnerMerchantId!.Value.ToObjectId();
        if (Email.IsNotNullOrEmpty()) condition[nameof(Contact.Email)] = Email;
        if (Status != null) condition[nameof(Contact.Status)] = (int)Status.Value;
        return condition;
    }
}
