// Test-only stand-in for WPF's collection view: the source's items, unsorted and unfiltered.
using System.Collections;

namespace System.ComponentModel;

public interface ICollectionView : IEnumerable;
