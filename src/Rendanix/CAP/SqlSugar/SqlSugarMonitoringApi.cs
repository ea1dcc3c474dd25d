/*
 * Answers CAP dashboard monitoring queries from the published and received message tables through
 * SqlSugar repositories. Every query creates its own DI scope from the injected factory, resolves
 * the repository for CapPublished or CapReceived based on the message type, and runs one of four
 * kinds of query: a status count, a paged filtered listing, an hourly grouped timeline, or a
 * single-row lookup by id. The rows are mapped into CAP's DTOs or into MediumMessage. Statuses are
 * matched by the literal names "Succeeded", "Failed" and "Delayed". Apart from the factory and
 * serializer given at construction, no state is kept between calls.
 */
using DotNetCore.CAP.Messages;
using DotNetCore.CAP.Monitoring;
using DotNetCore.CAP.Persistence;
using DotNetCore.CAP.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Rendanix.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Rendanix.DataAccess.SqlSugar;
using Rendanix.Model.Request;
using DotNetCore.CAP;
using SqlSugar;

namespace Rendanix.CAP.SqlSugar
{
    public class SqlSugarMonitoringApi : IMonitoringApi
    {
        /// <summary>
        /// Repositories are resolved from a scope created per call and disposed with it when that
        /// call returns, so no repository outlives a single query.
        /// </summary>
        private readonly IServiceScopeFactory _factory;
        /// <summary>
        /// Only used by GetMessageAsync, to rebuild the Origin message from the stored Content
        /// text.
        /// </summary>
        private readonly ISerializer _serializer;

        public SqlSugarMonitoringApi(IServiceScopeFactory factory, ISerializer serializer)
        {
            _factory = factory;
            _serializer = serializer;
        }

        public async Task<StatisticsDto> GetStatisticsAsync()
        {
            var statistics = new StatisticsDto();
            using var scope = _factory.CreateScope();
            var repositoryPublished = scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapPublished>>();
            var repositoryReceived = scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapReceived>>();
            // The counts run one after another on the same scope's repositories, each an exact
            // match on StatusName.
            statistics.PublishedSucceeded =await  repositoryPublished.CountAsync(x => x.StatusName == "Succeeded").ConfigureAwait(false);
            statistics.ReceivedSucceeded =await repositoryReceived.CountAsync(x => x.StatusName == "Succeeded").ConfigureAwait(false);
            statistics.PublishedFailed =await  repositoryPublished.CountAsync(x => x.StatusName == "Failed").ConfigureAwait(false);
            statistics.ReceivedFailed =await repositoryReceived.CountAsync(x=>x.StatusName=="Failed").ConfigureAwait(false);
            statistics.PublishedDelayed =await repositoryPublished.CountAsync(x => x.StatusName == "Delayed").ConfigureAwait(false);
            return statistics;
        }

        public async Task<PagedQueryResult<MessageDto>> GetMessagesAsync(MessageQueryDto queryDto)
        {
            using var scope = _factory.CreateScope();
            // Only Publish reads the published table; any other message type lists received
            // messages.
            if (queryDto.MessageType == MessageType.Publish)
            {
                var repository = scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapPublished>>();
                // WhereIF adds a filter only when its DTO field is not null, empty or whitespace,
                // so blank filters match every row; Name and StatusName are exact matches while
                // Content is a substring match. CurrentPage and PageSize are passed to the pager
                // unchanged.
                var pageResult = await repository.AsQueryable()
                    .WhereIF(!string.IsNullOrWhiteSpace(queryDto.StatusName),
                        x => x.StatusName == queryDto.StatusName)
                    .WhereIF(!string.IsNullOrWhiteSpace(queryDto.Name),
                        x => x.Name == queryDto.Name)
                    .WhereIF(!string.IsNullOrWhiteSpace(queryDto.Content),
                        x => x.Content.Contains(queryDto.Content, StringComparison.OrdinalIgnoreCase))
                    .Select<MessageDto>()
                    .ToPagedListAsync(new PageRequest() {Page = queryDto.CurrentPage,Size = queryDto.PageSize}).ConfigureAwait(false);
                // The paged result is copied field by field into CAP's own result type, with Total
                // becoming Totals and Page becoming PageIndex.
                return new PagedQueryResult<MessageDto>
                {
                    Items = pageResult.Items.ToList(),
                    PageSize = pageResult.PageSize,
                    Totals = pageResult.Total,
                    PageIndex = pageResult.Page
                };
            }
            else
            {
                // Same query as the published branch plus an optional exact filter on Group, which
                // exists only for received messages.
                var repository = scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapReceived>>();
                var pageResult = await repository.AsQueryable()
                    .WhereIF(!string.IsNullOrWhiteSpace(queryDto.StatusName),
                        x => x.StatusName == queryDto.StatusName)
                    .WhereIF(!string.IsNullOrWhiteSpace(queryDto.Name),
                        x => x.Name == queryDto.Name)
                    .WhereIF(!string.IsNullOrWhiteSpace(queryDto.Group),
                        x => x.Group == queryDto.Group)
                    .WhereIF(!string.IsNullOrWhiteSpace(queryDto.Content),
                        x => x.Content.Contains(queryDto.Content, StringComparison.OrdinalIgnoreCase))
                    .Select<MessageDto>()
                    .ToPagedListAsync(new PageRequest() { Page = queryDto.CurrentPage, Size = queryDto.PageSize }).ConfigureAwait(false);
                return new PagedQueryResult<MessageDto>()
                {
                    Items = pageResult.Items.ToList(),
                    PageSize = pageResult.PageSize,
                    Totals = pageResult.Total,
                    PageIndex = pageResult.Page
                };
            }
           
        }

        /// <summary>
        /// The four count methods fix the message type and status and defer to GetNumberOfMessage,
        /// which opens its own scope per count.
        /// </summary>
        public async ValueTask<int> PublishedFailedCount()
        {
         return   await GetNumberOfMessage(MessageType.Publish,"Failed").ConfigureAwait(false);
        }

        public async ValueTask<int> PublishedSucceededCount()
        {
            return await GetNumberOfMessage(MessageType.Publish, "Succeeded"); 
        }

        public async ValueTask<int> ReceivedFailedCount()
        {
            return await GetNumberOfMessage(MessageType.Subscribe, "Failed").ConfigureAwait(false);
        }

        public async ValueTask<int> ReceivedSucceededCount()
        {
            return await GetNumberOfMessage(MessageType.Subscribe, "Succeeded").ConfigureAwait(false);
        }

        /// <summary>
        /// The result is null when no row has the given id, as GetMessageAsync returns.
        /// </summary>
        public async Task<MediumMessage> GetPublishedMessageAsync(long id) => await GetMessageAsync(MessageType.Publish, id).ConfigureAwait(false);

        public async Task<MediumMessage> GetReceivedMessageAsync(long id) => await GetMessageAsync(MessageType.Subscribe, id).ConfigureAwait(false);

        /// <summary>
        /// Both hourly methods yield 24 entries, one per hour ending at the current local hour,
        /// with zero for hours that have no matching rows.
        /// </summary>
        public async Task<IDictionary<DateTime, int>> HourlySucceededJobs(MessageType type) => await GetHourlyTimelineStats(type, "Succeeded").ConfigureAwait(false);

        public async Task<IDictionary<DateTime, int>> HourlyFailedJobs(MessageType type) => await GetHourlyTimelineStats(type, "Failed").ConfigureAwait(false);

        /// <summary>
        /// Publish counts published rows; every other type counts received rows, in both cases by
        /// exact StatusName.
        /// </summary>
        private async ValueTask<int> GetNumberOfMessage(MessageType messageType,string statusName)
        {
            using var scope = _factory.CreateScope();

            if (messageType == MessageType.Publish)
            {
                var repository = scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapPublished>>();
           return    await repository.CountAsync(x => x.StatusName == statusName).ConfigureAwait(false);
            }
            else
            {
                var repository = scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapReceived>>();
             
                return await repository.CountAsync(x => x.StatusName == statusName).ConfigureAwait(false);
            }
        }
        private async Task<Dictionary<DateTime, int>> GetHourlyTimelineStats(MessageType messageType, string statusName)
        {
            // Local time is used, so the hour buckets follow the server clock; the loop steps back
            // one hour at a time.
            var endDate = DateTime.Now;

            var dates = new List<DateTime>();
            // Example: at 14:35 the loop adds 14:35, 13:35 and so on down to 15:35 the previous
            // day, giving 24 distinct hours.
            for (var i = 0; i < 24; i++)
            {
                dates.Add(endDate);
                endDate = endDate.AddHours(-1);
            }

            // Keys drop minutes and seconds so they can be matched against the grouped
            // "yyyy-MM-dd-HH" strings, while the values keep the full timestamps, which become the
            // keys of the returned dictionary.
            var keyMaps = dates.ToDictionary(x => x.ToString("yyyy-MM-dd-HH"), x => x);
            return await GetTimelineStats(messageType, statusName, keyMaps).ConfigureAwait(false);
        }

        private async Task<Dictionary<DateTime, int>> GetTimelineStats(MessageType messageType, string statusName,
          IDictionary<string, DateTime> keyMaps)
        {
            // Filled by whichever branch runs, mapping an hour string to its row count for the
            // requested status.
            Dictionary<string, int> aggregateResult;
            using var scope = _factory.CreateScope();
            var result = new Dictionary<DateTime, int>();
            if (messageType == MessageType.Publish)
            {
                var repositoryPublished = scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapPublished>>();
                // All rows with this status are grouped by hour across the whole table, not only
                // the last day; the 24-hour window is applied afterwards by looking up keyMaps.
                // The grouping format must match the one used in GetHourlyTimelineStats exactly,
                // or every lookup misses and reports zero.
                var latestItems = await repositoryPublished.AsQueryable()
                    .Where(x => x.StatusName == statusName)
                    .GroupBy(x => x.Added.ToString("yyyy-MM-dd-HH"))
                    .Select(x => new { Key = x.Added.ToString("yyyy-MM-dd-HH"), Count = SqlFunc.AggregateCount(x.Id) })
                    .ToListAsync().ConfigureAwait(false);
                // The group keys are unique because they come from the same expression used in
                // GroupBy, so ToDictionary does not meet duplicates.
                aggregateResult = latestItems.ToDictionary(x => x.Key, x => x.Count);
            }
            else
            {
                var repositoryReceived = scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapReceived>>();
                var latestItems = await repositoryReceived.AsQueryable()
                    .Where(x => x.StatusName == statusName)
                    .GroupBy(x => x.Added.ToString("yyyy-MM-dd-HH"))
                    .Select(x => new { Key = x.Added.ToString("yyyy-MM-dd-HH"), Count = SqlFunc.AggregateCount(x.Id) })
                    .ToListAsync().ConfigureAwait(false);
                aggregateResult = latestItems.ToDictionary(x => x.Key, x => x.Count);
            }

            // Only the hours listed in keyMaps reach the result; an hour with no rows gets 0, and
            // grouped hours outside the window are dropped.
            foreach (var hour in keyMaps.Keys)
            {
                var value = aggregateResult.ContainsKey(hour) ? aggregateResult[hour] : 0;

                result.Add(keyMaps[hour], value);
            }

            return result;
        }

        /// <summary>
        /// Selects only the columns MediumMessage needs; the null check after FirstAsync turns a
        /// missing id into a null result.
        /// </summary>
        private async Task<MediumMessage?> GetMessageAsync(MessageType messageType, long id)
        {
            using var scope = _factory.CreateScope();
            if (messageType == MessageType.Publish)
            {
                var repository = scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapPublished>>();
                // The id is matched exactly, so at most one row is expected.
                var item =await repository.AsQueryable()
                    .Where(x => x.Id == id)
                    .Select(x => new { DbId = x.Id, x.Content, x.Added, x.ExpiresAt, x.Retries })
                    .FirstAsync().ConfigureAwait(false);

                // DbId is converted to a string. Origin is rebuilt by deserializing Content, which
                // is also kept as raw text, so a Content value the serializer cannot read surfaces
                // here.
                return item == null
                    ? null
                    : new MediumMessage
                    {
                        DbId = item.DbId.ToString(),
                        Origin = _serializer.Deserialize(item.Content),
                        Content = item.Content,
                        Added = item.Added,
                        ExpiresAt = item.ExpiresAt,
                        Retries = item.Retries
                    };
            }
            else
            {
                // Mirrors the published branch against the received table, with the same
                // projection and mapping.
                var repository = scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapReceived>>();
               var item =await repository.AsQueryable()
                    .Where(x => x.Id == id)
                    .Select(x => new { DbId = x.Id, x.Content, x.Added, x.ExpiresAt, x.Retries })
                    .FirstAsync().ConfigureAwait(false);

                return item == null
                    ? null
                    : new MediumMessage
                    {
                        DbId = item.DbId.ToString(),
                        Origin = _serializer.Deserialize(item.Content),
                        Content = item.Content,
                        Added = item.Added,
                        ExpiresAt = item.ExpiresAt,
                        Retries = item.Retries
                    };
            }
        }
    }
}
