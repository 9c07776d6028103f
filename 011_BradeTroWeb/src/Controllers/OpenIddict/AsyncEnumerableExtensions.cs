/*
 * Drains an async sequence into a list by walking its enumerator to the end, and disposes the
 * enumerator even if iteration throws.
 */
namespace BradeTro.Web.Controllers.OpenIddict;

internal static class AsyncEnumerableExtensions
{
    public static async Task<List<T>> ToListAsync<T>(this IAsyncEnumerable<T> source)
    {
        var list = new List<T>();
        await using var enumerator = source.GetAsyncEnumerator();
        while (await enumerator.MoveNextAsync())
            list.Add(enumerator.Current);
        return list;
    }
}
