// Stand-in for the maker's GALREVAN.Framework.Common: only the members this project calls.
namespace GALREVAN.Framework.Common;

/// <summary>
/// A page request: PageIndex counts from 1.
/// </summary>
public class PagingModel
{
    public int PageIndex { get; set; } = 1;
    public int PageSize { get; set; } = 10;
}

/// <summary>
/// One page of items and the total count of all matches.
/// </summary>
public class Pagination<T>
{
    public IEnumerable<T> Items { get; set; } = [];
    public long TotalCount { get; set; }
}
