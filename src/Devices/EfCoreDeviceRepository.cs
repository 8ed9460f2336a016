/*
 * Reads and updates Device rows through an EF Core context, built on a generic repository base
 * that supplies the context, the DbSet and the basic get, list and update calls. Lookups by user
 * and device id, filtered paged listing, counting, activation toggling and bulk deletion of APN
 * token rows sit on top of it. Listing and counting share ApplyFilter, so the same arguments
 * select the same rows in both, and a count can sit beside a page of results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Ixtetor.Galralin.Data;
using Ixtetor.Galralin.EntityFrameworkCore;
using Ixtetor.Galralin.IdentityDevice.EntityFrameworkCore;
using Ixtetor.Galralin.Domain.Repositories;
using Ixtetor.Galralin.Domain.Repositories.EntityFrameworkCore;

namespace Ixtetor.Galralin.IdentityDevice.Devices
{
    /// <summary>
    /// The context provider goes straight to the base repository, which resolves the context and
    /// DbSet used by every method here.
    /// </summary>
    public class EfCoreDeviceRepository(IDbContextProvider<IIdentityDeviceDbContext> dbContextProvider)
        : EfCoreRepository<IIdentityDeviceDbContext, Device, Guid>(dbContextProvider),
            IDeviceRepository
    {
        public virtual Task<Device> GetAsync(
            Guid userId,
            string deviceId,
            bool includeDetails = true,
            CancellationToken cancellationToken = default)
        {
            // Hands the user and device id match to the base repository's predicate overload, so
            // not-found handling comes from the base.
            return GetAsync(
                e => e.UserId == userId && e.DeviceId == deviceId,
                includeDetails,
                cancellationToken
            );
        }

        public virtual async Task<Device> FindAsync(
            Guid userId,
            string deviceId,
            bool? isActive = null,
            bool includeDetails = true,
            CancellationToken cancellationToken = default)
        {
            // With includeDetails the query starts from the base's detail-loading queryable;
            // without it the plain DbSet is used.
            var queryable = includeDetails ? await WithDetailsAsync().ConfigureAwait(false) : await GetDbSetAsync().ConfigureAwait(false);

            // Several rows can share a user and device id, so sorting newest CreationTime first
            // makes FirstOrDefault return the latest one. With isActive null the active filter is
            // skipped and a row in either state can be returned.
            return await queryable.OrderByDescending(e => e.CreationTime)
                .Where(e => e.UserId == userId && e.DeviceId == deviceId)
                .WhereIf(isActive.HasValue, e => e.IsActive == isActive.Value)
                .FirstOrDefaultAsync(GetCancellationToken(cancellationToken))
                .ConfigureAwait(false);
        }

        public virtual Task<List<Device>> GetByDeviceIdAsync(
            string deviceId,
            bool includeDetails = true,
            CancellationToken cancellationToken = default)
        {
            // Matches the device id exactly across all users, unlike ApplyFilter's deviceId, which
            // matches a substring.
            return GetListAsync(e => e.DeviceId == deviceId, includeDetails, cancellationToken);
        }

        public async Task<List<Device>> GetListAsync(
            string filterText = null,
            Guid? userId = null,
            string deviceId = null,
            string name = null,
            string os = null,
            string model = null,
            DeviceType? type = null,
            bool? isActive = null,
            DateTime? fromDate = null,
            DateTime? toDate = null,
            string sorting = null,
            int maxResultCount = int.MaxValue,
            int skipCount = 0,
            CancellationToken cancellationToken = default)
        {
            // The listing starts from the queryable, while GetCountAsync starts from the DbSet,
            // since a count loads no entities.
            var query = await GetQueryableAsync().ConfigureAwait(false);

            // The sorting string is parsed at runtime by System.Linq.Dynamic.Core; a null or blank
            // value falls back to DeviceConsts' default sort. PageBy skips then takes, so the
            // defaults of 0 and int.MaxValue return every matching row.
            return await ApplyFilter(query, filterText, userId, deviceId, name, os, model, type, isActive, fromDate,
                    toDate)
                .OrderBy(string.IsNullOrWhiteSpace(sorting) ? DeviceConsts.GetDefaultSorting(false) : sorting)
                .PageBy(skipCount, maxResultCount)
                .ToListAsync(cancellationToken).ConfigureAwait(false);
        }

        public async Task<long> GetCountAsync(
            string filterText = null,
            Guid? userId = null,
            string deviceId = null,
            string name = null,
            string os = null,
            string model = null,
            DeviceType? type = null,
            bool? isActive = null,
            DateTime? fromDate = null,
            DateTime? toDate = null,
            CancellationToken cancellationToken = default)
        {
            // Uses the same ApplyFilter arguments as GetListAsync but applies no sorting or
            // paging, giving the total before a page is cut.
            var query = await GetDbSetAsync().ConfigureAwait(false);

            return await ApplyFilter(query, filterText, userId, deviceId, name, os, model, type, isActive, fromDate,
                    toDate)
                .LongCountAsync(GetCancellationToken(cancellationToken)).ConfigureAwait(false);
        }

        public virtual async Task<List<Device>> GetListByUserAsync(
            Guid userId,
            bool? isActive = null,
            IEnumerable<Guid> exceptIds = null,
            string sorting = null,
            int maxResultCount = int.MaxValue,
            int skipCount = 0,
            CancellationToken cancellationToken = default)
        {
            // The ids are copied to a list once, so the Contains check can be sent to the database
            // as a list of values. A null or empty list skips the exclusion.
            var exceptIdsList = exceptIds?.ToList();
            var query = await GetQueryableAsync().ConfigureAwait(false);

            return await ApplyFilter(query, userId: userId, isActive: isActive)
                .WhereIf(exceptIdsList?.Count > 0, x => !exceptIdsList.Contains(x.Id))
                .OrderBy(string.IsNullOrWhiteSpace(sorting) ? DeviceConsts.GetDefaultSorting(false) : sorting)
                .PageBy(skipCount, maxResultCount)
                .ToListAsync(cancellationToken).ConfigureAwait(false);
        }

        public virtual async Task<List<Device>> GetListByUsersAsync(IEnumerable<Guid> userIds, bool? isActive = null,
            CancellationToken cancellationToken = default)
        {
            // Passing null for userIds makes ToList throw; an empty collection matches no rows.
            var ids = userIds.ToList();
            var query = await GetQueryableAsync().ConfigureAwait(false);

            return await ApplyFilter(query, isActive: isActive)
                .Where(x => ids.Contains(x.UserId))
                .ToListAsync(cancellationToken).ConfigureAwait(false);
        }

        public virtual async Task<Device> ActivateAsync(
            Guid userId,
            string deviceId,
            bool active,
            CancellationToken cancellationToken = default)
        {
            // Loads the row without details, flips IsActive and saves at once through UpdateAsync
            // with its save flag set to true. The other overload does the same by primary key.
            var device = await GetAsync(userId, deviceId, false, GetCancellationToken(cancellationToken))
                .ConfigureAwait(false);
            device.IsActive = active;
            return await UpdateAsync(device, true, GetCancellationToken(cancellationToken)).ConfigureAwait(false);
        }

        public virtual async Task<Device> ActivateAsync(
            Guid id,
            bool active,
            CancellationToken cancellationToken = default)
        {
            // Looks the device up by its Guid key instead of the user and device id pair.
            var device = await GetAsync(id, false, GetCancellationToken(cancellationToken)).ConfigureAwait(false);
            device.IsActive = active;
            return await UpdateAsync(device, true, GetCancellationToken(cancellationToken)).ConfigureAwait(false);
        }

        public virtual async Task<int> DeleteApnTokensAsync(
            IEnumerable<string> tokens,
            CancellationToken cancellationToken = default)
        {
            // ExecuteDeleteAsync removes matching ApnTokens rows in one database statement without
            // loading or tracking them, and returns how many rows were deleted.
            var tokensList = tokens.ToList();
            var dbContext = await GetDbContextAsync().ConfigureAwait(false);

            return await dbContext.ApnTokens
                .Where(x => tokensList.Contains(x.Token))
                .ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Each filter is added only when its argument is set: strings that are null or whitespace
        /// and nullable values without a value are skipped. All added filters must hold together.
        /// filterText matches a substring of the device id, name, OS or model, and any one of these
        /// is enough. Dates are compared by calendar day only, so a fromDate late in a day still
        /// takes in devices created earlier that day, and a toDate takes in its whole day.
        /// </summary>
        protected virtual IQueryable<Device> ApplyFilter(
            IQueryable<Device> query,
            string filterText = null,
            Guid? userId = null,
            string deviceId = null,
            string name = null,
            string os = null,
            string model = null,
            DeviceType? type = null,
            bool? isActive = null,
            DateTime? fromDate = null,
            DateTime? toDate = null)
        {
            return query
                .WhereIf(!string.IsNullOrWhiteSpace(filterText),
                    e => e.DeviceId.Contains(filterText) || e.Name.Contains(filterText) ||
                         e.Os.Contains(filterText) || e.Model.Contains(filterText))
                .WhereIf(userId.HasValue, e => e.UserId == userId)
                .WhereIf(!string.IsNullOrWhiteSpace(deviceId), e => e.DeviceId.Contains(deviceId))
                .WhereIf(!string.IsNullOrWhiteSpace(name), e => e.Name.Contains(name))
                .WhereIf(!string.IsNullOrWhiteSpace(os), e => e.Os.Contains(os))
                .WhereIf(!string.IsNullOrWhiteSpace(model), e => e.Model.Contains(model))
                .WhereIf(type.HasValue, e => e.Type == type)
                .WhereIf(isActive.HasValue, e => e.IsActive == isActive)
                .WhereIf(fromDate.HasValue, e => e.CreationTime.Date >= fromDate.Value.Date)
                .WhereIf(toDate.HasValue, e => e.CreationTime.Date <= toDate.Value.Date);
        }
    }
}
