namespace ZalvoDor.Services;

/// <summary>Minimal relaunch/quiesce surface over one process.</summary>
internal interface IInstallRelaunchProcess : IDisposable
{
    int Id { get; }
    long CreationFileTime { get; }
    bool WaitForExit(int milliseconds);
}

/// <summary>Process primitives used by the install relaunch.</summary>
internal interface IInstallRelaunchProcesses
{
    IInstallRelaunchProcess Current();
    IInstallRelaunchProcess? Find(int id);
    bool Start(System.Diagnostics.ProcessStartInfo start);
}
