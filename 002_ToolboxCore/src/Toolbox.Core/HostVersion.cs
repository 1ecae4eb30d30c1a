namespace Toolbox.Core;

public static class HostVersion
{
    static Version Read() {
        var version = typeof(HostVersion).Assembly.GetName().Version
            ?? throw new InvalidOperationException("Missing host version.");
        return new(version.Major, version.Minor, version.Build);
    }
    public static Version Current { get; } = Read();
}
