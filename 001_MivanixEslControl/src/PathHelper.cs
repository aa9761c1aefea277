/*
 * File-system helpers: find the persistent data root from an environment variable, move, copy or
 * empty directory trees, and convert paths to and from forms relative to the current directory.
 * The tree operations walk with an explicit stack of Folders pairs, each a source folder with its
 * matching target, instead of recursing. Move and delete let exceptions reach the caller, while
 * copy either logs failures or rethrows them depending on which entry point is used.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace Mivanix.EslControl
{
    public static class PathHelper
    {
        public const string PersistentDataDirectoryEnvironmentVariable = "EWS_PERSISTENT_DATA_DIR";

        /// <summary>
        /// Returns null when the variable is unset or blank; otherwise the trimmed value, with a
        /// relative value resolved against the current working directory.
        /// </summary>
        public static string? GetPersistentDataRoot()
        {
            string? configured = Environment.GetEnvironmentVariable(PersistentDataDirectoryEnvironmentVariable);
            if (string.IsNullOrWhiteSpace(configured))
            {
                return null;
            }

            configured = configured.Trim();

            return Path.IsPathRooted(configured)
                ? configured
                : Path.GetFullPath(configured);
        }

        /// <summary>
        /// One stack entry of the tree walks: a source folder and the folder it maps to under the
        /// target.
        /// </summary>
        public class Folders
        {
            public string Source { get; private set; }

            public string Target { get; private set; }

            public Folders(string source, string target)
            {
                Source = source;
                Target = target;
            }
        }

        /// <summary>
        /// Moves every file, replacing any file of the same name already in the target, and then
        /// deletes the source tree, which by then holds only empty folders. Exceptions are not
        /// caught.
        /// </summary>
        public static void MoveDirectory(string source, string target)
        {
            var stack = new Stack<Folders>();
            stack.Push(new Folders(source, target));

            while (stack.Count > 0)
            {
                Folders folders = stack.Pop();
                Directory.CreateDirectory(folders.Target);
                foreach (var file in Directory.GetFiles(folders.Source, "*.*"))
                {
                    string targetFile = Path.Combine(folders.Target, Path.GetFileName(file)!);
                    if (File.Exists(targetFile))
                    {
                        File.Delete(targetFile);
                    }
                    File.Move(file, targetFile);
                }

                foreach (var folder in Directory.GetDirectories(folders.Source))
                {
                    stack.Push(new Folders(folder, Path.Combine(folders.Target, Path.GetFileName(folder)!)));
                }
            }

            Directory.Delete(source, true);
        }

        /// <summary>
        /// Errors are logged and copying goes on with the next file.
        /// </summary>
        public static void CopyDirectory(string source, string target, bool include_subs = true, string? filter = null)
        {
            CopyDirectoryCore(source, target, include_subs, filter, false);
        }

        /// <summary>
        /// Used where a partial copy must not pass unnoticed: the first error is rethrown.
        /// </summary>
        internal static void CopyDirectoryOrThrow(string source, string target)
        {
            CopyDirectoryCore(source, target, true, null, true);
        }

        private static void CopyDirectoryCore(string source, string target, bool include_subs, string? filter, bool throwOnError)
        {
            try
            {
                var stack = new Stack<Folders>();
                stack.Push(new Folders(source, target));

                while (stack.Count > 0)
                {
                    Folders folders = stack.Pop();
                    Directory.CreateDirectory(folders.Target);
                    // The filter selects files only; subfolders are always walked when
                    // include_subs is set.
                    foreach (var file in Directory.GetFiles(folders.Source, filter ?? "*.*"))
                    {
                        string targetFile = Path.Combine(folders.Target, Path.GetFileName(file)!);

                        // Files ending in .zip, .tmp or .bak, in any case, are never copied; other
                        // files overwrite existing target files.
                        if (!Path.GetExtension(file).Equals(".zip", StringComparison.OrdinalIgnoreCase)
                            && !Path.GetExtension(file).Equals(".tmp", StringComparison.OrdinalIgnoreCase)
                            && !Path.GetExtension(file).Equals(".bak", StringComparison.OrdinalIgnoreCase))
                        {
                            try
                            {
                                File.Copy(file, targetFile, true);
                            }
                            catch (Exception e)
                            {
                                if (throwOnError)
                                {
                                    throw;
                                }

                                EslController.LogException("Failed to copy file: " + file + " to " + targetFile + ". " + e.Message);
                            }
                        }
                    }

                    if (include_subs)
                    {
                        foreach (var folder in Directory.GetDirectories(folders.Source))
                        {
                            // Folders named exactly ".svn" are skipped together with their
                            // contents.
                            if (!Path.GetFileName(folder).Equals(".svn"))
                            {
                                stack.Push(new Folders(folder, Path.Combine(folders.Target, Path.GetFileName(folder)!)));
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (throwOnError)
                {
                    throw;
                }

                EslController.LogException(e.Message);
            }
        }

        public static bool IsDirectoryEmpty(string path)
        {
            // Stops at the first entry found instead of listing the whole folder.
            using var enumerator = Directory.EnumerateFileSystemEntries(path).GetEnumerator();
            return !enumerator.MoveNext();
        }

        /// <summary>
        /// Deletes every file in the tree but keeps the empty folders, unless deleteRoot removes
        /// the root and everything under it.
        /// </summary>
        public static void DeleteDirectory(string source, bool deleteRoot)
        {
            var stack = new Stack<string>();
            stack.Push(source);

            while (stack.Count > 0)
            {
                string folder = stack.Pop();

                foreach (var file in Directory.GetFiles(folder, "*.*"))
                {
                    File.Delete(file);
                }

                foreach (var childFolder in Directory.GetDirectories(folder))
                {
                    stack.Push(childFolder);
                }
            }

            if (deleteRoot)
            {
                Directory.Delete(source, true);
            }
        }

        /// <summary>
        /// Turns a stored path into one usable here: empty gives the current directory, and
        /// separators are normalized to the platform's. One leading dot and then one leading
        /// separator are removed, while a double separator is kept. For "./data", the result is the
        /// full path of "data" under the current directory when that folder exists, otherwise just
        /// "data".
        /// </summary>
        public static string GetDirectoryPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return Directory.GetCurrentDirectory();
            }

            path = path.Replace('/', Path.DirectorySeparatorChar);
            path = path.Replace('\\', Path.DirectorySeparatorChar);

            if (path[0] == '.')
            {
                path = path.Substring(1);
            }

            if (path is not null && path.Length >= 2 && path[0] == Path.DirectorySeparatorChar && path[1] != Path.DirectorySeparatorChar)
            {
                path = path.Substring(1);
            }

            if (Directory.Exists(Path.Combine(Directory.GetCurrentDirectory(), path)))
            {
                return Path.Combine(Directory.GetCurrentDirectory(), path);
            }

            return path;
        }

        /// <summary>
        /// Reverse of GetDirectoryPath: the current directory becomes an empty string, and a path
        /// containing it keeps only what follows it and one separator. With current directory
        /// "/app", "/app/data" becomes "data"; other paths are returned unchanged.
        /// </summary>
        public static string SetDirectoryPath(string path)
        {
            if (path.Equals(Directory.GetCurrentDirectory()))
            {
                return "";
            }

            if (path.Contains(Directory.GetCurrentDirectory()))
            {
                return path.Substring(path.IndexOf(Directory.GetCurrentDirectory()) + Directory.GetCurrentDirectory().Length + 1);
            }

            return path;
        }
    }
}
