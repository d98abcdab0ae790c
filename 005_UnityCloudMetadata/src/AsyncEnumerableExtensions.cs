/*
 * Helpers that drain an async sequence into a single value, a list or a dictionary. Each helper
 * awaits the sequence to its end, or up to its first element, before returning. Each passes the
 * caller's cancellation token to the enumerator, so cancellation stops the read partway through.
 * The list and dictionary helpers reject a null sequence up front.
 */
using System.Threading.Tasks;

namespace Unity.Cloud.Metadata
{
    public static class AsyncEnumerableExtensions
    {
        public static async global::System.Threading.Tasks.Task<T> GetFirstOrDefaultAsync<T>(this global::System.Collections.Generic.IAsyncEnumerable<T> enumerable, global::System.Threading.CancellationToken cancellationToken)
        {
            // The token is checked only after the enumerator is created, so a cancelled token
            // still builds one before throwing; it is disposed either way.
            await using var enumerator = enumerable.GetAsyncEnumerator(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            // Only one element is pulled. When the sequence is empty, MoveNextAsync returns false
            // and the result is default(T), which is null for reference types and zero for
            // numbers.
            var hasNext = await enumerator.MoveNextAsync();
            return hasNext ? enumerator.Current : default;
        }

        public static async global::System.Threading.Tasks.Task<global::System.Collections.Generic.List<T>> ToListAsync<T>(this global::System.Collections.Generic.IAsyncEnumerable<T> enumerable, global::System.Threading.CancellationToken cancellationToken)
        {
            if (enumerable == null)
                throw new global::System.ArgumentNullException(nameof(enumerable));

            var list = new global::System.Collections.Generic.List<T>();

            // Every item is buffered before returning, so an empty sequence gives an empty list.
            await foreach (var item in enumerable.WithCancellation(cancellationToken))
            {
                list.Add(item);
            }

            return list;
        }

        public static async global::System.Threading.Tasks.Task<global::System.Collections.Generic.Dictionary<TKey, TElement>> ToDictionaryAsync<TSource, TKey, TElement>(this global::System.Collections.Generic.IAsyncEnumerable<TSource> enumerable, global::System.Func<TSource, TKey> keySelector, global::System.Func<TSource, TElement> elementSelector, global::System.Threading.CancellationToken cancellationToken)
        {
            if (enumerable == null) throw new global::System.ArgumentNullException(nameof(enumerable));

            var dictionary = new global::System.Collections.Generic.Dictionary<TKey, TElement>();

            await foreach (var item in enumerable.WithCancellation(cancellationToken))
            {
                // Both selectors run once per item. Dictionary.Add throws ArgumentException on a
                // duplicate key and ArgumentNullException on a null key, so a repeated key aborts
                // the whole conversion.
                dictionary.Add(keySelector(item), elementSelector(item));
            }

            return dictionary;
        }
    }
}
