// Part of the stand-ins for the maker's shared module (Melteria.Shared.Common): sorting and paging
// of queries by the Sorting/SkipCount/MaxResultCount of a list request, and the same paging over
// the in-memory store of the remote-service stand-ins.
using System.Linq.Dynamic.Core;
using Volo.Abp.Application.Dtos;

namespace Melteria.Shared.Common
{
    public static class QueryableSortingPagingExtensions
    {
        /// <summary>
        /// Sorts by a dynamic LINQ ordering such as "OrderDate desc"; a blank sorting keeps the
        /// query's order.
        /// </summary>
        public static IQueryable<T> ApplySorting<T>(this IQueryable<T> query, string sorting)
        {
            return string.IsNullOrWhiteSpace(sorting) ? query : query.OrderBy(sorting);
        }

        public static IQueryable<T> ApplyPaging<T>(this IQueryable<T> query, int skipCount, int maxResultCount)
        {
            return query.Skip(Math.Max(skipCount, 0)).Take(maxResultCount);
        }
    }
}

namespace Melteria.Stubs
{
    public static class SeedPaging
    {
        public static PagedResultDto<T> ToPage<T>(this IEnumerable<T> items, PagedResultRequestDto input)
        {
            var all = items.ToList();
            return new PagedResultDto<T>(all.Count, all.Skip(Math.Max(input.SkipCount, 0)).Take(input.MaxResultCount).ToList());
        }
    }
}
