/*
 * Creates the app's data folder and its Logs subfolder under the platform app data directory and
 * records their paths, and opens a given folder in Windows Explorer.
 */
using EnrollmentApp.Core.OS;
using Microsoft.Extensions.Options;

namespace EnrollmentApp.State;

public class FileLocationProvider
{
    public string LocalAppDataFolder { get; protected set; } = default!;
    public string LogFolder { get; protected set; } = default!;

    public void EnsureApplicationFolders(OSInformation osInfo)
    {
        // Any failure while creating the data folder is swallowed, which leaves LocalAppDataFolder
        // unset.
        try
        {
            string dataFolder = Path.Combine(FileSystem.Current.AppDataDirectory, "TELTENEX", "EnrollmentApp");
            if (Directory.Exists(dataFolder) == false)
            {
                Directory.CreateDirectory(dataFolder);
            }
            LocalAppDataFolder = dataFolder;
        }
        catch { }
        
        // The log folder is attempted only once the data folder path has been set; otherwise
        // LogFolder stays unset.
        if (LocalAppDataFolder is not null)
        {
            try
            {
                string logFolder = Path.Combine(LocalAppDataFolder, "Logs");
                if (Directory.Exists(logFolder) == false)
                {
                    Directory.CreateDirectory(logFolder);
                }
                LogFolder = logFolder;
            }
            catch { }
        }
    }

    public void OpenFileExplorer(string path)
    {
        // Quotes are stripped from the path before it is wrapped in quotes, so the whole path
        // reaches explorer as one argument.
        System.Diagnostics.Process.Start("explorer.exe", "\"" + path?.Replace("\"", string.Empty) + "\"");
    }
}
