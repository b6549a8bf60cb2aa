// Stand-in for the maker's framework (GALREVAN.Framework.Common.Pagination): one page of results
// with the paging figures that the business layer reads and copies.
namespace GALREVAN.Framework.Common
{
    public class Pagination<T>
    {
        public Pagination()
        {
        }

        public Pagination(IEnumerable<T> content, int totalRecords, int currentPage, int pageSize)
        {
            Content = content.ToList();
            TotalRecords = totalRecords;
            CurrentPage = currentPage;
            PageSize = pageSize;
            NumberOfRecords = Content.Count();
            TotalPages = pageSize > 0 ? (int)Math.Ceiling(totalRecords / (double)pageSize) : 0;
        }

        public IEnumerable<T> Content { get; set; } = new List<T>();
        public int CurrentPage { get; set; }
        public int PageSize { get; set; }
        public int TotalPages { get; set; }
        public int TotalRecords { get; set; }
        public int NumberOfRecords { get; set; }
    }
}
