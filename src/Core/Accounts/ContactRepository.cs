namespace TorroZo.Data.Platform.Core.Accounts;
using MongoDB.Driver;
using Common.Platform.Global;
using Common.Platform.Accounts;
using Restme.MongoDb;

/// <summary>
/// Data access for contacts, stored as whole documents replaced by id.
/// </summary>
public class ContactRepository(PlatformAppConfig appConfig): PlatformDbRepository(appConfig)
{
    /// <summary>
    /// Creates a new user.
    /// </summary>
    /// <param name="contact">The user to create.</param>
    /// <returns>The created user.</returns>
    public async Task<Contact> CreateContactAsync(Contact contact)
    {
        // Overwrites any id already set, so this call always creates a new contact.
        contact.Id = DbObjectId.NewId();
        return await SaveAsync(contact);
    }

    
   

    /// <summary>
    /// Saves a user using upsert operation.
    /// </summary>
    /// <param name="contact">The user to save.</param>
    /// <returns>The saved user.</returns>
    public async Task<Contact> SaveAsync(Contact contact)
    {
        var collection= DbCentre.GetCollection<Contact>();
        // Ensure ID is set
        if (contact.Id == DbObjectId.Empty)
        {
            contact.Id = DbObjectId.NewId();
        }
        var filter = Builders<Contact>.Filter.Eq(p => p.Id, contact.Id);
        var options = new ReplaceOptions { IsUpsert = true };
        await collection.ReplaceOneAsync(filter, contact, options);
        return contact;
    }
}
