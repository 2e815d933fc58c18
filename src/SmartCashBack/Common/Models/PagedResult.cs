namespace SmartCashBack.Common.Models
{
    /// <summary>
    /// One page of a list; TotalCount counts every match, not only this page.
    /// </summary>
    public class PagedResult<T>
    {
        public List<T> Items { get; set; } = new();
        public int TotalCount { get; set; }
        public int PageNumber { get; set; }
        public int PageSize { get; set; }
    }
}
