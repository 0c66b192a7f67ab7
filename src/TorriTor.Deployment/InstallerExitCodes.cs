using System.ComponentModel;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace TorriTor.Deployment;

/// <summary>Installer exit codes, the administrator check and the non-blocking install leases.</summary>
internal static class InstallerExitCodes
{
    /// <summary>ERROR_INSTALL_ALREADY_RUNNING: another install, update or uninstall holds the lease.</summary>
    internal const int Busy = 1618;

    internal static bool IsElevated()
    {
        if (!OperatingSystem.IsWindows()) return false;
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    internal static int FromException(Exception exception) => exception switch
    {
        Win32Exception { NativeErrorCode: not 0 } native => native.NativeErrorCode,
        UnauthorizedAccessException => 5,
        IOException io when (io.HResult & 0xFFFF) is 32 or 33 => Busy,
        _ => 1,
    };

    /// <summary>The product-wide lease, the mutex the publication script also takes.</summary>
    internal static IDisposable Acquire(string product) => Take("Global\\EvriFen-Install-" + product);

    /// <summary>A lease on one installation directory, however its path is spelled.</summary>
    internal static IDisposable Acquire(string product, string targetDirectory)
    {
        string directory = Path.GetFullPath(targetDirectory);
        string root = Path.GetPathRoot(directory) ?? "";
        if (directory.Length > root.Length) directory = directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(directory.ToUpperInvariant()));
        return Take("Global\\EvriFen-Install-" + product + "-" + Convert.ToHexString(hash, 0, 16));
    }

    /// <summary>Owns the named mutex without waiting; it is released on the thread that took it.</summary>
    private static IDisposable Take(string name)
    {
        var mutex = new Mutex(false, name);
        bool owned;
        try { owned = mutex.WaitOne(0); }
        catch (AbandonedMutexException) { owned = true; }
        catch { mutex.Dispose(); throw; }
        if (owned) return new Lease(mutex);
        mutex.Dispose();
        throw new Win32Exception(Busy, "Another installation operation is in progress.");
    }

    private sealed class Lease(Mutex mutex) : IDisposable
    {
        private bool _released;

        public void Dispose()
        {
            if (_released) return;
            _released = true;
            mutex.ReleaseMutex();
            mutex.Dispose();
        }
    }
}
