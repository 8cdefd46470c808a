/*
 * Sets up one stub server per test collection and lets tests run console commands in-process. The
 * constructor seeds a temporary tree, writes the program's XML settings, picks a free loopback
 * port, starts the server, and points the program's settings and environment at it. Dispose stops
 * the server and deletes the tree. Run swaps Console.Out and Console.Error for the length of one
 * ConsoleFunc.MainFunc call. Names and Id build on Run, and Held reads the server over HTTP
 * directly. Ts builds the transport-stream bytes that both the seed and the tests compare against.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using OneDriveView;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OneDrive.Tests
{
    /// <summary>
    /// The stub server on a free port, seeded from a temporary folder, with the program's settings,
    /// OneDriveView.xml and the stand-ins' token and settings file pointed at it.
    /// </summary>
    public class StubFixture : IDisposable
    {
        public const string Token = "test-token";
        /// <summary>
        /// A fresh GUID per fixture keeps runs from sharing a tree.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "odv-tests-" + Guid.NewGuid().ToString("N"));
        public readonly string Url;
        /// <summary>
        /// 12 seconds at 110 packets a second, 248160 bytes, seeded as /rec.ts.
        /// </summary>
        public readonly byte[] Recording = Ts.Build(12, 110);
        readonly StubServer server;

        public StubFixture()
        {
            // The seed holds /Docs/notes.txt for search, seven files in /Many for paging,
            // ToMove.txt and ToDelete.txt for the tests that change them, and rec.ts for
            // streaming. The shared folder feeds the shared command.
            Directory.CreateDirectory(Local("seed/Docs"));
            Directory.CreateDirectory(Local("seed/Many"));
            Directory.CreateDirectory(Local("shared"));
            File.WriteAllText(Local("seed/Docs/notes.txt"), "the secret word is platypus");
            for (int i = 0; i < 7; i++)
                File.WriteAllText(Local("seed/Many/f" + i + ".txt"), "file " + i);
            foreach (var name in new[] { "ToMove.txt", "ToDelete.txt" })
                File.WriteAllText(Local("seed/" + name), name);
            File.WriteAllBytes(Local("seed/rec.ts"), Recording);
            File.WriteAllText(Local("shared/from-friend.txt"), "shared");

            // Config reads OneDriveView.xml as the file named after the running program.
            File.WriteAllText(Path.ChangeExtension(Application.ExecutablePath, ".xml"),
                "<Savedata xmlns=\"http://schemas.datacontract.org/2004/07/OneDrive\"><first_tempdir>" + Local("temp/") +
                "</first_tempdir><password>test</password><second_tempdir>" + Local("tempbig/") + "</second_tempdir></Savedata>");

            // Port 0 lets the system pick a free port. The listener is stopped at once so the
            // server can bind the same number.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Url = "http://127.0.0.1:" + port;
            // The uploads folder given here is where StreamJobTests reads back what the queue
            // command posts.
            server = new StubServer(port, Local("seed"), Local("shared"), 3, Token, Local("uploads"));
            server.Start();

            // Every endpoint the program calls is redirected to the stub, and this happens before
            // any test runs a command.
            Properties.Settings.Default["APIbase"] = Url + "/v1.0";
            Properties.Settings.Default["uploadurl"] = Url + "/upload";
            Properties.Settings.Default["scheduleurl"] = Url + "/schedule?";
            Properties.Settings.Default["tokenurl"] = Url + "/oauth20_token.srf";
            Environment.SetEnvironmentVariable("ONEDRIVE_TOKEN", Token);
            // The settings file path lies inside Dir, the same gmalib.xml that WindowJobTests
            // deletes to start sign-in from empty settings.
            Environment.SetEnvironmentVariable("GMALIB_SETTINGS", Local("gmalib.xml"));
        }

        public string Local(string path)
        {
            return Path.Combine(Dir, path);
        }

        /// <summary>Runs one console command: its exit code, what it printed, and its error output.</summary>
        public Tuple<int, string, string> Run(params string[] args)
        {
            var output = new StringWriter();
            var error = new StringWriter();
            var oldOut = Console.Out;
            var oldError = Console.Error;
            Console.SetOut(output);
            Console.SetError(error);
            // Output is captured only while MainFunc runs. The finally block restores the real
            // streams even when the command throws, so later tests and the runner print normally.
            try
            {
                // Result blocks until the async command ends, and an exception arrives wrapped in
                // AggregateException.
                int code = ConsoleFunc.MainFunc(args).Result;
                return Tuple.Create(code, output.ToString(), error.ToString());
            }
            finally
            {
                Console.SetOut(oldOut);
                Console.SetError(oldError);
            }
        }

        /// <summary>The names that `list` prints for a folder.</summary>
        public string[] Names(string path)
        {
            var run = Run("list", path);
            Assert.Equal(0, run.Item1);
            // Splits the output into lines, dropping the blanks that the CR/LF split leaves, and
            // takes the third tab-separated field of each line as the name.
            return run.Item2.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Split('\t')[2]).ToArray();
        }

        public string Id(string path)
        {
            // Takes the line of info output that starts with "id: " and returns the rest, trimmed.
            return Run("info", path).Item2.Split('\n').First(x => x.StartsWith("id: ")).Substring(4).Trim();
        }

        /// <summary>The bytes the server holds at a path, read straight from it.</summary>
        public byte[] Held(string path)
        {
            using (var http = new HttpClient())
                return http.GetByteArrayAsync(Url + "/v1.0/drive/root:" + path + ":/content?access_token=" + Token).Result;
        }

        public void Dispose()
        {
            // Stops the server first, then removes the whole temporary tree recursively.
            server.Stop();
            Directory.Delete(Dir, true);
        }
    }

    /// <summary>
    /// Every class marked with the "server" collection shares one StubFixture, and with
    /// parallelization off they run one after another.
    /// </summary>
    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<StubFixture>
    {
    }

    /// <summary>Builds MPEG-TS bytes: each second one TOT packet, then null packets.</summary>
    public static class Ts
    {
        public static byte[] Build(int seconds, int packetsPerSecond)
        {
            // Holds seconds × packetsPerSecond packets of 188 bytes, for example 12 × 110 × 188 =
            // 248160.
            var ts = new byte[seconds * packetsPerSecond * 188];
            var start = new DateTime(2026, 12, 14, 20, 0, 0);
            // Puts two decimal digits in one byte, so 47 becomes 0x47.
            Func<int, byte> bcd = v => (byte)((v / 10) << 4 | (v % 10));
            for (int p = 0; p < seconds * packetsPerSecond; p++)
            {
                int i = p * 188;
                // Every packet is padded with 0xFF from byte 4 and starts with the
                // transport-stream sync byte 0x47.
                for (int k = 4; k < 188; k++)
                    ts[i + k] = 0xFF;
                ts[i] = 0x47;
                // The first packet of each second carries the time, and p / packetsPerSecond gives
                // the second. For example, p = 220 at 110 per second is second 2.
                if (p % packetsPerSecond == 0)
                {
                    var time = start.AddSeconds(p / packetsPerSecond);
                    // Counts days from the Modified Julian Date epoch, written high byte then low
                    // byte after the fixed header, with hour, minute and second following in BCD.
                    int mjd = (int)(time.Date - new DateTime(1858, 11, 17)).TotalDays;
                    byte[] tot = { 0x40, 0x14, 0x10, 0x00, 0x73, 0x70, 0x0A, (byte)(mjd >> 8), (byte)mjd, bcd(time.Hour), bcd(time.Minute), bcd(time.Second) };
                    Array.Copy(tot, 0, ts, i + 1, tot.Length);
                }
                else
                {
                    // The other packets get a different fixed header, so TOTs counts exactly one
                    // packet per second.
                    ts[i + 1] = 0x1F;
                    ts[i + 2] = 0xFF;
                    ts[i + 3] = 0x10;
                }
            }
            return ts;
        }
    }
}
