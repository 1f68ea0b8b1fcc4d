/*
 * Filesystem helpers over System.IO: emptying or deleting directories, creating a directory chain
 * one level at a time, listing subdirectories to a depth or files recursively, and turning a full
 * path into one relative to a base. Each method works directly on the paths it is given and they
 * share no state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AutoFunctionLibrarySem.Infrastructure.Utilities
{
    public static class DirUtils
    {
        /// <summary>
        /// Deletes the files first, then each subdirectory with all its contents, leaving the
        /// directory itself in place.
        /// </summary>
        private static void Empty(DirectoryInfo directory)
        {
            var fileInfos = directory.GetFiles();
            foreach (var file in fileInfos)
            {
                file.Delete();
            }
            var dirInfos = directory.GetDirectories();
            foreach (var dir in dirInfos)
            {
                dir.Delete(true);
            }
        }
        public static void ClearDirectory(String pathToDirectory)
        {
            // Returns without deleting anything when the path is exactly one of these drive roots;
            // a differently written form, such as one without the trailing backslash, is not
            // matched.
            if (pathToDirectory == @"A:\")
                return;
            if (pathToDirectory == @"B:\")
                return;
            if (pathToDirectory == @"C:\")
                return;
            if (pathToDirectory == @"D:\")
                return;
            if (pathToDirectory == @"E:\")
                return;
            if (pathToDirectory == @"F:\")
                return;
            if (pathToDirectory == @"G:\")
                return;

            // A missing directory is a no-op rather than an error.
            if (Directory.Exists(pathToDirectory))
            {
                Empty(new DirectoryInfo(pathToDirectory));
            }
        }

        public static void DeleteDirectoryRecursively(String pathToDirectory)
        {
            if (Directory.Exists(pathToDirectory))
            {
                new DirectoryInfo(pathToDirectory).Delete(true);
            }
        }

        public static void CreateDirectoryRecursively(string path)
        {
            var networkShared = false;
            // A leading double backslash is removed so the split yields no empty parts, and it is
            // put back on every tested path.
            if (path.StartsWith(@"\\"))
            {
                networkShared = true;
                path = path.Substring(2);
            }

            var pathParts = path.Split(new char[] { '\\', '/' });

            // The first part is only used as a prefix, never created. Example: C:\a\b gives parts
            // C:, a, b and creates C:\a then C:\a\b; \\srv\share\x gives root srv and tests
            // \\srv\share then \\srv\share\x.
            string root = pathParts[0];
            int i = 1;

            string subPath = "";
            for (var iSub = i; iSub < pathParts.Length; iSub++)
            {
                subPath = Path.Combine(subPath, pathParts[iSub]);
                var testedPath = (networkShared ? @"\\" : "") + root + @"\" + subPath;
                if (!Directory.Exists(testedPath))
                {
                    Directory.CreateDirectory(testedPath);
                }
            }
        }

        public static IList<string> GetDirectoriesToDepth(string path, int depth)
        {
            // Depth 0 returns only immediate subdirectories; with more depth the children come
            // first, followed by each child's descendants in turn.
            var result = Directory.GetDirectories(path).ToList();
            if (depth > 0)
            {
                foreach (var d in Directory.GetDirectories(path))
                {
                    result.AddRange(GetDirectoriesToDepth(d, depth - 1));
                }

            }
            return result;
        }

        // http://stackoverflow.com/questions/929276/how-to-recursively-list-all-the-files-in-a-directory-in-c
        public static List<string> GetFilesRecursive(string b, string mask = "*.*")
        {
            // 1.
            // Store results in the file results list.
            List<string> result = new List<string>();

            // 2.
            // Store a stack of our directories.
            Stack<string> stack = new Stack<string>();

            // 3.
            // Add initial directory.
            stack.Push(b);

            // 4.
            // Continue while there are directories to process
            while (stack.Count > 0)
            {
                // A.
                // Get top directory
                string dir = stack.Pop();

                // Any directory that throws while being listed, such as on denied access, is
                // skipped silently, so the result can be partial.
                try
                {
                    // B
                    // Add all files at this directory to the result List.
                    result.AddRange(Directory.GetFiles(dir, mask));

                    // C
                    // Add all directories at this directory.
                    foreach (string dn in Directory.GetDirectories(dir))
                    {
                        // The stack gives a depth-first walk without recursion; results come in no
                        // sorted order.
                        stack.Push(dn);
                    }
                }
                catch
                {
                    // D
                    // Could not open the directory
                }
            }
            return result;
            // 5.
            // Return the list
        }

        public static string GetRelativePath(string fullPath, string basePath)
        {
            // Without the trailing backslash Uri treats the last segment of the base as a file,
            // and the result would start with that folder's name. Example: base C:\data and
            // C:\data\x\y.txt give x\y.txt.
            if (!basePath.EndsWith("\\")) basePath += "\\";
            Uri baseUri = new Uri(basePath);
            Uri fullUri = new Uri(fullPath);

            return baseUri.MakeRelativeUri(fullUri).ToString().Replace("/", "\\");
        }
    }
}
