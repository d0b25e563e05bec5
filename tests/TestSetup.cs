using System.Runtime.CompilerServices;

namespace GALMEZA.Hardware.Tests;

internal static class TestSetup
{
    /// <summary>
    /// The simulated devices and the library's own listeners answer on pool threads while tests
    /// block on replies; on a two-core machine the pool would otherwise grow too slowly for them.
    /// </summary>
    [ModuleInitializer]
    internal static void Init() => ThreadPool.SetMinThreads(32, 32);
}
