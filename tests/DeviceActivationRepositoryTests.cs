using Ixtetor.Galralin.IdentityDevice.Devices;
using Microsoft.EntityFrameworkCore;

namespace Ixtetor.Galralin.IdentityDevice.Tests;

/// <summary>
/// Checks the activation repository's lookups, list filters, sorting, paging and RefId uniqueness,
/// seeding rows with Seed and querying through InScope. The assertions pin down rules the interface
/// leaves unstated: lookups match exact values, list text filters match substrings, date bounds
/// cover whole days and the default order is newest first. One test expects an unfiltered count of
/// 1 after storing one row, so each test needs an empty store at its start.
/// </summary>
public class DeviceActivationRepositoryTests : StartedModule<DeviceActivation, IDeviceActivationRepository>
{
    /// <summary>
    /// Static, so these two users serve every test in the class; a test that needs a third user
    /// makes a fresh Guid.
    /// </summary>
    private static readonly Guid UserA = Guid.NewGuid();
    private static readonly Guid UserB = Guid.NewGuid();

    /// <summary>
    /// Leaving created at default lets the save set CreationTime; tests that check order pass
    /// explicit times so that newest first gives a fixed result.
    /// </summary>
    private static DeviceActivation NewActivation(Guid userId, string deviceId, string refId,
        DateTime created = default, string name = "Phone", string os = "Android", string model = "Pixel",
        DeviceType type = DeviceType.Phone, DeviceActivationStatus status = DeviceActivationStatus.Pending)
    {
        return new DeviceActivation
        {
            UserId = userId, DeviceId = deviceId, RefId = refId, DeviceName = name, DeviceOs = os,
            DeviceModel = model, DeviceType = type, Status = status, CreationTime = created
        };
    }

    /// <summary>
    /// Keeps the repository's order, so an equality check without Order() also tests the sorting.
    /// </summary>
    private static string[] RefIds(IEnumerable<DeviceActivation> activations) =>
        activations.Select(a => a.RefId).ToArray();

    [Fact]
    public async Task GetAsyncAndFindAsync_LookUpTheUserAndDevicePair()
    {
        await Seed(NewActivation(UserA, "phone-1", "REF-1"), NewActivation(UserB, "phone-2", "REF-2"));

        Assert.Equal("REF-1", (await InScope(r => r.GetAsync(UserA, "phone-1"))).RefId);
        Assert.Equal("REF-2", (await InScope(r => r.FindAsync(UserB, "phone-2"))).RefId);
        // UserA owns phone-1 and UserB owns phone-2, so a user and a device taken from different
        // rows must not match.
        Assert.Null(await InScope(r => r.FindAsync(UserA, "phone-2")));
    }

    [Fact]
    public async Task FindByRefIdAsync_MatchesTheWholeReference()
    {
        await Seed(NewActivation(UserA, "phone-1", "REF-100"));

        Assert.Equal("phone-1", (await InScope(r => r.FindByRefIdAsync("REF-100"))).DeviceId);
        // REF-10 is a prefix of REF-100, so null here shows a whole-value match, unlike the refId
        // list filter.
        Assert.Null(await InScope(r => r.FindByRefIdAsync("REF-10")));
    }

    [Fact]
    public async Task GetByDeviceIdAsync_ReturnsEveryUsersExactMatches()
    {
        await Seed(NewActivation(UserA, "phone-1", "R1"), NewActivation(UserB, "phone-1", "R2"),
            NewActivation(UserA, "phone-10", "R3"));

        // phone-10 contains phone-1 but is left out; rows of both users come back, in no required
        // order.
        Assert.Equal(["R1", "R2"], RefIds(await InScope(r => r.GetByDeviceIdAsync("phone-1"))).Order());
    }

    [Fact]
    public async Task GetListAsync_PagesNewestFirstWhenSortingIsBlank_AndGetCountAsyncCountsTheUnpagedList()
    {
        await Seed(
            NewActivation(UserA, "a", "R1", new DateTime(2026, 1, 1)),
            NewActivation(UserA, "b", "R2", new DateTime(2026, 1, 3)),
            NewActivation(UserA, "c", "R3", new DateTime(2026, 1, 2)),
            NewActivation(UserB, "d", "R4", new DateTime(2026, 1, 4)));

        // UserA's rows from newest to oldest are R2, R3, R1, and UserB's R4 is filtered out first.
        // The whitespace sorting falls back to newest first, so skipping 1 and taking 2 gives R3,
        // R1.
        var page = await InScope(r =>
            r.GetListAsync(userId: UserA, sorting: " ", maxResultCount: 2, skipCount: 1));

        Assert.Equal(["R3", "R1"], RefIds(page));
        // The count is 3 because paging is not applied and R4 belongs to UserB.
        Assert.Equal(3, await InScope(r => r.GetCountAsync(userId: UserA)));
        // An explicit sort replaces the default: DeviceId c, b, a gives R3, R2, R1.
        Assert.Equal(["R3", "R2", "R1"],
            RefIds(await InScope(r => r.GetListAsync(userId: UserA, sorting: "DeviceId desc"))));
    }

    [Fact]
    public async Task GetListByUserAsync_LeavesOutExceptIds_AndGetListByUsersAsyncTakesSeveralUsers()
    {
        // The test keeps a reference to this row so its Id, filled in when Seed inserts it, can be
        // passed as an excluded id.
        var first = NewActivation(UserA, "a", "R1", new DateTime(2026, 1, 1));
        await Seed(first, NewActivation(UserA, "b", "R2", new DateTime(2026, 1, 3)),
            NewActivation(UserA, "c", "R5", new DateTime(2026, 1, 2)), NewActivation(UserB, "c", "R3"),
            NewActivation(Guid.NewGuid(), "d", "R4"));

        // R1 is excluded, and R2 comes before the older R5, so the result is newest first.
        Assert.Equal(["R2", "R5"], RefIds(await InScope(r => r.GetListByUserAsync(UserA, [first.Id]))));
        // The order is R2, R5, R1; skipping 1 and taking 1 leaves R5.
        Assert.Equal(["R5"], RefIds(await InScope(r => r.GetListByUserAsync(UserA, maxResultCount: 1, skipCount: 1))));
        // Rows of both users come back; the third user's R4 is left out.
        Assert.Equal(["R1", "R2", "R3", "R5"],
            RefIds(await InScope(r => r.GetListByUsersAsync([UserA, UserB]))).Order());
        // An empty user list gives an empty result rather than an error.
        Assert.Empty(await InScope(r => r.GetListByUsersAsync([])));
    }

    [Fact]
    public async Task InsertAsync_WithARefIdAlreadyStored_ThrowsAndKeepsTheFirst()
    {
        await Seed(NewActivation(UserA, "phone-1", "REF-1"));

        // The same RefId under another user and device still fails on save, so RefId must be
        // unique across all rows.
        await Assert.ThrowsAsync<DbUpdateException>(() => Seed(NewActivation(UserB, "phone-2", "REF-1")));

        Assert.Equal(UserA, (await InScope(r => r.FindByRefIdAsync("REF-1"))).UserId);
        // The failed insert stored nothing; the unfiltered count of 1 also requires this test to
        // start with no rows.
        Assert.Equal(1, await InScope(r => r.GetCountAsync()));
    }

    [Fact]
    public async Task ListFilters_EachApplyOnlyWhenSet()
    {
        await Seed(
            NewActivation(UserA, "ios-1", "ACT-111", new DateTime(2026, 3, 10, 15, 0, 0), "Work phone", "iOS 18",
                "iPhone 16"),
            NewActivation(UserA, "and-2", "ACT-222", new DateTime(2026, 3, 11, 9, 0, 0), "Tablet", "Android 15",
                "Galaxy Tab", DeviceType.Tablet, DeviceActivationStatus.Activated),
            NewActivation(UserB, "web-3", "ACT-333", new DateTime(2026, 3, 12, 0, 30, 0), "Browser", "Linux",
                "Firefox", DeviceType.Web, DeviceActivationStatus.Rejected));

        // Sorts the refs so these checks ignore list order and test only which rows match.
        Task<string[]> Search(Func<IDeviceActivationRepository, Task<List<DeviceActivation>>> list) =>
            InScope(async r => RefIds(await list(r)).Order().ToArray());

        // Empty and whitespace strings act as no filter, so all three rows match.
        Assert.Equal(["ACT-111", "ACT-222", "ACT-333"],
            await Search(r => r.GetListAsync(" ", deviceId: "", deviceName: "", refId: " ")));
        // The free-text filter reaches DeviceModel; only ACT-222 has Galaxy Tab.
        Assert.Equal(["ACT-222"], await Search(r => r.GetListAsync("Galaxy")));
        Assert.Equal(["ACT-333"], await Search(r => r.GetListAsync(userId: UserB)));
        // Text filters match a substring: eb- is inside web-3.
        Assert.Equal(["ACT-333"], await Search(r => r.GetListAsync(deviceId: "eb-")));
        Assert.Equal(["ACT-111"], await Search(r => r.GetListAsync(deviceName: "Work")));
        Assert.Equal(["ACT-222"], await Search(r => r.GetListAsync(deviceOs: "Android")));
        Assert.Equal(["ACT-111"], await Search(r => r.GetListAsync(deviceModel: "iPhone")));
        Assert.Equal(["ACT-333"], await Search(r => r.GetListAsync(type: DeviceType.Web)));
        // refId matches a substring here, 22 inside ACT-222, unlike FindByRefIdAsync.
        Assert.Equal(["ACT-222"], await Search(r => r.GetListAsync(refId: "22")));
        Assert.Equal(["ACT-222"], await Search(r => r.GetListAsync(status: DeviceActivationStatus.Activated)));
        // fromDate counts by day. A bound at 23:59 on the day ACT-222 was created at 09:00 still
        // admits it, while ACT-111, a day earlier, is left out.
        Assert.Equal(["ACT-222", "ACT-333"],
            await Search(r => r.GetListAsync(fromDate: new DateTime(2026, 3, 11, 23, 59, 0))));
        // toDate covers its whole day: midnight of ACT-222's day still admits that row at 09:00,
        // while ACT-333, a day later, is left out.
        Assert.Equal(["ACT-111", "ACT-222"], await Search(r => r.GetListAsync(toDate: new DateTime(2026, 3, 11))));
        // The count takes the same filters: ACT-333 at 00:30 on the toDate's day is counted,
        // giving 1.
        Assert.Equal(1, await InScope(r => r.GetCountAsync(deviceOs: "Linux", toDate: new DateTime(2026, 3, 12))));
    }


    [Fact]
    public async Task GetAsync_OnAMissingPair_Throws()
    {
        await Seed(NewActivation(UserA, "phone-1", "REF-1"));

        // UserB has no phone-1 row, so GetAsync throws KeyNotFoundException where FindAsync would
        // give null.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => InScope(r => r.GetAsync(UserB, "phone-1")));
    }
}
