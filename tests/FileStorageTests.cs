/*
 * Tests of the MelbeVex storage client and of the UploadFile program against a storage server that
 * the StorageServer fixture provides once for the whole class. Files with random content are
 * written to a per-instance temporary folder and compared byte for byte with what lands in the
 * server's storage folder, whose path is also what uploads return.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MelbeVex;
using Xunit;

namespace LabData.Tests
{
    public class FileStorageTests : IClassFixture<StorageServer>
    {
        readonly StorageServer Server;
        readonly string Work = Programs.TempDir();
        /// <summary>
        /// Path of the built UploadFile program, which the tests run as a separate process.
        /// </summary>
        static readonly string UploadFileDll = Programs.Dll("UploadFile/src/UploadFile", "UploadFile");

        public FileStorageTests(StorageServer server)
        {
            Server = server;
        }

        string WriteFile(string name, int size)
        {
            byte[] data = new byte[size];
            // Seeding Random with the size makes the content repeatable for a given size.
            new Random(size).NextBytes(data);
            string path = Path.Combine(Work, name);
            File.WriteAllBytes(path, data);
            return path;
        }

        [Fact]
        public void UploadFileProgramPrintsStoredPath()
        {
            string file = WriteFile("program.bin", 300000);
            // The program's whole output is the stored path: the storage folder plus the file
            // name.
            var result = Programs.Run(UploadFileDll, Work, Server.Url, file);
            Assert.Equal(0, result.Exit);
            Assert.Equal(Path.Combine(Server.StorageDir, "program.bin"), result.Output);
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(result.Output));
        }

        [Fact]
        public void UploadFileProgramErrors()
        {
            // Without a file argument the program exits with -1.
            Assert.Equal(-1, (sbyte)Programs.Run(UploadFileDll, Work, Server.Url).Exit);

            // Nothing listens on a fresh free port, so the program prints "Error: " and exits with
            // -1.
            var refused = Programs.Run(UploadFileDll, Work, "http://127.0.0.1:" + Programs.FreePort() + "/", WriteFile("a.bin", 10));
            Assert.Equal(-1, (sbyte)refused.Exit);
            Assert.StartsWith("Error: ", refused.Output);

            // A zero-byte file gives this message instead of a path and is not stored.
            var empty = Programs.Run(UploadFileDll, Work, Server.Url, WriteFile("empty.bin", 0));
            Assert.Equal("Upload failed: size of file is 0", empty.Output);
            Assert.False(File.Exists(Path.Combine(Server.StorageDir, "empty.bin")));
        }

        [Fact]
        public void ConnectAndFreeSpace()
        {
            Assert.True(new FileStorage(Server.Url).FreeHDDSpace() > 0);
        }

        [Fact]
        public async Task UploadsWithProgress()
        {
            // The client can also take the result of Connector.Connect instead of a URL.
            FileStorage storage = new FileStorage(new Connector().Connect(Server.Url));
            string file = WriteFile("progress.bin", 200000);

            var percents = new List<int>();
            Assert.Equal(Path.Combine(Server.StorageDir, "progress.bin"), storage.UploadFile(file, percents.Add));
            Assert.Equal(100, percents.Last());

            percents.Clear();
            using (var stream = new MemoryStream(File.ReadAllBytes(file)))
                Assert.Equal(Path.Combine(Server.StorageDir, "named.bin"), storage.UploadFile(stream, "named.bin", percents.Add));
            Assert.Equal(100, percents.Last());
            // Progress values must never decrease and must end at 100.
            Assert.Equal(percents.OrderBy(p => p), percents);

            percents.Clear();
            string stored = await storage.UploadFileAsync(WriteFile("async.bin", 70000), percents.Add);
            Assert.Equal(File.ReadAllBytes(Path.Combine(Work, "async.bin")), File.ReadAllBytes(stored));
            Assert.Equal(100, percents.Last());

            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(Server.StorageDir, "named.bin")));
            // An empty stream gives the failure message, and a null progress callback is accepted.
            Assert.Equal("Upload failed: size of file is 0", storage.UploadFile(new MemoryStream(), "none.bin", null));
        }

        [Fact]
        public async Task DownloadsIntoFolder()
        {
            FileStorage storage = new FileStorage(Server.Url);
            string file = WriteFile("down.bin", 150000);
            storage.UploadFile(file);
            string save = Path.Combine(Work, "saved", "deeper");

            var percents = new List<int>();
            // Missing save folders such as saved/deeper are created.
            storage.DownloadFile("down.bin", "", save, percents.Add);
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(save, "down.bin")));
            Assert.Equal(100, percents.Last());

            File.WriteAllText(Path.Combine(save, "down.bin"), "old content that is replaced");
            percents.Clear();
            // The async download overwrites a file that is already there.
            await storage.DownloadFileAsync("down.bin", "", save, percents.Add);
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(save, "down.bin")));
            Assert.Equal(100, percents.Last());
        }

        [Fact]
        public void DeletesStoredFile()
        {
            FileStorage storage = new FileStorage(Server.Url);
            string stored = storage.UploadFile(WriteFile("gone.bin", 1000));
            // DeleteFile answers with the stored path followed by ": Deleted".
            Assert.Equal(stored + ": Deleted", storage.DeleteFile("gone.bin", ""));
            Assert.False(File.Exists(stored));
        }
    }
}
