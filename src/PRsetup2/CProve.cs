/*
 * Builds a shell:AppsFolder launch string for an installed packaged app, found by folder name
 * under the local application data Packages folder, and starts it through PowerShell Start-Process
 * with its output captured.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace PRsetup2
{
    class CProve
    {
        private bool StartQuickAssist()
        {
            string quickAssistUri = GetBestQuickAssistPath();

            if (string.IsNullOrEmpty(quickAssistUri))
            {
                return false;
            }

            // A single quote is doubled so the path stays inside the PowerShell single-quoted
            // string.
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"Start-Process '{quickAssistUri.Replace("'", "''")}'",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            // Waits for PowerShell to exit, then shows any standard-error text in a message box;
            // the method still returns true, and returns false only when no package folder was
            // found.
            using (Process process = Process.Start(psi))
            {
                process.WaitForExit();
                string output = process.StandardOutput.ReadToEnd();
                string error = process.StandardError.ReadToEnd();

                if (!string.IsNullOrEmpty(error))
                {
                    MessageBox.Show("An error occurred: " + error);
                }
            }

            return true;
        }

        private string GetQuickAssistPath()
        {
            string packageFullName = "MicrosoftCorporationII.QuickAssist";
            string packagesFolder = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Packages");

            // Directory.GetDirectories throws if the Packages folder is missing; the first folder
            // whose path contains the name wins, in enumeration order.
            var packageFolders = Directory.GetDirectories(packagesFolder);
            foreach (var folder in packageFolders)
            {
                if (folder.Contains(packageFullName))
                {
                    return $"shell:AppsFolder\\{Path.GetFileName(folder)}!App";
                }
            }

            return null;
        }

        /// <summary>
        /// Among the folders whose path contains the package name, picks the one with the latest
        /// last-write time; returns null when none match.
        /// </summary>
        private string GetBestQuickAssistPath()
        {
            string packageFullName = "MicrosoftCorporationII.QuickAssist";
            string packagesFolder = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Packages");

            string bestFolder = null;
            System.DateTime mostRecentWriteTime = System.DateTime.MinValue;

            var packageFolders = Directory.GetDirectories(packagesFolder);
            foreach (var folder in packageFolders)
            {
                if (folder.Contains(packageFullName))
                {
                    System.DateTime folderWriteTime = Directory.GetLastWriteTime(folder);
                    if (folderWriteTime > mostRecentWriteTime)
                    {
                        mostRecentWriteTime = folderWriteTime;
                        bestFolder = folder;
                    }
                }
            }

            if (!string.IsNullOrEmpty(bestFolder))
            {
                // Only the folder name is kept, e.g. ...\Packages\Name_abc ->
                // shell:AppsFolder\Name_abc!App.
                return $"shell:AppsFolder\\{Path.GetFileName(bestFolder)}!App";
            }

            return null;
        }
    }
}
