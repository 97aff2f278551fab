/*
 * Pages a query with one-based page numbers: page 3 of size 10 skips 20 items and takes 10.
 */
namespace System.Linq;

public static class IQueryableExtensions
{
    public static IEnumerable<T> ToPagedQuery<T>(this IQueryable<T> query, int pageNumber, int pageSize) => query.Skip(pageSize * (pageNumber - 1)).Take(pageSize);
    public static IEnumerable<T> ToPagedQuery<T>(this IQueryable<T> query, UInt32 pageNumber, UInt32 pageSize) => query.Skip((int)pageSize * ((int)pageNumber - 1)).Take((int)pageSize);
}
