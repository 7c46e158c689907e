/*
 * Tests the user and role repositories against the test database. Users are found by id, username
 * and email, and they are listed with an optional search. Roles are found by name, and within one
 * region by a set of names. Role listings can be searched and paged. Both CRUD tests end with a
 * delete followed by a read that returns null.
 */
using TorroZo.Biz.Roles;
using TorroZo.Biz.Users;
using TorroZo.Data.Platform.Biz.Roles;
using TorroZo.Data.Platform.Biz.Users;

namespace TorroZo.Data.Platform.Tests.Users;

public class UserRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Stores_finds_searches_updates_and_deletes_users()
    {
        IUserRepository repository = new UserRepository(Db, Config);
        var ann = await repository.CreateAsync(new User { Username = "ann", Email = "ann@shop.test" });
        await repository.CreateAsync(new User { Username = "bob", Email = "bob@other.test" });

        Assert.Equal(ann.Id, (await repository.GetByUsernameAsync("ann"))!.Id);
        Assert.Equal(ann.Id, (await repository.GetByEmailAsync("ann@shop.test"))!.Id);
        Assert.Equal("bob", Assert.Single(await repository.ListAsync(search: "OTHER")).Username);
        Assert.Equal(2, (await repository.ListAsync()).Count);
        ann.Email = "ann@new.test";
        Assert.True(await repository.UpdateAsync(ann));
        Assert.Equal("ann@new.test", (await repository.GetByIdAsync(ann.Id.ToString()))!.Email);
        Assert.True(await repository.DeleteAsync(ann.Id.ToString()));
        Assert.Null(await repository.GetByIdAsync(ann.Id.ToString()));
    }
}

public class RoleRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Stores_finds_updates_and_deletes_roles()
    {
        IRoleRepository repository = new RoleRepository(Db, Config);
        var admin = await repository.CreateAsync(new Role { Name = "admin", Region = "t1" });

        Assert.Equal(admin.Id, (await repository.GetByNameAsync("admin"))!.Id);
        admin.Description = "Runs the shop";
        Assert.True(await repository.UpdateAsync(admin));
        Assert.Equal("Runs the shop", (await repository.GetByIdAsync(admin.Id.ToString()))!.Description);
        Assert.True(await repository.DeleteAsync(admin.Id.ToString()));
        Assert.Null(await repository.GetByIdAsync(admin.Id.ToString()));
    }

    [Fact]
    public async Task Names_are_looked_up_within_a_tenant_and_listing_searches_name_and_description()
    {
        var repository = new RoleRepository(Db, Config);
        await repository.CreateAsync(new Role { Name = "admin", Region = "t1" });
        await repository.CreateAsync(new Role { Name = "clerk", Region = "t1", Description = "Serves at the Till" });
        await repository.CreateAsync(new Role { Name = "admin", Region = "t2" });

        // Only roles in region t1 are matched, and "owner" has no role, so two are found. The t2
        // admin with the same name is left out.
        Assert.Equal(2, (await repository.GetByNamesAsync("t1", new[] { "admin", "clerk", "owner" })).Count);
        Assert.Equal("t2", Assert.Single(await repository.GetByNamesAsync("t2", new[] { "admin", "clerk" })).Region);
        // Listing search ignores letter case and covers the description: "till" matches "Serves at
        // the Till".
        Assert.Equal("clerk", Assert.Single(await repository.ListAsync(search: "till")).Name);
        // It also matches names across regions, so "ADMIN" finds both admin roles.
        Assert.Equal(2, (await repository.ListAsync(search: "ADMIN")).Count);
        // With three roles stored, these paging arguments return just one role, the remainder
        // after the first two.
        Assert.Single(await repository.ListAsync(2, 2));
    }
}
