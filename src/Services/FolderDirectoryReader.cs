/*
 * Thin wrapper that hands directory enumeration straight to DirectoryInfo with a match-all "*"
 * pattern, so callers control recursion and filtering only through the EnumerationOptions they
 * pass.
 */
using System.Collections.Generic;
using System.IO;

namespace ZalvoDor.Services;

internal sealed class SystemFolderDirectoryReader : IFolderDirectoryReader
{
    public IEnumerable<FileInfo> EnumerateFiles(DirectoryInfo directory, EnumerationOptions options) =>
        directory.EnumerateFiles("*", options);

    public IEnumerable<DirectoryInfo> EnumerateDirectories(DirectoryInfo directory, EnumerationOptions options) =>
        directory.EnumerateDirectories("*", options);
}
