using System.Diagnostics;
using System.IO;

namespace WelreLix
{
    public static class TaskKill
    {
        /// <summary>
        /// Ends every running process of the image name, for example "MEG_HMI_Controller.exe". A process
        /// that can't be ended is passed over.
        /// </summary>
        public static void Taskkill(string exeName)
        {
            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exeName)))
            {
                try
                {
                    process.Kill();
                }
                catch
                {
                }
                process.Dispose();
            }
        }
    }
}
