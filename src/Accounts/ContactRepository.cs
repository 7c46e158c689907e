/*
 * Reads and writes Contact documents in the platform database; creating and saving both give a
 * contact with no id a new one before it is written.
 */
using System.Threading.Tasks;
using TorroZo;
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Accounts;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Accounts;

public class ContactRepository(PlatformDb dbCentre, IAppConfig appConfig): PlatformDbRepository(dbCentre, appConfig)
{
    public async Task<Contact?> GetContactAsync(ContactQuery query)
    {
        // Yields null when the query's filter matches no contact.
        return await DbCentre.Contacts.FirstOrDefaultAsync(query.WhereConditionBson());
    }

    public async Task<Contact> CreateContactAsync(Contact contact)
    {
        // Only a contact without an id is marked Created; one that already has an id keeps its
        // current status.
        if (contact.Id.IsNullOrEmpty())
        {
            contact.Id = TorroZo.DbObjectId.NewId();
            contact.Status = EntityStatus.Created;
        }

        return await SaveAsync(contact);
    }

    public async Task<Contact> SaveAsync(Contact contact)
    {
        if (contact.Id.IsNullOrEmpty())
        {
            contact.Id = TorroZo.DbObjectId.NewId();
        }

        await DbCentre.Contacts.ReplaceAsync(contact, true);

        return contact;
    }
}
