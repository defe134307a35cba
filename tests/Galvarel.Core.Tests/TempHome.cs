// Each test gets a HOME of its own, so that no test touches a user's ~/.galvarel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Galvarel.Core.Tests;

public abstract class TempHome : IDisposable
{
    /// <summary>
    /// Captured before the change so Dispose can put it back.
    /// </summary>
    private readonly string? _previousHome = Environment.GetEnvironmentVariable("HOME");
    protected readonly string Home = Directory.CreateTempSubdirectory("galvarel-test-").FullName;

    protected TempHome()
    {
        // On Unix, UserProfile is read from HOME, so every ~/.galvarel path lands in the temp
        // folder.
        Environment.SetEnvironmentVariable("HOME", Home);
    }

    protected string ApplicationsDir => Path.Combine(Home, ".local", "share", "applications");

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("HOME", _previousHome);
        Directory.Delete(Home, recursive: true);
    }
}
