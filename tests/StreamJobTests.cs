/*
 * Tests the queue and stream commands on the rec.ts recording that StubFixture seeds. Stream
 * output is received over UDP by a local socket in the player's place. Queue results are read back
 * from the files the server writes under uploads. A slice is checked by finding where the received
 * bytes begin in the recording and counting the once-a-second timestamp packets inside it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace OneDrive.Tests
{
    /// <summary>The jobs queue (to the upload server) and stream (UDP datagrams to the player).</summary>
    [Collection("server")]
    public class StreamJobTests
    {
        /// <summary>
        /// One second of the fixture's recording: 110 packets of 188 bytes, or 20680 bytes.
        /// </summary>
        const int SecondBytes = 110 * 188;
        readonly StubFixture stub;

        public StreamJobTests(StubFixture stub)
        {
            this.stub = stub;
        }

        /// <summary>Runs `stream` while listening on Config.SendToHost:SentToPort; the bytes received, in order.</summary>
        byte[] Stream(params string[] args)
        {
            var received = new MemoryStream();
            // Binds to the first IPv4 address of the configured host, which is where the program
            // sends its datagrams.
            var address = Dns.GetHostAddresses(Config.SendToHost).First(x => x.AddressFamily == AddressFamily.InterNetwork);
            using (var player = new UdpClient(new IPEndPoint(address, Config.SentToPort)))
            {
                // An 8 MiB receive buffer, so a burst of datagrams fits before the loop reads
                // them.
                player.Client.ReceiveBufferSize = 8 << 20;
                var listening = Task.Run(() =>
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    try
                    {
                        while (true)
                        {
                            var datagram = player.Receive(ref from);
                            // Every datagram is 9400 bytes, fifty 188-byte packets, except a
                            // shorter last one that brings the total to the recording's length. A
                            // failure here surfaces when listening.Wait rethrows it.
                            Assert.True(datagram.Length == 9400 || received.Length + datagram.Length == stub.Recording.Length);
                            received.Write(datagram, 0, datagram.Length);
                        }
                    }
                    catch (ObjectDisposedException) { }
                    catch (SocketException) { }
                });
                Assert.Equal(0, stub.Run(new[] { "stream", "/rec.ts" }.Concat(args).ToArray()).Item1);
                // The pause lets datagrams still in flight arrive. Closing the socket then makes
                // Receive throw, and the catch clauses treat that as the end.
                Thread.Sleep(300);
                player.Close();
                listening.Wait();
            }
            return received.ToArray();
        }

        static int TOTs(byte[] ts)
        {
            // Counts packets whose bytes 1 and 2 match the header Ts.Build writes on its
            // once-a-second packet.
            return Enumerable.Range(0, ts.Length / 188).Count(p => ts[p * 188 + 1] == 0x40 && ts[p * 188 + 2] == 0x14);
        }

        [Fact]
        public void Stream_WithNoDuration_SendsTheWholeFile()
        {
            // A start and duration of zero send the whole file unchanged.
            Assert.Equal(stub.Recording, Stream("0", "0"));
        }

        [Fact]
        public void Stream_FromStartsec_SendsDurationsecOfTOTTime()
        {
            var sent = Stream("3", "4");
            // Finds the offset in the recording where the first 9400 received bytes begin.
            int start = Enumerable.Range(0, stub.Recording.Length - sent.Length + 1).First(i => stub.Recording.Skip(i).Take(9400).SequenceEqual(sent.Take(9400)));
            // Starting at second 3 should land between 41360 and 82720 bytes in, that is, two to
            // four seconds' worth.
            Assert.InRange(start, 2 * SecondBytes, 4 * SecondBytes);
            Assert.Equal(stub.Recording.Skip(start).Take(sent.Length), sent);
            // Four seconds of time hold four to six timestamp packets, depending on where the cut
            // falls.
            Assert.InRange(TOTs(sent), 4, 6);
        }

        [Fact]
        public void Queue_PostsTheFileAndSchedulesIt()
        {
            var run = stub.Run("queue", "/rec.ts", "3", "4");
            Assert.Equal(0, run.Item1);
            var id = run.Item2.Trim();
            Assert.Equal(stub.Recording, File.ReadAllBytes(stub.Local("uploads/" + id + ".bin")));
            // Start 3 and duration 4 are posted as the data string "0,1,3,4,".
            Assert.Equal("{\"data\":\"0,1,3,4,\"}", (string)JObject.Parse(File.ReadAllText(stub.Local("uploads/" + id + ".json")))["uparam1"]);
            Assert.Contains("filesize=" + stub.Recording.Length, File.ReadAllText(stub.Local("uploads/" + id + ".schedule")));

            // More than four parts of DownloadBlock: every part is posted.
            var large = new byte[4 * OneDriveControl.DownloadBlock + 1000];
            new Random(4).NextBytes(large);
            File.WriteAllBytes(stub.Local("large.bin"), large);
            Assert.Equal(0, stub.Run("upload", stub.Local("large.bin"), "/").Item1);
            run = stub.Run("queue", "/large.bin", "0", "0");
            Assert.Equal(0, run.Item1);
            // The posted file must equal the whole large file, so no part of it was lost.
            Assert.Equal(large, File.ReadAllBytes(stub.Local("uploads/" + run.Item2.Trim() + ".bin")));
            Assert.Equal(0, stub.Run("delete", "/large.bin").Item1);
        }

        [Fact]
        public void StartPastTheDuration_SendsNothing()
        {
            // Starting at second 100 of a 12-second recording posts nothing: the count of files
            // under uploads must stay the same, and streaming sends no datagram.
            int held = Directory.GetFiles(stub.Local("uploads")).Length;
            Assert.Equal(0, stub.Run("queue", "/rec.ts", "100", "5").Item1);
            Assert.Equal(held, Directory.GetFiles(stub.Local("uploads")).Length);
            Assert.Empty(Stream("100", "5"));
        }
    }
}
