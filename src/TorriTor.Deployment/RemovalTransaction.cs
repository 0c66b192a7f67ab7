using ZalvoDor.Services;

namespace TorriTor.Deployment;

/// <summary>Removes an installation's registration and files as one step: any failure puts the registration back.</summary>
internal static class RemovalTransaction
{
    /// <summary>The files an installation owns; the running `.uninstall-*` helper copy is not one of them.</summary>
    private static readonly string[] InstalledFiles = ["ZalvoDor.exe"];

    internal static void Run(string directory, Action remove, Action restore, Action environmentChanged)
    {
        try
        {
            remove();
            environmentChanged();
            foreach (string path in InstalledFileCleanup.OwnedPaths(directory, InstalledFiles))
                UninstallWorkflow.DeleteLiteral(path);
        }
        catch (Exception failure)
        {
            try { restore(); }
            catch (Exception restoreFailure) { throw new AggregateException(failure, restoreFailure); }
            finally { environmentChanged(); }
            throw;
        }
    }
}
