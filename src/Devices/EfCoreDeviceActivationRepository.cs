/*
 * Queries device activation records through Entity Framework Core: single lookups by user and
 * device or by reference id, and filtered, sorted, paged lists with matching counts. Single
 * lookups hand an exact-match predicate to the base repository, while the list and count methods
 * narrow their queries through the shared ApplyFilter. GetListAsync and GetCountAsync take the
 * same filter arguments, so a caller can pair them to show one page and the total across all
 * pages.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading;
using System.Threading.Tasks;
using Ixtetor.Galralin.Domain.Repositories;
using Ixtetor.Galralin.Domain.Repositories.EntityFrameworkCore;
using Ixtetor.Galralin.EntityFrameworkCore;
using Ixtetor.Galralin.IdentityDevice.EntityFrameworkCore;

namespace Ixtetor.Galralin.IdentityDevice.Devices
{
    /// <summary>
    /// Binds the generic repository to IIdentityDeviceDbContext, storing DeviceActivation entities
    /// keyed by Guid.
    /// </summary>
    public class EfCoreDeviceActivationRepository :
        EfCoreRepository<IIdentityDeviceDbContext, DeviceActivation, Guid>,
        IDeviceActivationRepository
    {
        public EfCoreDeviceActivationRepository(IDbContextProvider<IIdentityDeviceDbContext> dbContextProvider)
            : base(dbContextProvider)
        {
        }

        /// <summary>
        /// Both UserId and DeviceId must match exactly here, unlike ApplyFilter, which matches
        /// deviceId as a substring.
        /// </summary>
        public virtual Task<DeviceActivation> GetAsync(
            Guid userId,
            string deviceId,
            bool includeDetails = true,
            CancellationToken cancellationToken = default)
        {
            return base.GetAsync(e => e.UserId == userId && e.DeviceId == deviceId, includeDetails, cancellationToken);
        }

        public virtual Task<DeviceActivation> FindAsync(
            Guid userId,
            string deviceId,
            bool includeDetails = true,
            CancellationToken cancellationToken = default)
        {
            return base.FindAsync(e => e.UserId == userId && e.DeviceId == deviceId, includeDetails, cancellationToken);
        }

        /// <summary>
        /// Uses an exact RefId comparison, whereas the refId filter in ApplyFilter accepts any
        /// record whose RefId contains the text.
        /// </summary>
        public virtual Task<DeviceActivation> FindByRefIdAsync(
            string refId,
            bool includeDetails = true,
            CancellationToken cancellationToken = default)
        {
            return base.FindAsync(e => e.RefId == refId, includeDetails, cancellationToken);
        }

        /// <summary>
        /// Returns every activation whose DeviceId equals deviceId exactly, across all users; the
        /// lambda selects the base predicate overload of GetListAsync, not the filter overload
        /// below.
        /// </summary>
        public virtual Task<List<DeviceActivation>> GetByDeviceIdAsync(
            string deviceId,
            bool includeDetails = true,
            CancellationToken cancellationToken = default)
        {
            return GetListAsync(e => e.DeviceId == deviceId, includeDetails, cancellationToken);
        }

        public async Task<List<DeviceActivation>> GetListAsync(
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
            CancellationToken cancellationToken = default)
        {
            var query = await GetQueryableAsync().ConfigureAwait(false);
            // Each null or blank argument leaves its condition out, so calling with all defaults
            // filters nothing.
            var filteredQuery = ApplyFilter(
                query,
                filterText,
                userId,
                deviceId,
                deviceName,
                deviceOs,
                deviceModel,
                type,
                refId,
                status,
                fromDate,
                toDate);

            // A null or whitespace-only sorting falls back to the default sort; otherwise the
            // string is parsed by System.Linq.Dynamic.Core, so it must name real properties.
            // Sorting comes before paging so that pages do not overlap: with skipCount 20 and
            // maxResultCount 10 the call returns rows 21 to 30 of the sorted result.
            return await filteredQuery
                .OrderBy(string.IsNullOrWhiteSpace(sorting)
                    ? DeviceActivationConsts.GetDefaultSorting(false)
                    : sorting)
                .PageBy(skipCount, maxResultCount)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
        }

        public async Task<long> GetCountAsync(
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
            CancellationToken cancellationToken = default)
        {
            // Counts with the same ApplyFilter criteria as GetListAsync but without sorting or
            // paging, so the result is the total of all matching rows rather than the size of one
            // page.
            var query = await GetDbSetAsync().ConfigureAwait(false);
            return await ApplyFilter(
                query,
                filterText,
                userId,
                deviceId,
                deviceName,
                deviceOs,
                deviceModel,
                type,
                refId,
                status,
                fromDate,
                toDate).LongCountAsync(GetCancellationToken(cancellationToken)).ConfigureAwait(false);
        }

        public virtual async Task<List<DeviceActivation>> GetListByUserAsync(
            Guid userId,
            IEnumerable<Guid>? exceptIds = null,
            int maxResultCount = int.MaxValue,
            int skipCount = 0,
            CancellationToken cancellationToken = default)
        {
            // The ids are materialized once, so the caller's sequence is enumerated a single time.
            // When exceptIds is null, the lifted comparison null > 0 is false, so null and empty
            // both skip the exclusion.
            var exceptIdsList = exceptIds?.ToList();
            var query = await GetQueryableAsync().ConfigureAwait(false);
            // Ordered by the default sorting before PageBy, so pages are stable between calls.
            return await ApplyFilter(query, null, userId)
                .WhereIf(exceptIdsList?.Count > 0, x => !exceptIdsList.Contains(x.Id))
                .OrderBy(DeviceActivationConsts.GetDefaultSorting(false))
                .PageBy(skipCount, maxResultCount)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Returns all matching activations, unsorted and unpaged.
        /// </summary>
        public virtual async Task<List<DeviceActivation>> GetListByUsersAsync(
            IEnumerable<Guid> userIds,
            CancellationToken cancellationToken = default)
        {
            // Copying to an array lets Contains become an IN condition in SQL; an empty userIds
            // therefore matches no rows.
            var ids = userIds.ToArray();
            var query = await GetQueryableAsync().ConfigureAwait(false);
            // ApplyFilter without criteria adds no conditions here; only the user id check below
            // narrows the query.
            return await ApplyFilter(query)
                .Where(x => ids.Contains(x.UserId))
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
        }

        protected virtual IQueryable<DeviceActivation> ApplyFilter(
            IQueryable<DeviceActivation> query,
            string? filterText = null,
            Guid? userId = null,
            string? deviceId = null,
            string? deviceName = null,
            string? deviceOs = null,
            string? deviceModel = null,
            DeviceType? deviceType = null,
            string? refId = null,
            DeviceActivationStatus? status = null,
            DateTime? fromDate = null,
            DateTime? toDate = null)
        {
            // Each WhereIf adds its condition only when that argument is present, and all added
            // conditions must hold together. filterText is the exception: it matches when any of
            // the four device text fields contains it. Date bounds compare calendar dates only, so
            // a toDate taken at any time of day still includes records created later that same
            // day, and equal fromDate and toDate select that one day.
            return query
                .WhereIf(!string.IsNullOrWhiteSpace(filterText), e =>
                    e.DeviceId.Contains(filterText!) ||
                    e.DeviceName.Contains(filterText!) ||
                    e.DeviceOs.Contains(filterText!) ||
                    e.DeviceModel.Contains(filterText!))
                .WhereIf(userId.HasValue, e => e.UserId == userId)
                .WhereIf(!string.IsNullOrWhiteSpace(deviceId), e => e.DeviceId.Contains(deviceId!))
                .WhereIf(!string.IsNullOrWhiteSpace(deviceName), e => e.DeviceName.Contains(deviceName!))
                .WhereIf(!string.IsNullOrWhiteSpace(deviceOs), e => e.DeviceOs.Contains(deviceOs!))
                .WhereIf(!string.IsNullOrWhiteSpace(deviceModel), e => e.DeviceModel.Contains(deviceModel!))
                .WhereIf(deviceType.HasValue, e => e.DeviceType == deviceType)
                .WhereIf(!string.IsNullOrWhiteSpace(refId), e => e.RefId.Contains(refId!))
                .WhereIf(status.HasValue, e => e.Status == status)
                .WhereIf(fromDate.HasValue, e => e.CreationTime.Date >= fromDate!.Value.Date)
                .WhereIf(toDate.HasValue, e => e.CreationTime.Date <= toDate!.Value.Date);
        }
    }
}
