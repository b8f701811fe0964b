using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace BrariVia
{
    /// <summary>
    /// Asks BrariVia's server (through ApiService) in the background for the newest add-in version and its download page.
    /// A version is pending only when it is newer than the running one and was not already notified; the notified
    /// version is remembered in the user's BrariVia folder. A failed check leaves nothing pending.
    /// </summary>
    public static class UpdateChecker
    {
        public static string PendingVersion { get; private set; }
        public static string PendingDownloadPageUrl { get; private set; }

        private static string NotifiedPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrariVia", "update-notified.txt");

        public static Task BeginCheck(string currentVersion)
        {
            PendingVersion = PendingDownloadPageUrl = null;
            return Task.Run(async () =>
            {
                try
                {
                    JObject latest = await new ApiService().PlumbingRequestAsync("GET", "revit-addin/version/", null);
                    var version = Version.Parse((string)latest["version"]);
                    string notified = File.Exists(NotifiedPath) ? File.ReadAllText(NotifiedPath).Trim() : null;
                    if (version <= Version.Parse(currentVersion) || (Version.TryParse(notified, out Version seen) && version <= seen)) return;
                    PendingDownloadPageUrl = (string)latest["download_page_url"];
                    PendingVersion = version.ToString();
                }
                catch (Exception)
                {
                    // No session, no server or an unreadable answer: nothing is pending.
                }
            });
        }

        public static void MarkNotified(string version)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(NotifiedPath));
            File.WriteAllText(NotifiedPath, version);
        }
    }
}
