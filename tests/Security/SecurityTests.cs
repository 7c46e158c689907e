/*
 * Tests the security repositories: permissions, permission groups, permission templates per role,
 * the permission and data protection audit logs, and staff impersonation grants. The permission
 * and group tests put a CacheManager on Config before building the repository, and the permission
 * tests run both with and without it, so the same assertions show that writes keep cached reads
 * current. The role template repository receives a MemoryCache instead. Most steps read, write,
 * then read again, so a stale cache entry or a duplicate record fails the following assertion.
 */
using Microsoft.Extensions.Caching.Memory;
using TorroZo.Common.Platform.Security;
using TorroZo.Data.Platform.Security;
using TorroZo.Restme.Caching;

namespace TorroZo.Data.Platform.Tests.Security;

public class PermissionRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    /// <summary>
    /// The cache has to be on Config before the repository is constructed; when cached is false,
    /// Config.Cache stays as DbTest left it.
    /// </summary>
    private PermissionRepository Repository(bool cached)
    {
        if (cached) Config.Cache = new CacheManager();
        return new PermissionRepository(Db, Config);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Stores_permissions_and_lists_the_active_ones_by_category_then_order(bool cached)
    {
        var repository = Repository(cached);
        var edit = await repository.CreateAsync(new Permission { Code = "orders.edit", Category = "orders", SortOrder = 2, IsActive = true });
        // With caching on, this read fills the cached active list, so the later listing passes
        // only if the creates below invalidate it.
        Assert.Equal(new[] { "orders.edit" }, (await repository.GetAllActiveAsync()).Select(p => p.Code));

        await repository.CreateAsync(new Permission { Code = "orders.view", Category = "orders", SortOrder = 1, IsActive = true });
        await repository.CreateAsync(new Permission { Code = "admin.all", Category = "admin", IsActive = true });
        // Inactive, so it never appears among the active permissions.
        await repository.CreateAsync(new Permission { Code = "old", Category = "admin" });

        // Active permissions sort by category first, admin before orders, and then by SortOrder,
        // so orders.view with 1 precedes orders.edit with 2.
        Assert.Equal(new[] { "admin.all", "orders.view", "orders.edit" }, (await repository.GetAllActiveAsync()).Select(p => p.Code));
        Assert.Equal(edit.Id, (await repository.GetByIdAsync(edit.Id))!.Id);
        Assert.Equal(edit.Id, (await repository.GetByCodeAsync("orders.edit"))!.Id);
        // Duplicate ids collapse into one and unknown ids are skipped, which leaves a single
        // permission.
        Assert.Single(await repository.GetByIdsAsync(new List<DbObjectId> { edit.Id, edit.Id, DbObjectId.NewId() }));
        Assert.True(await repository.CodeExistsAsync("orders.edit"));
        // The second argument excludes a permission id, so a code held only by that permission
        // does not count as taken.
        Assert.False(await repository.CodeExistsAsync("orders.edit", edit.Id));

        edit.Code = "orders.change";
        await repository.UpdateAsync(edit);
        // Once the code has changed, a lookup by the old code finds nothing, whether or not a
        // cache is in use.
        Assert.Null(await repository.GetByCodeAsync("orders.edit"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Upsert_by_code_keeps_the_id_and_soft_delete_spares_protected_permissions(bool cached)
    {
        var repository = Repository(cached);
        var first = await repository.UpsertByCodeAsync(new Permission { Code = "catalog.edit", Name = "Edit", IsActive = true });
        // Same code as the first upsert, so this updates the existing record rather than adding a
        // second one.
        var second = await repository.UpsertByCodeAsync(new Permission { Code = "catalog.edit", Name = "Edit catalog", IsActive = true });
        var locked = await repository.CreateAsync(new Permission { Code = "root", ProtectionLevel = PermissionProtectionLevel.Critical, IsActive = true });

        Assert.Equal(first.Id, second.Id);
        // Reads the collection directly to show that only one document holds the code and that it
        // carries the newer name.
        Assert.Equal("Edit catalog", Assert.Single(await Db.Permissions.Where(p => p.Code == "catalog.edit").ToListAsync()).Name);
        // A permission with Critical protection refuses soft deletion by throwing.
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.SoftDeleteAsync(locked.Id));
        Assert.True(await repository.SoftDeleteAsync(first.Id));
        // An unknown id returns false rather than throwing.
        Assert.False(await repository.SoftDeleteAsync(DbObjectId.NewId()));
        // The soft-deleted permission drops out of the active list, and only the protected one
        // remains.
        Assert.Equal(new[] { "root" }, (await repository.GetAllActiveAsync()).Select(p => p.Code));
    }
}

public class PermissionGroupRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Creates_upserts_and_deletes_groups_through_the_cache()
    {
        Config.Cache = new CacheManager();
        var repository = new PermissionGroupRepository(Db, Config);
        var sales = await repository.CreateAsync(new PermissionGroup { Code = "sales", SortOrder = 2, IsActive = true });
        // This read fills the cached active list before the second group is added.
        Assert.Single(await repository.GetAllActiveAsync());
        await repository.CreateAsync(new PermissionGroup { Code = "admin", SortOrder = 1, IsActive = true });
        // The result goes unused; the call puts sales into the code cache, so the assertions below
        // show that the upsert replaced that cached entry.
        await repository.GetByCodeAsync("sales");
        var upserted = await repository.UpsertByCodeAsync(new PermissionGroup { Code = "sales", SortOrder = 3, IsActive = true });

        Assert.Equal(sales.Id, upserted.Id);
        // Groups list by SortOrder: admin with 1, then sales, whose SortOrder is now 3.
        Assert.Equal(new[] { "admin", "sales" }, (await repository.GetAllActiveAsync()).Select(g => g.Code));
        Assert.Equal(3, (await repository.GetByCodeAsync("sales"))!.SortOrder);
        Assert.Equal(3, (await repository.GetByIdAsync(sales.Id))!.SortOrder);
        // After the delete, reads by id and by code return null and the active list loses sales,
        // so the delete clears every cached view.
        Assert.True(await repository.DeleteAsync(sales.Id));
        Assert.Null(await repository.GetByIdAsync(sales.Id));
        Assert.Null(await repository.GetByCodeAsync("sales"));
        Assert.Equal(new[] { "admin" }, (await repository.GetAllActiveAsync()).Select(g => g.Code));
    }
}

public class RolePermissionTemplateRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Keeps_one_template_per_role_and_clears_the_cache_on_writes()
    {
        var repository = new RolePermissionTemplateRepository(Db, Config, new MemoryCache(new MemoryCacheOptions()));
        // No template exists for the role yet, so the read returns null.
        Assert.Null(await repository.GetByRoleAsync(PlatformRole.Support));
        var permission = DbObjectId.NewId();

        var created = await repository.UpsertByRoleAsync(new RolePermissionTemplate { Role = PlatformRole.Support, IsActive = true });
        // A second upsert for the same role returns the same record instead of a new one.
        var again = await repository.UpsertByRoleAsync(new RolePermissionTemplate { Role = PlatformRole.Support, IsActive = true });
        Assert.Equal(created.Id, again.Id);
        // Read before the permission update, to show that the update leaves an object already
        // handed out unchanged.
        var read = (await repository.GetByRoleAsync(PlatformRole.Support))!;
        Assert.True(await repository.UpdatePermissionsAsync(PlatformRole.Support, new List<DbObjectId> { permission }));
        Assert.Empty(read.PermissionIds);
        // No Admin template exists yet, so the update finds nothing and returns false.
        Assert.False(await repository.UpdatePermissionsAsync(PlatformRole.Admin, new List<DbObjectId>()));
        await repository.CreateAsync(new RolePermissionTemplate { Role = PlatformRole.Admin, IsActive = true });

        // A fresh read after the update carries the new permission list, so the earlier cached
        // read was dropped.
        Assert.Equal(new[] { permission }, (await repository.GetByRoleAsync(PlatformRole.Support))!.PermissionIds);
        // The Support and Admin templates are both active.
        Assert.Equal(2, (await repository.GetAllActiveAsync()).Count);
    }
}

public class PermissionAuditLogRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Logs_changes_and_finds_them_by_action_contact_and_permission()
    {
        var repository = new PermissionAuditLogRepository(Db, Config);
        var contact = DbObjectId.NewId();
        var permission = DbObjectId.NewId();
        var granted = await repository.CreateAsync(new PermissionAuditLog
        {
            ContactId = contact, Action = PermissionAuditAction.PermissionsGranted, GrantedPermissionIds = new() { permission }
        });
        await repository.CreateAsync(new PermissionAuditLog
        {
            ContactId = contact, Action = PermissionAuditAction.PermissionsRevoked, RevokedPermissionIds = new() { permission }
        });
        await repository.CreateAsync(new PermissionAuditLog { ContactId = DbObjectId.NewId(), Action = PermissionAuditAction.PermissionsGranted });

        Assert.Equal(2, (await repository.GetByActionAsync(PermissionAuditAction.PermissionsGranted)).Count);
        // A toDate a minute before the first entry was created excludes every entry.
        Assert.Empty(await repository.GetByActionAsync(PermissionAuditAction.PermissionsGranted, toDate: granted.CreatedOnUtc.AddMinutes(-1)));
        // The permission id appears in one entry's granted list and in the other entry's revoked
        // list, and both are found.
        Assert.Equal(2, (await repository.GetByPermissionIdAsync(permission)).Count);
        Assert.Equal(2, await repository.CountByContactIdAsync(contact));
        // A cutoff a minute in the future removes all three entries and returns how many were
        // deleted.
        Assert.Equal(3, await repository.DeleteOlderThanAsync(DateTime.UtcNow.AddMinutes(1)));
    }
}

public class DataProtectionAuditLogRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    [Fact]
    public async Task Records_requests_with_a_reference_and_counts_them_by_action()
    {
        var repository = new DataProtectionAuditLogRepository(Db, Config);
        var merchant = DbObjectId.NewId();
        var erasure = await repository.CreateAsync(new DataProtectionAuditLog
        {
            OwnerMerchantId = merchant, Action = DataProtectionAction.Erasure, Status = DataProtectionRequestStatus.Received
        });
        await repository.CreateAsync(new DataProtectionAuditLog
        {
            OwnerMerchantId = merchant, RequestId = "given", Action = DataProtectionAction.DataExport,
            Status = DataProtectionRequestStatus.Completed
        });
        await repository.CreateAsync(new DataProtectionAuditLog { OwnerMerchantId = DbObjectId.NewId(), Action = DataProtectionAction.Erasure });

        // Without a RequestId, create builds one from the DPR prefix, the current UTC date as
        // yyyyMMdd and the new id; the second entry keeps the "given" it was created with.
        Assert.Equal($"DPR-{DateTime.UtcNow:yyyyMMdd}-{erasure.Id}", erasure.RequestId);
        Assert.Equal(erasure.Id, (await repository.GetByRequestIdAsync(erasure.RequestId!))!.Id);
        // With no merchant argument the search spans merchants, so both erasures count.
        Assert.Equal(2, (await repository.GetByActionAsync(DataProtectionAction.Erasure)).Count);
        Assert.Single(await repository.GetByActionAsync(DataProtectionAction.Erasure, merchant));
        // Only the erasure, in Received status, is pending; the completed export is not.
        Assert.Equal(erasure.Id, Assert.Single(await repository.GetPendingRequestsAsync(merchant)).Id);
        // The statistics count the merchant's entries per action inside the time window.
        var statistics = await repository.GetComplianceStatisticsAsync(DateTime.UtcNow.AddHours(-1), DateTime.UtcNow.AddHours(1), merchant);
        Assert.Equal(1, statistics[DataProtectionAction.Erasure]);
        Assert.Equal(1, statistics[DataProtectionAction.DataExport]);
        // A cutoff nine years ahead removes all three logs across both merchants.
        Assert.Equal(3, await repository.DeleteExpiredLogsAsync(DateTime.UtcNow.AddYears(9)));
    }
}

public class StaffImpersonationPermissionRepositoryTests(StandIn standIn) : DbTest(standIn)
{
    private readonly DbObjectId _staff = DbObjectId.NewId();
    private readonly DbObjectId _merchant = DbObjectId.NewId();
    /// <summary>
    /// Short names for the two access levels used throughout these tests.
    /// </summary>
    private const StaffImpersonationAccessLevel Full = StaffImpersonationAccessLevel.Full, Support = StaffImpersonationAccessLevel.Support;

    [Fact]
    public async Task Granting_again_updates_the_permission_and_revoking_ends_it()
    {
        var repository = new StaffImpersonationPermissionRepository(Db, Config);
        var first = await repository.GrantPermissionAsync(_staff, _merchant, StaffImpersonationAccessLevel.ReadOnly);
        // Granting again for the same staff member and merchant updates the same record with the
        // new level and reason.
        var second = await repository.GrantPermissionAsync(_staff, _merchant, Full, reason: "audit");

        Assert.Equal(first.Id, second.Id);
        var stored = (await repository.GetPermissionAsync(_staff, _merchant))!;
        Assert.Equal((Full, "audit"), (stored.AccessLevel, stored.Reason));
        Assert.True(await repository.RevokePermissionAsync(_staff, _merchant));
        // A second revoke finds no active grant and returns false.
        Assert.False(await repository.RevokePermissionAsync(_staff, _merchant));
        // A revoked grant is no longer returned by GetPermissionAsync.
        Assert.Null(await repository.GetPermissionAsync(_staff, _merchant));

        // A grant after a revoke creates a new record rather than reviving the old one.
        var renewed = await repository.GrantPermissionAsync(_staff, _merchant, Support);
        Assert.NotEqual(first.Id, renewed.Id);
        // The revoked first record is the only inactive grant this staff member has.
        Assert.Single(await repository.GetAllWithFilteringAsync(staffContactId: _staff, isActive: false));
    }

    [Fact]
    public async Task Only_staff_inside_their_window_can_impersonate()
    {
        var repository = new StaffImpersonationPermissionRepository(Db, Config);
        var now = DateTime.UtcNow;
        var open = await repository.GrantPermissionAsync(_staff, _merchant, Support);
        // This grant's window ended a minute ago.
        await repository.GrantPermissionAsync(DbObjectId.NewId(), _merchant, Full, validUntilUtc: now.AddMinutes(-1));
        // This grant becomes valid only an hour from now.
        var later = await repository.GrantPermissionAsync(DbObjectId.NewId(), _merchant, Full, validFromUtc: now.AddHours(1));
        var windowed = await repository.GrantPermissionAsync(DbObjectId.NewId(), _merchant, Full,
            validFromUtc: now.AddHours(-1), validUntilUtc: now.AddHours(1));
        // Granted and then revoked at once, so it starts out inactive.
        var revoked = await repository.GrantPermissionAsync(DbObjectId.NewId(), _merchant, Full);
        await repository.RevokePermissionAsync(revoked.StaffContactId, _merchant);
        // Same staff member but another merchant, so it counts for the staff member but not for
        // this merchant.
        await repository.GrantPermissionAsync(_staff, DbObjectId.NewId(), Full);

        // Only active grants whose window contains the present qualify: the open-ended one and the
        // one inside its window; Order() makes the comparison independent of the order of the
        // results.
        Assert.Equal(new[] { open.Id, windowed.Id }.Order(), (await repository.GetStaffWhoCanImpersonateAsync(_merchant)).Select(p => p.Id).Order());
        Assert.Equal(2, (await repository.GetActivePermissionsForStaffAsync(_staff)).Count);
        // Reactivating the revoked grant makes it eligible again, which raises the count to 3.
        await repository.UpdatePermissionAsync(revoked.Id, isActive: true);
        Assert.Equal(3, (await repository.GetStaffWhoCanImpersonateAsync(_merchant)).Count);

        // Granting again updates the existing record for this staff member, and the revoke then
        // leaves them with no active grant.
        await repository.GrantPermissionAsync(later.StaffContactId, _merchant, Support);
        Assert.True(await repository.RevokePermissionAsync(later.StaffContactId, _merchant));
        Assert.Empty(await repository.GetAllWithFilteringAsync(staffContactId: later.StaffContactId, isActive: true));
    }
}
