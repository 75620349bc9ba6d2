// Test-only stand-in for WPF's CollectionViewSource: the default view lists the source as it is.
using System.Collections;
using System.ComponentModel;

namespace System.Windows.Data;

public static class CollectionViewSource
{
    public static ICollectionView GetDefaultView(object source) => new SourceView((IEnumerable)source);

    private sealed class SourceView(IEnumerable source) : ICollectionView
    {
        public IEnumerator GetEnumerator() => source.GetEnumerator();
    }
}
