// Stand-in for nopCommerce (not the real framework): SelectAwait, an async projection of a plain sequence.
namespace System.Linq;

public static class AsyncEnumerableExtensions
{
    public static async IAsyncEnumerable<TResult> SelectAwait<TSource, TResult>(this IEnumerable<TSource> source,
        Func<TSource, ValueTask<TResult>> selector)
    {
        foreach (var item in source)
            yield return await selector(item);
    }
}
