// Test-only stand-in for the system sounds: they play nothing.
namespace System.Media;

public sealed class SystemSound
{
    public void Play()
    {
    }
}

public static class SystemSounds
{
    public static SystemSound Asterisk { get; } = new();
}
