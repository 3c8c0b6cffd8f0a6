/*
 * Brings a local game folder in line with a remote manifest. GetManifestAsync downloads and
 * deserializes the manifest. CheckFilesAsync compares each listed file on disk by MD5 hash and
 * returns the missing or differing ones, which DownloadFilesAsync then fetches through
 * DownloadFileAsync. Both the check and the download pass every manifest path through
 * ResolveLocalPath, which keeps reads and writes inside the game folder. Progress and messages
 * leave only through the four events, so handlers must be attached before starting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using SelmeNex.Models;

namespace SelmeNex.Services
{
    public class UpdateService
    {
        private readonly HttpClient _httpClient;
        private readonly string _manifestUrl;
        private readonly string _gamePath;

        public event Action<string> StatusChanged;
        public event Action<int> FileProgressChanged;
        public event Action<int> TotalProgressChanged;
        public event Action<string> CurrentFileChanged;

        public UpdateService(string manifestUrl, string gamePath)
        {
            _manifestUrl = manifestUrl;
            _gamePath = gamePath;
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromMinutes(30)
            };
        }

        /// <summary>
        /// On any network or JSON error this reports the message through StatusChanged and returns
        /// null instead of throwing, so callers must test for null.
        /// </summary>
        public async Task<UpdateManifest> GetManifestAsync()
        {
            try
            {
                StatusChanged?.Invoke("Получение списка файлов...");
                var response = await _httpClient.GetStringAsync(_manifestUrl);
                return ParseManifest(response);
            }
            catch (Exception ex)
            {
                StatusChanged?.Invoke($"Ошибка: {ex.Message}");
                return null;
            }
        }

        private UpdateManifest ParseManifest(string json)
        {
            return System.Text.Json.JsonSerializer.Deserialize<UpdateManifest>(json);
        }

        public async Task<List<GameFileInfo>> CheckFilesAsync(UpdateManifest manifest, CancellationToken cancellationToken = default)
        {
            var filesToUpdate = new List<GameFileInfo>();
            int processed = 0;
            int total = manifest.Files.Count;

            StatusChanged?.Invoke("Проверка файлов...");

            foreach (var file in manifest.Files)
            {
                // Cancellation ends the scan early and returns the files found so far, not an
                // error.
                if (cancellationToken.IsCancellationRequested)
                    break;

                var localPath = ResolveLocalPath(file.Path);
                CurrentFileChanged?.Invoke(file.Path);

                bool needsUpdate = false;

                // A path that escapes the game folder is reported and skipped: it is neither
                // hashed nor queued for download.
                if (localPath == null)
                {
                    StatusChanged?.Invoke($"Недопустимый путь файла: {file.Path}");
                }
                else if (!File.Exists(localPath))
                {
                    needsUpdate = true;
                }
                else
                {
                    var localHash = await ComputeFileHashAsync(localPath);
                    // ComputeFileHashAsync yields lowercase hex, so the comparison ignores case
                    // and also accepts uppercase hashes from the manifest.
                    if (!string.Equals(localHash, file.Hash, StringComparison.OrdinalIgnoreCase))
                    {
                        needsUpdate = true;
                    }
                }

                if (needsUpdate)
                {
                    filesToUpdate.Add(file);
                }

                processed++;
                // Percentage of files checked, truncated: 3 of 8 gives 37. total cannot be zero
                // here, because the loop body only runs when the list has entries.
                TotalProgressChanged?.Invoke((int)((double)processed / total * 100));
            }

            return filesToUpdate;
        }

        /// <summary>
        /// Downloads the files one after another and returns false at the first failure or
        /// cancellation; files already written stay on disk. Total progress counts files, not
        /// bytes.
        /// </summary>
        public async Task<bool> DownloadFilesAsync(List<GameFileInfo> files, string baseUrl, CancellationToken cancellationToken = default)
        {
            int totalFiles = files.Count;
            int downloadedFiles = 0;
            long totalSize = files.Sum(f => f.Size);
            long downloadedBytes = 0;

            StatusChanged?.Invoke($"Скачивание {totalFiles} файлов...");

            foreach (var file in files)
            {
                if (cancellationToken.IsCancellationRequested)
                    return false;

                // A file without its own URL is fetched from baseUrl plus its path with
                // backslashes turned into slashes: a baseUrl ending in /files/ and the path
                // system\a.dat give .../files/system/a.dat.
                var downloadUrl = string.IsNullOrEmpty(file.DownloadUrl) 
                    ? $"{baseUrl.TrimEnd('/')}/{file.Path.Replace('\\', '/')}" 
                    : file.DownloadUrl;

                var localPath = ResolveLocalPath(file.Path);
                CurrentFileChanged?.Invoke(file.Path);

                if (localPath == null)
                {
                    StatusChanged?.Invoke($"Недопустимый путь файла: {file.Path}");
                    return false;
                }

                try
                {
                    // A cancellation during the transfer throws and lands in the catch below. It
                    // is then reported as a download error and also returns false.
                    await DownloadFileAsync(downloadUrl, localPath, progress =>
                    {
                        FileProgressChanged?.Invoke(progress);
                    }, cancellationToken);

                    downloadedFiles++;
                    downloadedBytes += file.Size;
                    
                    TotalProgressChanged?.Invoke((int)((double)downloadedFiles / totalFiles * 100));
                }
                catch (Exception ex)
                {
                    StatusChanged?.Invoke($"Ошибка скачивания {file.Path}: {ex.Message}");
                    return false;
                }
            }

            StatusChanged?.Invoke("Обновление завершено!");
            return true;
        }

        /// <summary>
        /// Streams one response into localPath, creating any missing folders and overwriting an
        /// existing file through FileMode.Create.
        /// </summary>
        private async Task DownloadFileAsync(string url, string localPath, Action<int> progressCallback, CancellationToken cancellationToken)
        {
            var directory = Path.GetDirectoryName(localPath);
            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);

            // ResponseHeadersRead lets copying start once the headers arrive, in 8 KB chunks,
            // instead of buffering the whole body. EnsureSuccessStatusCode turns a non-success
            // status into an exception for the caller.
            using (var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                response.EnsureSuccessStatusCode();

                // Without a Content-Length header no per-file progress is reported at all; with
                // one, 4096 of 8192 bytes reports 50.
                var totalBytes = response.Content.Headers.ContentLength ?? -1L;
                var canReportProgress = totalBytes != -1;

                using (var contentStream = await response.Content.ReadAsStreamAsync())
                using (var fileStream = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                {
                    var buffer = new byte[8192];
                    long downloadedBytes = 0;
                    int bytesRead;

                    while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                    {
                        await fileStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                        downloadedBytes += bytesRead;

                        if (canReportProgress)
                        {
                            var progress = (int)((double)downloadedBytes / totalBytes * 100);
                            progressCallback?.Invoke(progress);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resolves a manifest path against the game folder, or against the working directory when
        /// no folder is set. It returns null when the normalized result lies outside that folder,
        /// as with ..\x.dll.
        /// </summary>
        private string ResolveLocalPath(string relativePath)
        {
            var baseDir = Path.GetFullPath(string.IsNullOrEmpty(_gamePath) ? "." : _gamePath);
            var fullPath = Path.GetFullPath(Path.Combine(baseDir, relativePath));
            // The trailing separator keeps a sibling folder from matching: with base C:\Game, the
            // path C:\Game2\a.dat does not start with C:\Game\ and is refused.
            var basePrefix = Path.EndsInDirectorySeparator(baseDir) ? baseDir : baseDir + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase) ? fullPath : null;
        }

        private async Task<string> ComputeFileHashAsync(string filePath)
        {
            using (var md5 = MD5.Create())
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, true))
            {
                var buffer = new byte[4096];
                int bytesRead;
                while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    md5.TransformBlock(buffer, 0, bytesRead, buffer, 0);
                }
                // The empty final block completes the hash; md5.Hash can only be read after this
                // call.
                md5.TransformFinalBlock(buffer, 0, 0);
                // The 16 hash bytes become 32 lowercase hex digits once the dashes are removed.
                return BitConverter.ToString(md5.Hash).Replace("-", "").ToLowerInvariant();
            }
        }

        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }
}
