/*
 * Runs one update pass from the console: it prints the news feed, checks the game folder, fetches
 * the manifest, downloads the files that need it and records the outcome in the settings. The exit
 * code is 0 when the files are current, 1 when the folder is missing or the update did not finish,
 * and 2 when there are too few arguments. Settings are saved only after the folder check passes,
 * so a missing folder leaves no settings file.
 */
using System;
using System.Threading.Tasks;
using SelmeNex.Services;

namespace SelmeNex
{
    public class Program
    {
        public static async Task<int> Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Использование: SelmeNex <адрес манифеста> <адрес новостей> [папка игры]");
                return 2;
            }

            var settingsManager = new SettingsManager();
            // The third argument overrides the stored path; it is persisted only if the run
            // reaches Save.
            if (args.Length > 2)
                settingsManager.Settings.GamePath = args[2];

            var newsService = new NewsService(args[1]);
            foreach (var item in await newsService.GetNewsAsync())
            {
                Console.WriteLine($"{item.Date:d} {item.Title}");
                Console.WriteLine($"  {item.Description}");
                Console.WriteLine($"  {item.Link}");
            }
            newsService.Dispose();

            if (!settingsManager.IsGamePathValid())
            {
                Console.WriteLine($"Папка игры не найдена: {settingsManager.Settings.GamePath}");
                return 1;
            }

            var updateService = new UpdateService(args[0], settingsManager.Settings.GamePath);
            updateService.StatusChanged += status => Console.WriteLine(status);
            updateService.CurrentFileChanged += file => Console.WriteLine($"Файл: {file}");
            updateService.TotalProgressChanged += progress => Console.WriteLine($"Прогресс: {progress}%");

            var manifest = await updateService.GetManifestAsync();
            var upToDate = false;
            // A null manifest leaves upToDate false, so the run ends with exit code 1.
            if (manifest != null)
            {
                var files = await updateService.CheckFilesAsync(manifest);
                // The || short-circuits: an empty list skips the download, and otherwise the
                // download's success decides the flag.
                upToDate = files.Count == 0 || await updateService.DownloadFilesAsync(files, manifest.BaseUrl);
                // The version is recorded even when the download fails.
                settingsManager.Settings.LastCheckedVersion = manifest.Version;
            }
            updateService.Dispose();

            // Дата ставится до сохранения: DateTime.MinValue не сериализуется восточнее UTC
            settingsManager.Settings.LastCheckDate = DateTime.Now;
            settingsManager.Settings.FilesAreUpToDate = upToDate;
            settingsManager.Save();

            if (!upToDate)
                return 1;

            Console.WriteLine($"Файлы игры актуальны: {settingsManager.GetGameExecutablePath()}");
            return 0;
        }
    }
}
