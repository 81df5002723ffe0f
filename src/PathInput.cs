using System.IO;

namespace Obsaria
{
    // Turns the path a user has typed into a full path. Empty and relative paths are rejected
    // up front, so nothing resolves against Rhino's working directory and a refused input
    // produces no read or write call at all.
    internal static class PathInput
    {
        const string DriveExample = "C:\\Models\\part.vdb";

        public static string FullFilePath(string path, out string error)
        {
            return FullPath(path, "File Path is empty.", "file path", DriveExample, out error);
        }

        public static string FullFolderPath(string path, out string error)
        {
            return FullPath(path, "Folder is empty.", "folder", "C:\\Models", out error);
        }

        /// <summary>
        /// Returns null with an error message, or a full path with a null error; the two are never
        /// both set.
        /// </summary>
        static string FullPath(string path, string emptyMessage, string noun, string example, out string error)
        {
            error = null;

            // Whitespace counts as empty, so a blank panel gets the empty message rather than the
            // not-a-full-path one.
            if (string.IsNullOrWhiteSpace(path))
            {
                error = emptyMessage;
                return null;
            }

            // A path such as part.vdb or \part.vdb is refused here, so it never depends on the
            // current drive or folder.
            if (!Path.IsPathFullyQualified(path))
            {
                error = $"The {noun} {path} is not a full path. Give the drive and the folders, such as {example}.";
                return null;
            }

            // Only a fully qualified path gets here, so this just tidies segments such as "..".
            return Path.GetFullPath(path);
        }
    }
}
