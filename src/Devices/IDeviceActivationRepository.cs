/*
 * Query contract for DeviceActivation records. On top of the insert and update of IRepository, it
 * adds lookups by user and DeviceId, by RefId and by lists of users. The repository tests fix its
 * rules: lookups match whole values and list text filters match substrings. Empty or whitespace
 * filters and sorting count as unset, and date bounds take in whole days.
 */
using Ixtetor.Galralin.Domain.Repositories;

namespace Ixtetor.Galralin.IdentityDevice.Devices;

public interface IDeviceActivationRepository : IRepository<DeviceActivation, Guid>
{
    /// <summary>
    /// Throws KeyNotFoundException when no row has both this user and this DeviceId; FindAsync
    /// gives null instead.
    /// </summary>
    Task<DeviceActivation> GetAsync(
        Guid userId,
        string deviceId,
        bool includeDetails = true,
        CancellationToken cancellationToken = default);

    Task<DeviceActivation> FindAsync(
        Guid userId,
        string deviceId,
        bool includeDetails = true,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Matches the whole value: the tests expect REF-10 not to find REF-100.
    /// </summary>
    Task<DeviceActivation> FindByRefIdAsync(
        string refId,
        bool includeDetails = true,
        CancellationToken cancellationToken = default);

    Task<List<DeviceActivation>> GetByDeviceIdAsync(
        string deviceId,
        bool includeDetails = true,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// A blank sorting gives newest first; skipCount and maxResultCount page after the sort.
    /// </summary>
    Task<List<DeviceActivation>> GetListAsync(
        string? filterText = null,
        Guid? userId = null,
        string? deviceId = null,
        string? deviceName = null,
        string? deviceOs = null,
        string? deviceModel = null,
        DeviceType? type = null,
        string? refId = null,
        DeviceActivationStatus? status = null,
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
        string? deviceName = null,
        string? deviceOs = null,
        string? deviceModel = null,
        DeviceType? type = null,
        string? refId = null,
        DeviceActivationStatus? status = null,
        DateTime? fromDate = null,
        DateTime? toDate = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Newest first; exceptIds leaves out rows by their Id.
    /// </summary>
    Task<List<DeviceActivation>> GetListByUserAsync(
        Guid userId,
        IEnumerable<Guid>? exceptIds = null,
        int maxResultCount = int.MaxValue,
        int skipCount = 0,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// An empty userIds gives an empty list, not an error.
    /// </summary>
    Task<List<DeviceActivation>> GetListByUsersAsync(
        IEnumerable<Guid> userIds,
        CancellationToken cancellationToken = default);
}
