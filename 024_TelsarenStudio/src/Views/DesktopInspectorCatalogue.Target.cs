using System.Collections;

namespace Telsaren.Studio.Views;

internal sealed partial class DesktopInspectorCatalogue
{
    /// <summary>
    /// One control handed to the row builders that take a selection: the single-control
    /// inspector passes its control as a one-item list.
    /// </summary>
    private sealed class InspectorTarget<T>(T item) : IReadOnlyList<T>
    {
        public T this[int index] => index == 0 ? item : throw new ArgumentOutOfRangeException(nameof(index));

        public int Count => 1;

        public IEnumerator<T> GetEnumerator()
        {
            yield return item;
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
