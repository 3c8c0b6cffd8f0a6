/*
 * Tests UpdateService against a temporary game folder and TestServer. They cover reading the
 * manifest, comparing local files with manifest hashes, downloading, and failure cases. Each test
 * instance gets a new folder and status list, and CreateService subscribes StatusChanged so
 * assertions can read the latest message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SelmeNex.Models;
using SelmeNex.Services;
using Xunit;

namespace SelmeNex.Tests
{
    public class UpdateServiceTests
    {
        private readonly string _gamePath = Directory.CreateTempSubdirectory().FullName;
        private readonly List<string> _statuses = new List<string>();

        /// <summary>
        /// The empty default URL suits tests that never fetch a manifest.
        /// </summary>
        private UpdateService CreateService(string manifestUrl = "")
        {
            var service = new UpdateService(manifestUrl, _gamePath);
            service.StatusChanged += _statuses.Add;
            return service;
        }

        /// <summary>
        /// Gives uppercase hex, the form the manifest hashes use.
        /// </summary>
        private static string Md5(byte[] data)
        {
            return Convert.ToHexString(MD5.HashData(data));
        }

        [Fact]
        public async Task ManifestIsReadOrNullOnError()
        {
            using var server = new TestServer();
            // The JSON uses camelCase names, and downloadUrl points somewhere other than baseUrl.
            server.Files["/manifest.json"] = Encoding.UTF8.GetBytes("{\"version\":\"3.1\",\"baseUrl\":\"http://files\",\"lastUpdated\":\"2026-12-01T08:00:00Z\","
                + "\"files\":[{\"path\":\"system/a.dat\",\"hash\":\"abc\",\"size\":12,\"downloadUrl\":\"http://other/a.dat\"}]}");

            var manifest = await CreateService(server.Url + "/manifest.json").GetManifestAsync();

            Assert.Equal("3.1", manifest.Version);
            Assert.Equal("http://files", manifest.BaseUrl);
            Assert.Equal(new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc), manifest.LastUpdated);
            var file = Assert.Single(manifest.Files);
            Assert.Equal(("system/a.dat", "abc", 12L, "http://other/a.dat"), (file.Path, file.Hash, file.Size, file.DownloadUrl));

            // A 404 must give null and a status starting with "Ошибка:".
            Assert.Null(await CreateService(server.Url + "/missing.json").GetManifestAsync());
            Assert.StartsWith("Ошибка:", _statuses.Last());
        }

        [Fact]
        public async Task CheckListsChangedAndMissingFiles()
        {
            var current = Encoding.UTF8.GetBytes("актуальный");
            // current.dat matches its manifest hash; changed.dat holds different content, so its
            // hash differs.
            File.WriteAllBytes(Path.Combine(_gamePath, "current.dat"), current);
            File.WriteAllText(Path.Combine(_gamePath, "changed.dat"), "старый");
            var manifest = new UpdateManifest
            {
                Files =
                {
                    new GameFileInfo { Path = "current.dat", Hash = Md5(current).ToUpperInvariant() },
                    new GameFileInfo { Path = "changed.dat", Hash = Md5(Encoding.UTF8.GetBytes("новый")) },
                    new GameFileInfo { Path = "missing.dat", Hash = "0" },
                    new GameFileInfo { Path = "../outside", Hash = "0" }
                }
            };
            var service = CreateService();
            var progress = new List<int>();
            service.TotalProgressChanged += progress.Add;

            var files = await service.CheckFilesAsync(manifest);

            // Order follows the manifest, and current.dat, which matches, is omitted.
            Assert.Equal(new[] { "changed.dat", "missing.dat" }, files.Select(f => f.Path));
            Assert.Contains("Недопустимый путь файла: ../outside", _statuses);
            // Progress must reach 100 even with a rejected entry.
            Assert.Equal(100, progress.Last());
        }

        [Fact]
        public async Task DownloadWritesServedFiles()
        {
            var first = Encoding.UTF8.GetBytes("первый файл");
            var second = Encoding.UTF8.GetBytes("второй файл");
            using var server = new TestServer();
            // The first file is served under the base URL plus its Path; the second only at its
            // own DownloadUrl.
            server.Files["/files/data/sub/first.dat"] = first;
            server.Files["/elsewhere/second.dat"] = second;
            var service = CreateService();
            var progress = new List<int>();
            service.FileProgressChanged += progress.Add;

            var ok = await service.DownloadFilesAsync(new List<GameFileInfo>
            {
                new GameFileInfo { Path = "data/sub/first.dat", Size = first.Length },
                new GameFileInfo { Path = "second.dat", Size = second.Length, DownloadUrl = server.Url + "/elsewhere/second.dat" }
            }, server.Url + "/files/");

            Assert.True(ok);
            // The data/sub folders must be created for the nested path.
            Assert.Equal(first, File.ReadAllBytes(Path.Combine(_gamePath, "data", "sub", "first.dat")));
            Assert.Equal(second, File.ReadAllBytes(Path.Combine(_gamePath, "second.dat")));
            // Per-file progress must reach 100.
            Assert.Equal(100, progress.Max());
            Assert.Equal("Обновление завершено!", _statuses.Last());
        }

        [Fact]
        public async Task DownloadFailsOnErrors()
        {
            using var server = new TestServer();
            var service = CreateService();

            // The server returns 404 for this file, so the download must fail with an error
            // status.
            Assert.False(await service.DownloadFilesAsync(new List<GameFileInfo> { new GameFileInfo { Path = "missing.dat" } }, server.Url));
            Assert.Contains("Ошибка скачивания", _statuses.Last());

            server.Files["/evil.dat"] = Encoding.UTF8.GetBytes("вне папки");
            // The sibling of the game folder that "../evil.dat" would resolve to.
            var outside = Path.Combine(Path.GetDirectoryName(_gamePath), "evil.dat");
            // The file is served, yet the call must fail and write nothing outside the game
            // folder.
            Assert.False(await service.DownloadFilesAsync(new List<GameFileInfo> { new GameFileInfo { Path = "../evil.dat", DownloadUrl = server.Url + "/evil.dat" } }, server.Url));
            Assert.False(File.Exists(outside));

            server.Files["/ok.dat"] = Encoding.UTF8.GetBytes("данные");
            // An already-cancelled token must make the call return false even though the file is
            // served.
            Assert.False(await service.DownloadFilesAsync(new List<GameFileInfo> { new GameFileInfo { Path = "ok.dat" } }, server.Url, new CancellationToken(true)));
        }
    }
}
