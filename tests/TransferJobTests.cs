/*
 * Runs the transfer commands end to end. Each test writes random local files, makes a drive folder
 * with mkdir, runs a command through StubFixture.Run, and compares the bytes with what the server
 * holds or what comes back on download. Some cases call OneDriveControl directly to reach states
 * the console cannot, such as an expired token or a stream already advanced. Large cases run on a
 * task with a time limit, so a hang fails the test instead of stalling the run.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace OneDrive.Tests
{
    /// <summary>The jobs upload, upload-session, upload-split, upload-enc, download, ismulti and copy.</summary>
    [Collection("server")]
    public class TransferJobTests
    {
        readonly StubFixture stub;

        public TransferJobTests(StubFixture stub)
        {
            this.stub = stub;
        }

        /// <summary>
        /// Seeds the random bytes with the length, so the same length always gives the same
        /// content. Returns the full local path.
        /// </summary>
        string LocalFile(string name, int length)
        {
            var bytes = new byte[length];
            new Random(length).NextBytes(bytes);
            Directory.CreateDirectory(stub.Local("local"));
            File.WriteAllBytes(stub.Local("local/" + name), bytes);
            return stub.Local("local/" + name);
        }

        /// <summary>
        /// Makes a root folder and returns the id the command prints, which upload-split and
        /// upload-enc take as their target.
        /// </summary>
        string Folder(string name)
        {
            var run = stub.Run("mkdir", "/", name);
            Assert.Equal(0, run.Item1);
            return run.Item2.Trim();
        }

        [Fact]
        public async Task Upload_StoresTheSameBytes()
        {
            var file = LocalFile("plain.bin", 100 * 1024);
            Folder("Plain");
            Assert.Equal(0, stub.Run("upload", file, "/Plain").Item1);
            Assert.Equal(File.ReadAllBytes(file), stub.Held("/Plain/plain.bin"));

            var marked = LocalFile("#1 of 100%25.bin", 1000);
            Assert.Equal(0, stub.Run("upload", marked, "/Plain").Item1);
            // The name holds # and %25, so the stored item is looked up by its escaped name, which
            // checks that the command keeps such names intact.
            Assert.Equal(File.ReadAllBytes(marked), stub.Held("/Plain/" + Uri.EscapeDataString("#1 of 100%25.bin")));

            // A token that has run out: the server answers 401, and the file is sent again whole.
            var control = new OneDriveControl();
            // Sets the private access_token field through reflection so the first request is
            // refused.
            typeof(OneDriveControl).GetField("access_token", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(control, "expired");
            using (var stream = File.OpenRead(file))
                Assert.NotEmpty(await control.UploadFileByPath(stream, "again.bin", "/Plain", CancellationToken.None));
            Assert.Equal(File.ReadAllBytes(file), stub.Held("/Plain/again.bin"));
        }

        [Fact]
        public async Task UploadSession_StoresTheSameBytes()
        {
            var file = LocalFile("session.bin", 100 * 1024);
            Folder("Session");
            Assert.Equal(0, stub.Run("upload-session", file, "/Session").Item1);
            Assert.Equal(File.ReadAllBytes(file), stub.Held("/Session/session.bin"));

            // A stream already read past its start: the rest is sent, and the session completes.
            using (var stream = File.OpenRead(file))
            {
                // Position 10 leaves 102390 of the 102400 bytes to send.
                stream.Position = 10;
                Assert.NotNull(await new OneDriveControl().SaveToOneDrive("/Session", "rest.bin", stream));
            }
            Assert.Equal(File.ReadAllBytes(file).Skip(10), stub.Held("/Session/rest.bin"));
        }

        [Fact]
        public async Task UploadSplit_StoresTheSameBytesAndWriteTime()
        {
            var file = LocalFile("split.bin", 100 * 1024);
            File.SetLastWriteTimeUtc(file, new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc));
            var run = stub.Run("upload-split", file, Folder("Split"));
            // upload-split prints 1 on success.
            Assert.Equal("1", run.Item2.Trim());
            Assert.Equal(File.ReadAllBytes(file), stub.Held("/Split/split.bin"));
            Assert.Contains("lastModifiedDateTime: 2024-01-02T03:04:05", stub.Run("info", "/Split/split.bin").Item2);

            // Two pieces of the 60 MiB that each request carries.
            var large = LocalFile("split-large.bin", 60 * 1024 * 1024 + 1000);
            var folder = Folder("SplitLarge");
            // 60 MiB plus 1000 bytes needs a second request of 1000 bytes. The command must finish
            // within 180 seconds.
            var split = Task.Run(() => stub.Run("upload-split", large, folder));
            Assert.Same(split, await Task.WhenAny(split, Task.Delay(180000)));
            Assert.Equal("1", (await split).Item2.Trim());
            Assert.Equal(File.ReadAllBytes(large), stub.Held("/SplitLarge/split-large.bin"));
            // The 60 MiB item is deleted so it does not stay on the server for later tests.
            Assert.Equal(0, stub.Run("delete", "/SplitLarge").Item1);
        }

        [Fact]
        public void UploadEnc_MakesHeaderAndChunks_AndDownloadDecryptsThem()
        {
            // 4096 bytes: a whole number of cipher blocks, so the padding goes into a block of its own.
            foreach (var length in new[] { 3000, 4096 })
            {
                // Each length gets its own folder and file name, because the fixture's tree is
                // shared.
                var file = LocalFile("enc" + length + ".bin", length);
                var run = stub.Run("upload-enc", file, Folder("Enc" + length));
                Assert.Equal("1", run.Item2.Trim());
                // The encrypted upload lists as a folder named after the file, holding exactly
                // 0000 and 0001.
                Assert.Equal(new[] { "0000", "0001" }, stub.Names("/Enc" + length + "/enc" + length + ".bin").OrderBy(x => x));
                // Both temporary folders named in the XML settings must be left without subfolders
                // after the upload.
                Assert.Empty(Directory.GetDirectories(stub.Local("temp")));
                Assert.Empty(Directory.GetDirectories(stub.Local("tempbig")));

                var back = stub.Local("local/back" + length + ".bin");
                Assert.Equal(0, stub.Run("download", "/Enc" + length + "/enc" + length + ".bin", back).Item1);
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(back));
                // No .log file is left beside the output after a clean decrypt.
                Assert.False(File.Exists(back + ".log"));
            }
        }

        [Fact]
        public void Download_PlainFileLargerThanDownloadBlock_ByteForByte()
        {
            // One DownloadBlock plus 12345 bytes, so the download needs a second, partial block.
            var file = LocalFile("large.bin", (int)OneDriveControl.DownloadBlock + 12345);
            Folder("Large");
            Assert.Equal(0, stub.Run("upload", file, "/Large").Item1);
            var back = stub.Local("local/large-back.bin");
            Assert.Equal(0, stub.Run("download", "/Large/large.bin", back).Item1);
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(back));
        }

        [Fact]
        public void IsMulti_TrueOnlyForAWholeChunkFolder()
        {
            var file = LocalFile("multi.bin", 5000);
            Assert.Equal(0, stub.Run("upload-enc", file, Folder("Multi")).Item1);
            // Only the chunk folder counts as multi-block; an ordinary folder and a plain file
            // both print False.
            Assert.Equal("True", stub.Run("ismulti", "/Multi/multi.bin").Item2.Trim());
            Assert.Equal("False", stub.Run("ismulti", "/Docs").Item2.Trim());
            Assert.Equal("False", stub.Run("ismulti", "/Docs/notes.txt").Item2.Trim());
            // A chunk folder whose childCount is not blocks + 1 is not multi-block.
            Assert.Equal(0, stub.Run("delete", "/Multi/multi.bin/0001").Item1);
            Assert.Equal("False", stub.Run("ismulti", "/Multi/multi.bin").Item2.Trim());
        }

        [Fact]
        public async Task Copy_WritesBytesTrailerAndWriteTime_OrRefuses()
        {
            var file = LocalFile("copy.bin", 5 * 1024 * 1024 + 7);
            var when = new DateTime(2024, 5, 6, 7, 8, 9);
            File.SetLastWriteTime(file, when);
            var to = stub.Local("copies/");
            Assert.Equal("1", stub.Run("copy", file, to).Item2.Trim());
            var copy = File.ReadAllBytes(to + "copy.bin");
            Assert.Equal(File.ReadAllBytes(file), copy.Take(copy.Length - 4));
            // The copy ends with four extra bytes that BitConverter reads as 1 | 9 << 24, which is
            // 150994945.
            Assert.Equal(1 | 9 << 24, BitConverter.ToInt32(copy, copy.Length - 4));
            Assert.Equal(when, File.GetLastWriteTime(to + "copy.bin"));

            // A missing source prints 0 instead of failing.
            Assert.Equal("0", stub.Run("copy", stub.Local("local/none.bin"), to).Item2.Trim());
            // The ledger already holds more than the drive can take.
            File.WriteAllBytes(to + "usespace", BitConverter.GetBytes(long.MaxValue / 2));
            // A ledger already holding long.MaxValue / 2 bytes makes the command print 2.
            Assert.Equal("2", stub.Run("copy", file, to).Item2.Trim());
            // A ledger too short to hold its total is an error, not a wait.
            File.WriteAllBytes(to + "usespace", new byte[3]);
            // A 30-second limit turns an endless wait into a failure, and exit code 1 is expected.
            var damaged = Task.Run(() => stub.Run("copy", file, to));
            Assert.Same(damaged, await Task.WhenAny(damaged, Task.Delay(30000)));
            Assert.Equal(1, (await damaged).Item1);
        }
    }
}
