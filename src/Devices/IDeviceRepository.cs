/*
 * Query and update contract for Device rows, plus deletion of ApnToken rows by value. One user may
 * hold several rows with the same DeviceId, so a lookup by user and DeviceId picks one of them.
 * The list and count methods take the same filters, which the tests expect to behave as in the
 * activation repository.
 */
using Ixtetor.Galralin.Domain.Repositories;

namespace Ixtetor.Galralin.IdentityDevice.Devices;

public interface IDeviceRepository : IRepository<Device, Guid>
{
    Task<Device> GetAsync(
        Guid userId,
        string deviceId,
        bool includeDetails = true,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The tests expect the newest matching row to come back. isActive narrows the rows before that
    /// choice, and null comes back when none match.
    /// </summary>
    Task<Device> FindAsync(
        Guid userId,
        string deviceId,
        bool? isActive = null,
        bool includeDetails = true,
        CancellationToken cancellationToken = default);

    Task<List<Device>> GetByDeviceIdAsync(
        string deviceId,
        bool includeDetails = true,
        CancellationToken cancellationToken = default);

    Task<List<Device>> GetListAsync(
        string? filterText = null,
        Guid? userId = null,
        string? deviceId = null,
        string? name = null,
        string? os = null,
        string? model = null,
        DeviceType? type = null,
        bool? isActive = null,
        DateTime? fromDate = null,
        DateTime? toDate = null,
        string? sorting = null,
        int maxResultCount = int.MaxValue,
        int skipCount = 0,
        CancellationToken cancellationToken = default);

    Task<long> GetCountAsync(
        string? filterText = null,
        Guid? userId = null,
        string? deviceId = null,
        string? name = null,
        string? os = null,
        string? model = null,
        DeviceType? type = null,
        bool? isActive = null,
        DateTime? fromDate = null,
        DateTime? toDate = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Newest first in the tests; isActive and exceptIds each narrow the rows only when set.
    /// </summary>
    Task<List<Device>> GetListByUserAsync(
        Guid userId,
        bool? isActive = null,
        IEnumerable<Guid>? exceptIds = null,
        string? sorting = null,
        int maxResultCount = int.MaxValue,
        int skipCount = 0,
        CancellationToken cancellationToken = default);

    Task<List<Device>> GetListByUsersAsync(
        IEnumerable<Guid> userIds,
        bool? isActive = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Sets IsActive and saves at once; throws KeyNotFoundException when the row is missing.
    /// </summary>
    Task<Device> ActivateAsync(
        Guid userId,
        string deviceId,
        bool active,
        CancellationToken cancellationToken = default);

    Task<Device> ActivateAsync(
        Guid id,
        bool active,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the number of rows deleted: tokens that are not stored add nothing, and an empty
    /// list gives 0.
    /// </summary>
    Task<int> DeleteApnTokensAsync(
        IEnumerable<string> tokens,
        CancellationToken cancellationToken = default);
}
