/*
 * Looks up legacy user records by email, by username, or by either one. Each lookup returns the
 * first matching record, or null when none matches.
 */
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Old.Accounts;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Old.Accounts;

public class LegacyUserRepository : PlatformDbRepository
{
    public LegacyUserRepository(PlatformDb dbCentre, IAppConfig appConfig) : base(dbCentre, appConfig)
    {
    }

    public async Task<LegacyUser?> GetLegacyUserByEmailAsync(string email)
    {
        // Compares with plain equality, so how case is matched depends on the query translation
        // and the database.
        return await DbCentre
            .GetQuery<LegacyUser>()
            .Where(u => u.Email == email)
            .FirstOrDefaultAsync();
    }

    public async Task<LegacyUser?> GetLegacyUserByUsernameAsync(string username)
    {
        return await DbCentre
            .GetQuery<LegacyUser>()
            .Where(u => u.Username == username)
            .FirstOrDefaultAsync();
    }

    public async Task<LegacyUser?> GetLegacyUserByEmailOrUsernameAsync(string emailOrUsername)
    {
        // If the value is one user's email and another user's username, whichever record comes
        // first is returned, since no order is applied.
        return await DbCentre
            .GetQuery<LegacyUser>()
            .Where(u => u.Email == emailOrUsername || u.Username == emailOrUsername)
            .FirstOrDefaultAsync();
    }
}
