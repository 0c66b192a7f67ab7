using System.IO;

namespace ZalvoDor.Services;

/// <summary>Seam for per-entry directory enumeration.</summary>
internal interface IFolderDirectoryReader
{
    IEnumerable<FileInfo> EnumerateFiles(DirectoryInfo directory, EnumerationOptions options);
    IEnumerable<DirectoryInfo> EnumerateDirectories(DirectoryInfo directory, EnumerationOptions options);
}
