using ZalvoDor.Services;

namespace TorriTor.Deployment;

/// <summary>Puts a new program image in place for an install or upgrade, and takes it back if registration fails.</summary>
internal static class InstalledImagePublication
{
    /// <summary>
    /// Under the directory's lease (busy: fails at once), stages the source beside the target, keeps the old
    /// image as `*.previous-&lt;guid&gt;`, moves the new one in and runs <paramref name="beforeCommit"/>. Any
    /// failure brings the old image back (none for a new install) and rethrows the same exception.
    /// </summary>
    internal static void Publish(string source, string target, Action beforeCommit)
    {
        target = Path.GetFullPath(target);
        string directory = Path.GetDirectoryName(target)!;
        using var lease = InstallerExitCodes.Acquire("ZalvoDor", directory);
        bool createdDirectory = !Directory.Exists(directory);
        string id = Guid.NewGuid().ToString("N");
        string staged = target + ".install-" + id;
        string previous = target + ".previous-" + id;
        bool kept = false, placed = false;
        try
        {
            ExecutableDeployment.Install(source, staged);
            if (File.Exists(target))
            {
                File.Move(target, previous);
                kept = true;
            }
            File.Move(staged, target);
            placed = true;
            beforeCommit();
        }
        catch (Exception failure)
        {
            try
            {
                if (kept) File.Move(previous, target, overwrite: true);
                else if (placed) File.Delete(target);
                if (File.Exists(staged)) File.Delete(staged);
                if (createdDirectory) InstallationFiles.RemoveEmpty(directory);
            }
            catch (Exception restoreFailure)
            {
                throw new IOException("The installation failed and the previous image could not be put back. It is kept at: "
                    + previous, new AggregateException(failure, restoreFailure));
            }
            throw;
        }
        try { File.Delete(previous); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
