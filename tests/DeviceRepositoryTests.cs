using Ixtetor.Galralin.IdentityDevice.Devices;
using Ixtetor.Galralin.IdentityDevice.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Ixtetor.Galralin.IdentityDevice.Tests;

/// <summary>
/// Checks the device repository's reads, list filters, sorting and paging, along with ActivateAsync
/// and DeleteApnTokensAsync. The same seed-then-query pattern is used as for activations. The
/// assertions also show that one user may store the same DeviceId twice, and that the newest row
/// wins a lookup by user and DeviceId. The text filters, whole-day date bounds and paging
/// expectations mirror those for activations, case by case.
/// </summary>
public class DeviceRepositoryTests : StartedModule<Device, IDeviceRepository>
{
    /// <summary>
    /// Static, so these two users serve every test in the class; a test that needs another user
    /// makes a fresh Guid.
    /// </summary>
    private static readonly Guid UserA = Guid.NewGuid();
    private static readonly Guid UserB = Guid.NewGuid();

    /// <summary>
    /// isActive defaults to true; leaving created at default lets the save fill in CreationTime.
    /// </summary>
    private static Device NewDevice(Guid userId, string deviceId, DateTime created = default, string name = "Phone",
        string os = "Android", string model = "Pixel", DeviceType type = DeviceType.Phone, bool isActive = true)
    {
        return new Device
        {
            UserId = userId, DeviceId = deviceId, Name = name, Os = os, Model = model, Type = type,
            IsActive = isActive, CreationTime = created
        };
    }

    /// <summary>
    /// Keeps the repository's order, so an equality check without Order() also tests the sorting.
    /// </summary>
    private static string[] DeviceIds(IEnumerable<Device> devices) => devices.Select(d => d.DeviceId).ToArray();

    [Fact]
    public async Task InsertedDevice_IsReadBackInANewScope()
    {
        await Seed(NewDevice(UserA, "phone-1", name: "Work phone"));

        // Reading in a new scope shows the row was saved, not just tracked by the seeding context.
        var device = await InScope(r => r.GetAsync(UserA, "phone-1"));

        Assert.Equal("Work phone", device.Name);
        // created was left at default, so a non-default value shows the save filled in
        // CreationTime.
        Assert.NotEqual(default, device.CreationTime);
    }

    [Fact]
    public async Task FindAsync_ReturnsNewestMatch_NarrowedByIsActive()
    {
        // UserA gets two phone-1 rows, an older active one and a newer inactive one; UserB's row
        // is the newest of all.
        await Seed(
            NewDevice(UserA, "phone-1", new DateTime(2026, 1, 1), name: "Old", isActive: true),
            NewDevice(UserA, "phone-1", new DateTime(2026, 2, 1), name: "New", isActive: false),
            NewDevice(UserB, "phone-1", new DateTime(2026, 3, 1), name: "Other user"));

        // With no isActive, the newer of UserA's two rows wins even though it is inactive; UserB's
        // later row is ignored.
        Assert.Equal("New", (await InScope(r => r.FindAsync(UserA, "phone-1"))).Name);
        // isActive narrows the rows first, so the older active row is returned.
        Assert.Equal("Old", (await InScope(r => r.FindAsync(UserA, "phone-1", isActive: true))).Name);
        Assert.Null(await InScope(r => r.FindAsync(UserA, "phone-2")));
    }

    [Fact]
    public async Task GetByDeviceIdAsync_ReturnsEveryUsersExactMatches()
    {
        await Seed(NewDevice(UserA, "phone-1"), NewDevice(UserB, "phone-1"), NewDevice(UserA, "phone-10"));

        var devices = await InScope(r => r.GetByDeviceIdAsync("phone-1"));

        // phone-10 contains phone-1 but is left out; both users' exact matches come back, compared
        // without order.
        Assert.Equal(new[] { UserA, UserB }.Order(), devices.Select(d => d.UserId).Order());
    }

    [Fact]
    public async Task GetListAsync_PagesNewestFirstWhenSortingIsBlank_AndGetCountAsyncCountsTheUnpagedList()
    {
        await Seed(
            NewDevice(UserA, "a", new DateTime(2026, 1, 1)),
            NewDevice(UserA, "b", new DateTime(2026, 1, 3)),
            NewDevice(UserA, "c", new DateTime(2026, 1, 2)),
            NewDevice(UserB, "d", new DateTime(2026, 1, 4)));

        // UserA's rows from newest to oldest are b, c, a; the whitespace sorting falls back to
        // that order, and skipping 1 and taking 2 gives c, a.
        var page = await InScope(r =>
            r.GetListAsync(userId: UserA, sorting: " ", maxResultCount: 2, skipCount: 1));

        Assert.Equal(["c", "a"], DeviceIds(page));
        // The count is 3 because paging is not applied and d belongs to UserB.
        Assert.Equal(3, await InScope(r => r.GetCountAsync(userId: UserA)));
        // An explicit sort replaces the default: DeviceId descending gives c, b, a.
        Assert.Equal(["c", "b", "a"],
            DeviceIds(await InScope(r => r.GetListAsync(userId: UserA, sorting: "DeviceId desc"))));
    }

    [Fact]
    public async Task GetListByUserAsync_LeavesOutExceptIds_AndGetListByUsersAsyncTakesSeveralUsers()
    {
        var first = NewDevice(UserA, "a", new DateTime(2026, 1, 1));
        var userC = Guid.NewGuid();
        // c is the only inactive row; d and e belong to UserB and to a third user.
        await Seed(first, NewDevice(UserA, "b", new DateTime(2026, 1, 3)),
            NewDevice(UserA, "c", new DateTime(2026, 1, 2), isActive: false), NewDevice(UserB, "d"),
            NewDevice(userC, "e"));

        // Excluding a by its Id leaves b and then the older c, newest first.
        Assert.Equal(["b", "c"], DeviceIds(await InScope(r => r.GetListByUserAsync(UserA, exceptIds: [first.Id]))));
        // isActive true drops c, leaving b and then a, newest first.
        Assert.Equal(["b", "a"], DeviceIds(await InScope(r => r.GetListByUserAsync(UserA, isActive: true))));
        // Rows of both users come back; the third user's e is left out.
        Assert.Equal(["a", "b", "c", "d"],
            DeviceIds(await InScope(r => r.GetListByUsersAsync([UserA, UserB]))).Order());
        // isActive applies across the users too: c is the only inactive row of UserA and UserB.
        Assert.Equal(["c"], DeviceIds(await InScope(r => r.GetListByUsersAsync([UserA, UserB], isActive: false))));
        // An empty user list gives an empty result rather than an error.
        Assert.Empty(await InScope(r => r.GetListByUsersAsync([])));
    }

    [Fact]
    public async Task ActivateAsync_SavesAtOnce_ByUserAndDeviceId_OrById()
    {
        // The device starts inactive, and its Id is read after Seed has inserted it.
        var device = NewDevice(UserA, "phone-1", isActive: false);
        await Seed(device);

        await InScope(r => r.ActivateAsync(UserA, "phone-1", true));
        // A read in a new scope sees IsActive true, which the test takes as ActivateAsync saving
        // at once.
        Assert.True((await InScope(r => r.GetAsync(UserA, "phone-1"))).IsActive);

        // The overload by Id turns the same row off again.
        await InScope(r => r.ActivateAsync(device.Id, false));
        Assert.False((await InScope(r => r.GetAsync(UserA, "phone-1"))).IsActive);
    }

    [Fact]
    public async Task DeleteApnTokensAsync_DeletesOnlyTheGivenTokens()
    {
        using (var scope = NewScope())
        {
            // Tokens go in through the context and its own save, since the repository inserts
            // Devices, not ApnTokens.
            var dbContext = scope.ServiceProvider.GetRequiredService<IIdentityDeviceDbContext>();
            dbContext.ApnTokens.AddRange(new ApnToken { Token = "t1" }, new ApnToken { Token = "t2" },
                new ApnToken { Token = "t3" });
            await dbContext.SaveChangesAsync();
        }

        // t1 and t3 are stored and unknown is not, so the count of deleted rows is 2.
        Assert.Equal(2, await InScope(r => r.DeleteApnTokensAsync(["t1", "t3", "unknown"])));
        // An empty list deletes nothing and returns 0 rather than failing.
        Assert.Equal(0, await InScope(r => r.DeleteApnTokensAsync([])));

        using var check = NewScope();
        // Only t2 remains, read through a fresh scope's context.
        Assert.Equal(["t2"],
            await check.ServiceProvider.GetRequiredService<IIdentityDeviceDbContext>().ApnTokens
                .Select(t => t.Token).ToListAsync());
    }

    [Fact]
    public async Task ListFilters_EachApplyOnlyWhenSet()
    {
        await Seed(
            NewDevice(UserA, "ios-1", new DateTime(2026, 3, 10, 15, 0, 0), "Work phone", "iOS 18", "iPhone 16"),
            NewDevice(UserA, "and-2", new DateTime(2026, 3, 11, 9, 0, 0), "Tablet", "Android 15", "Galaxy Tab",
                DeviceType.Tablet, isActive: false),
            NewDevice(UserB, "web-3", new DateTime(2026, 3, 12, 0, 30, 0), "Browser", "Linux", "Firefox",
                DeviceType.Web));

        Task<string[]> Search(Func<IDeviceRepository, Task<List<Device>>> list) =>
            InScope(async r => DeviceIds(await list(r)).Order().ToArray());

        // Empty and whitespace strings act as no filter, so all three rows match.
        Assert.Equal(["and-2", "ios-1", "web-3"], await Search(r => r.GetListAsync(" ", deviceId: "", name: "")));
        // The free-text filter reaches Model; only and-2 has Galaxy Tab.
        Assert.Equal(["and-2"], await Search(r => r.GetListAsync("Galaxy")));
        Assert.Equal(["web-3"], await Search(r => r.GetListAsync(userId: UserB)));
        // Text filters match a substring: eb- is inside web-3.
        Assert.Equal(["web-3"], await Search(r => r.GetListAsync(deviceId: "eb-")));
        Assert.Equal(["ios-1"], await Search(r => r.GetListAsync(name: "Work")));
        Assert.Equal(["and-2"], await Search(r => r.GetListAsync(os: "Android")));
        Assert.Equal(["ios-1"], await Search(r => r.GetListAsync(model: "iPhone")));
        Assert.Equal(["web-3"], await Search(r => r.GetListAsync(type: DeviceType.Web)));
        // isActive false keeps only and-2, the one inactive row.
        Assert.Equal(["and-2"], await Search(r => r.GetListAsync(isActive: false)));
        Assert.Equal(["and-2", "web-3"],
            await Search(r => r.GetListAsync(fromDate: new DateTime(2026, 3, 11, 23, 59, 0))));
        // toDate covers its whole day: midnight of and-2's day admits that row at 09:00, while
        // web-3, a day later, is left out.
        Assert.Equal(["and-2", "ios-1"], await Search(r => r.GetListAsync(toDate: new DateTime(2026, 3, 11))));
        // The count takes the same filters: web-3 at 00:30 on the toDate's day is counted, giving
        // 1.
        Assert.Equal(1, await InScope(r => r.GetCountAsync(os: "Linux", toDate: new DateTime(2026, 3, 12))));
    }


    [Fact]
    public async Task MissingDevice_GetAsyncAndActivateAsyncThrow()
    {
        await Seed(NewDevice(UserA, "phone-1"));

        // UserB has no phone-1 row, so GetAsync throws rather than returning null.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => InScope(r => r.GetAsync(UserB, "phone-1")));
        // ActivateAsync by user and DeviceId throws KeyNotFoundException when no such row exists.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => InScope(r => r.ActivateAsync(UserA, "phone-2", true)));
        // The overload by Id throws the same way for an unknown id.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => InScope(r => r.ActivateAsync(Guid.NewGuid(), true)));
    }
}
