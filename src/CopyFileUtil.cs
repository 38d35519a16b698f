/*
 * Copies an update folder's files and subfolders over a target folder, optionally sending
 * top-level DLL files to a separate library folder. doCopyFiles is the entry point: it waits four
 * seconds, runs recurseCopy, and turns any exception into a false result. recurseCopy copies each
 * file, then descends into each subfolder, building paths with genPath.
 */
using System;
using System.Collections.Generic;

namespace ComUpdate
{
    class CopyFileUtil
    {
        public static readonly string SlashSeparator = "/";
        public static readonly string BackslashSeparator = "\\";

        /// <summary>
        /// Returns true only if the whole tree copied; a file that fails every attempt stops the
        /// copy partway, leaving files already overwritten in place.
        /// </summary>
        public static bool doCopyFiles(string sourceFolder, string targetFolder,string lib="")
        {
            try
            {
                System.Threading.Thread.Sleep(4000);
                recurseCopy(sourceFolder, targetFolder, lib);
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return false;
            }
        }

        /// <summary>
        /// lib applies only to this call's own files; the recursive call passes none, so DLLs in
        /// subfolders stay with their other files under targetFolder.
        /// </summary>
        static void recurseCopy(string sourceFolder, string targetFolder, string lib="")
        {
            if (!string.IsNullOrEmpty(lib))
            {
                System.IO.Directory.CreateDirectory(lib);
            } else if (!System.IO.Directory.Exists(targetFolder))
            {
                System.IO.Directory.CreateDirectory(targetFolder);
            }
            System.IO.DirectoryInfo dir = new System.IO.DirectoryInfo(sourceFolder);

            foreach (System.IO.FileInfo f in dir.GetFiles())
            {
                // Each failed attempt sleeps five seconds, and the third failure rethrows.
                for (var i = 0; i < 3; i++)
                {
                    try
                    {
                        var fileTargetFolder = targetFolder;
                        if (!string.IsNullOrEmpty(lib)
                            && ".dll".Equals(f.Extension, StringComparison.OrdinalIgnoreCase)) {
                            fileTargetFolder = lib;
                        }

                        string tPath = genPath(fileTargetFolder, f.Name);
                        f.CopyTo(tPath, true);
                    }
                    catch (Exception e)
                    {
                        System.Threading.Thread.Sleep(5000);
                        if (i >= 2)
                        {
                            throw e;
                        }
                        continue;
                    }
                    break;
                }
            }

            foreach (System.IO.DirectoryInfo d in dir.GetDirectories())
            {
                string tPath = genPath(targetFolder, d.Name);
                recurseCopy(d.FullName, tPath);
            }
        }

        /// <summary>
        /// Always joins with a forward slash, so "a" and "b" give "a/b".
        /// </summary>
        public static string genPath(string start, string name)
        {
            return start + SlashSeparator + name;
        }
    }
}
