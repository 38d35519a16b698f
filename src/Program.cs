/*
 * Applies a staged update and restarts the application. Main takes the program to relaunch from
 * the first argument and an optional library folder from the second, both resolved against the
 * executable's directory, then copies the update folder there. If copying succeeds, it deletes the
 * update folder and starts the relaunch target; any failure is printed and Main returns.
 */
using System;

namespace ComUpdate
{
    class Program
    {
        static readonly string SourceFolder = "update";

        internal static string restartCmdFileName = "";
        internal static string libpath = "";

        static void Main(string[] args)
        {
            string BaseDirectory = System.AppDomain.CurrentDomain.BaseDirectory;

            // With no arguments Main exits without printing anything or copying.
            if (args == null || args.Length == 0)
            {
                return;
            }
                
            if (args.Length != 0)
            {
                Console.WriteLine("启动参数1:" + args[0]);
                restartCmdFileName = System.IO.Path.Combine(BaseDirectory,args[0]);
                if (args.Length > 1)
                {
                    libpath = System.IO.Path.Combine(BaseDirectory, args[1]);
                    Console.WriteLine("启动参数2:" + args[1]);
                }
            }

            // Paths here are formed by plain concatenation, so this relies on BaseDirectory ending
            // in a directory separator.
            if (!System.IO.Directory.Exists(BaseDirectory + SourceFolder))
            {
                Console.WriteLine("找不到路径:{0}", BaseDirectory + SourceFolder);
                return;
            }

            bool result = CopyFileUtil.doCopyFiles(BaseDirectory + SourceFolder, BaseDirectory,libpath);
            if (!result)
            {
                Console.WriteLine("文件更新失败");
                return;
            }
            // The update folder is deleted only when copying succeeded, so a failed update can be
            // retried from it.
            System.IO.Directory.Delete(BaseDirectory + SourceFolder, true);
            System.Diagnostics.Process p = null;
            try
            {
                p = new System.Diagnostics.Process();
                p.StartInfo.FileName = restartCmdFileName;
                Console.WriteLine("正在启动" + p.StartInfo.FileName + "，请稍后。。。");
                // Without shell execution, the first argument must name an executable file rather
                // than a document to open.
                p.StartInfo.UseShellExecute = false;
                p.Start();
                System.Threading.Thread.Sleep(1000);
            }
            catch (Exception ex)
            {
                Console.WriteLine("软件启动失败");
                Console.WriteLine(ex);
            }
        }
    }
}
