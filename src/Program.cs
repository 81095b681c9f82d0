/*
 * Keeps the files beside the program in step with a remote JSON manifest that maps relative paths
 * to lowercase hex MD5 hashes, then starts a launcher. Main downloads the manifest, hashes each
 * listed local file with ComputeMD5 and fetches any missing or mismatched file with
 * DownloadFileAsync, which overwrites the local copy. With the argument noupdate it fetches only
 * the manifest and prints 1 or 0 instead of downloading.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

class Program
{
    // Base URL
    private static readonly string baseUrl = Environment.GetEnvironmentVariable("UPDATE_BASE_URL") ?? "https://downloads.example/metahunt/data/bin/launcher_win/";
    private const string startExe = "mhuntla.exe";

    static async Task Main(string[] args)
    {
        // Only the first argument is checked, and it must match exactly.
        bool noUpdateMode = args.Length > 0 && args[0] == "noupdate";
        // Hashes and files are kept beside the updater, as is the launcher
        Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
        // This relative path resolves against the base directory set just above, and the manifest
        // is overwritten on each run.
        string hashFilePath = "hashes.json";

        // Download the hash file
        if (!await DownloadFileAsync(baseUrl + "hashes.json", hashFilePath))
        {
            Console.WriteLine("Failed to download hashes.json");
            return;
        }

        // Read JSON
        string json = File.ReadAllText(hashFilePath);
        JObject hashData = JObject.Parse(json);

        bool needsUpdate = false;
        bool downloadFailed = false;

        foreach (var kvp in hashData)
        {
            string filePath = kvp.Key;
            string expectedHash = kvp.Value.ToString();

            // A missing file short-circuits before hashing. The string comparison is
            // case-sensitive, so manifest hashes must be lowercase to match.
            if (!File.Exists(filePath) || ComputeMD5(filePath) != expectedHash)
            {
                needsUpdate = true;
                if (noUpdateMode)
                {
                    // The first mismatch prints 1 and ends the run, so any later files are left
                    // unchecked.
                    Console.WriteLine(1);
                    return;
                }
                else
                {
                    string fileUrl = baseUrl + filePath;

                    Console.WriteLine("Downloading " + fileUrl);

                    if (!await DownloadFileAsync(fileUrl, filePath))
                    {
                        Console.WriteLine($"Failed to download {filePath}");
                        // The loop still tries the remaining files, but the launcher will not be
                        // started.
                        downloadFailed = true;
                    }
                }
            }
        }

        if (noUpdateMode)
        {
            // needsUpdate is only set just before that early return, so this line prints 0.
            Console.WriteLine(needsUpdate ? 1 : 0);
        }
        else if (!downloadFailed)
        {
            // Launch mhuntla.exe once every file is up to date
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
            {
                FileName = AppDomain.CurrentDomain.BaseDirectory + startExe,
                UseShellExecute = true,
            });
            Environment.Exit(0);
        }
    }

    static string ComputeMD5(string filePath)
    {
        using (var md5 = MD5.Create())
        {
            using (var stream = File.OpenRead(filePath))
            {
                // BitConverter gives dash-separated uppercase pairs, for example bytes 0A 1B
                // become "0A-1B", which this turns into "0a1b".
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }
    }

    static async Task<bool> DownloadFileAsync(string url, string outputPath)
    {
        try
        {
            // Only forward slashes trigger folder creation, for example "data/x.bin" creates
            // "data".
            if (outputPath.Contains("/"))
            {
                var parentFolder = Path.GetDirectoryName(outputPath);
                Console.WriteLine(parentFolder);
                if (!Directory.Exists(parentFolder))
                {
                    Directory.CreateDirectory(parentFolder);
                }
            }

            using (HttpClient httpClient = new HttpClient())
            {
                var response = await httpClient.GetAsync(url);
                // The status is checked before the FileStream is opened, so a failed request
                // leaves any existing local file untouched.
                response.EnsureSuccessStatusCode();

                using (var fs = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await response.Content.CopyToAsync(fs);
                }
            }
            return true;
        }
        catch(Exception e)
        {
            // Every exception is printed and reported to the caller as false.
            Console.WriteLine(e.ToString());
            return false;
        }
    }
}
