// Test-only stand-in for WPF's Freezable.
namespace System.Windows;

public abstract class Freezable : Threading.DispatcherObject
{
    public bool IsFrozen { get; private set; }

    public void Freeze() => IsFrozen = true;
}
