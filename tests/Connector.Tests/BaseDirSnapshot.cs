using Connector.Shared.Utils;

namespace Connector.Tests;

/// <summary>
/// Sets the connector's real folder (Paths.BaseDir) aside for a test and puts back what was there
/// </summary>
public sealed class BaseDirSnapshot : IDisposable
{
    private readonly string _dir = Paths.BaseDir();
    private readonly string _aside = Paths.BaseDir() + ".before-tests";

    public BaseDirSnapshot()
    {
        // A folder left aside by an interrupted run is deleted, since Directory.Move fails when
        // its target exists.
        if (Directory.Exists(_aside)) Directory.Delete(_aside, true);
        if (Directory.Exists(_dir)) Directory.Move(_dir, _aside);
        Paths.EnsureDirectoriesExist();
    }

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        if (Directory.Exists(_aside)) Directory.Move(_aside, _dir);
    }
}
