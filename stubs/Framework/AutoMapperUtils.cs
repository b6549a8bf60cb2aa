// Stand-in for the maker's framework (GALREVAN.Framework.Common.AutoMapperUtils): object mapping
// by matching member names, handed on to Mapster.
using Mapster;

namespace GALREVAN.Framework.Common
{
    public static class AutoMapperUtils
    {
        public static TDestination AutoMap<TSource, TDestination>(this TSource source)
        {
            return source == null ? default : source.Adapt<TSource, TDestination>();
        }

        public static List<TDestination> AutoMap<TSource, TDestination>(this List<TSource> source)
        {
            return source?.Select(x => x.Adapt<TSource, TDestination>()).ToList();
        }

        public static Pagination<TDestination> AutoMap<TSource, TDestination>(this Pagination<TSource> source)
        {
            if (source == null)
                return null;
            return new Pagination<TDestination>
            {
                Content = source.Content.Select(x => x.Adapt<TSource, TDestination>()).ToList(),
                CurrentPage = source.CurrentPage,
                PageSize = source.PageSize,
                TotalPages = source.TotalPages,
                TotalRecords = source.TotalRecords,
                NumberOfRecords = source.NumberOfRecords
            };
        }
    }
}
