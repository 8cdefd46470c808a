/*
 * Sends transport-stream data over UDP to Config.SendToHost and Config.SentToPort in fixed-size
 * datagrams, pacing the send by the TOT times found in the stream. One buffer, packet, and its
 * fill level packet_last are shared by every method, so data can arrive in chunks over repeated
 * SendProcess calls, and SendRest flushes what is left at the end. SendProcess first turns
 * startsec into a byte count with Calc1secBytes. It then counts skipped bytes in ProcessBytes
 * until SkipBytes is reached, and from there hands data to SendPacket. Calc1secBytes and
 * SendPacket share TOTinit, InitialTime and the buffer, so Init runs once before the first send to
 * clear what the estimate left.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Threading;

namespace OneDrive
{
    /// <summary>
    /// Pairs a MemoryStream with a long Offset; the constructor stores both as given.
    /// </summary>
    public class StreamStock
    {
        public MemoryStream Stream;
        public long Offset;

        public StreamStock(MemoryStream aStreem, long aOffset)
        {
            Stream = aStreem;
            Offset = aOffset;
        }
    }

    public class StreamSender
    {
        /// <summary>
        /// Fifty 188-byte packets, so each datagram is 9400 bytes.
        /// </summary>
        private const int packetlen = 50 * 188;
        private byte[] packet = new byte[packetlen];
        /// <summary>
        /// The size of the marshalled structure bounds every scan, so PtrToStructure never reads
        /// past the end of the buffer.
        /// </summary>
        private static readonly int tpsize = Marshal.SizeOf(typeof(TS_packet.TOT_transport_packet));
        private DateTime StartTime;
        private DateTime InitialTime;
        private bool TOTinit;
        /// <summary>
        /// Count of bytes already held in packet from an earlier call; the next read fills in after
        /// them.
        /// </summary>
        private int packet_last;
        private long bytecounter;
        private CancellationToken ct;
        /// <summary>
        /// SkipBytes is the number of leading bytes not to send, and ProcessBytes counts every byte
        /// passed through so far, whether skipped or sent.
        /// </summary>
        public long SkipBytes;
        public long ProcessBytes;
        public double startsec;

        private bool init;

        public StreamSender(CancellationToken cancellationToken = default(CancellationToken))
        {
            Init();
            ct = cancellationToken;
        }

        /// <summary>
        /// Clears the pacing reference and the held bytes; bytecounter is reset only when the first
        /// TOT is found.
        /// </summary>
        public void Init()
        {
            StartTime = DateTime.Now;
            TOTinit = false;
            packet_last = 0;
        }

        public void SetCancellationToken(CancellationToken cancellationToken)
        {
            ct = cancellationToken;
        }

        public async Task<long> Calc1secBytes(Stream data)
        {
            long ret = 0;
            await Task.Run(() =>
            {
                long datalen = data.Length;
                while (data.Position < data.Length)
                {
                    ct.ThrowIfCancellationRequested();

                    // A tail short of a full buffer is kept after the bytes already held, and
                    // packet_last makes the next read fill in after it.
                    if (datalen < packetlen - packet_last)
                    {
                        data.Read(packet, packet_last, (int)datalen);
                        packet_last += (int)datalen;
                        break;
                    }
                    else
                    {
                        data.Read(packet, packet_last, packetlen - packet_last);
                        datalen -= (packetlen - packet_last);
                        packet_last = 0;
                    }

                    // Pinned so the address handed to PtrToStructure stays valid while the buffer
                    // is scanned.
                    GCHandle pin = GCHandle.Alloc(packet, GCHandleType.Pinned);
                    // Only offsets that leave a whole structure inside the buffer are read.
                    for (int i = 0; i <= packetlen - tpsize; i += 188)
                    {
                        TS_packet.TOT_transport_packet tp = (TS_packet.TOT_transport_packet)Marshal.PtrToStructure(pin.AddrOfPinnedObject() + i, typeof(TS_packet.TOT_transport_packet));
                        // If no sync byte is at i, this steps one byte at a time until one is
                        // found or the end of the buffer is reached; later steps of 188 then go on
                        // from that point.
                        while (!tp.IsSync && (i = i + 1) <= packetlen - tpsize)
                        {
                            tp = (TS_packet.TOT_transport_packet)Marshal.PtrToStructure(pin.AddrOfPinnedObject() + i, typeof(TS_packet.TOT_transport_packet));
                        }
                        if (tp.IsTOT)
                        {
                            if (!TOTinit)
                            {
                                // The first TOT fixes the reference time and restarts the byte
                                // count, so the rate covers only bytes after it.
                                InitialTime = tp.JST_time;
                                TOTinit = true;
                                bytecounter = 0;
                            }

                            TimeSpan elapsed = tp.JST_time - InitialTime;
                            if (elapsed > TimeSpan.FromSeconds(5))
                            {
                                // The rate is taken only once more than 5 s of stream time has
                                // passed, and it returns 0 if that never happens. For example,
                                // 12,000,000 bytes over 6 s of TOT time gives 2,000,000 bytes per
                                // second.
                                ret = (long)(bytecounter / elapsed.TotalSeconds);
                            }
                        }
                        bytecounter += 188;
                    }
                    pin.Free();
                }
            }, ct);

            return ret;
        }

        public async Task SendPacket(Stream data, bool dispose=false)
        {
            await Task.Run(() =>
            {
                using (UdpClient us = new UdpClient())
                {
                    long datalen = data.Length - data.Position;

                    while (data.Position < data.Length)
                    {
                        ct.ThrowIfCancellationRequested();

                        // A tail short of a whole datagram is kept after the one already held.
                        if (datalen < packetlen - packet_last)
                        {
                            data.Read(packet, packet_last, (int)datalen);
                            packet_last += (int)datalen;
                            break;
                        }
                        else
                        {
                            data.Read(packet, packet_last, packetlen - packet_last);
                            datalen -= (packetlen - packet_last);
                            packet_last = 0;
                        }

                        // Only a full buffer is sent, followed by a 3 ms pause after each
                        // datagram.
                        us.Send(packet, packetlen, Config.SendToHost, Config.SentToPort);
                        System.Threading.Thread.Sleep(3);

                        GCHandle pin = GCHandle.Alloc(packet, GCHandleType.Pinned);
                        try
                        {
                            for (int i = 0; i <= packetlen - tpsize; i += 188)
                            {
                                TS_packet.TOT_transport_packet tp = (TS_packet.TOT_transport_packet)Marshal.PtrToStructure(pin.AddrOfPinnedObject() + i, typeof(TS_packet.TOT_transport_packet));
                                while (!tp.IsSync && (i = i + 1) <= packetlen - tpsize)
                                {
                                    tp = (TS_packet.TOT_transport_packet)Marshal.PtrToStructure(pin.AddrOfPinnedObject() + i, typeof(TS_packet.TOT_transport_packet));
                                }
                                if (tp.IsTOT)
                                {
                                    if (!TOTinit)
                                    {
                                        StartTime = DateTime.Now;
                                        InitialTime = tp.JST_time;
                                        TOTinit = true;
                                    }

                                    // now is wall-clock time since the first TOT was sent, and pt
                                    // is stream time since that TOT.
                                    TimeSpan now = DateTime.Now - StartTime;
                                    TimeSpan pt = tp.JST_time - InitialTime;

                                    // A positive SendDuration ends the send by throwing once
                                    // stream time passes it; zero means no limit.
                                    if (SendDuration > TimeSpan.FromSeconds(0) && pt > SendDuration)
                                    {
                                        throw new OperationCanceledException();
                                    }

                                    // Sleeps only when the stream is more than 5 s ahead, and then
                                    // for the whole gap. For example, pt 20 s against now 12 s
                                    // sleeps 8 s, while a lead of 4 s does not sleep.
                                    if (pt - now > TimeSpan.FromSeconds(5))
                                    {
                                        System.Threading.Thread.Sleep(pt - now);
                                    }
                                }
                            }
                        }
                        finally
                        {
                            // Freed also when the send ends past SendDuration.
                            pin.Free();
                        }
                    }
                }
                // Reached only when the loop ends without an exception, so a cancelled send leaves
                // the stream open.
                if (dispose)
                {
                    data.Dispose();
                }
            }, ct);
        }

        public TimeSpan SendDuration = TimeSpan.FromSeconds(0);

        /// <summary>
        /// Sends the bytes that SendPacket holds back, short of a whole datagram, at the end of the
        /// data.
        /// </summary>
        public async Task SendRest()
        {
            if (packet_last == 0)
                return;
            using (UdpClient us = new UdpClient())
            {
                await us.SendAsync(packet, packet_last, Config.SendToHost, Config.SentToPort);
            }
            packet_last = 0;
        }

        public async Task SendProcess(Stream destination)
        {
            await Task.Run(async () =>
            {
                // When no skip is set yet, the skip is rate times seconds. For example, 2,000,000
                // bytes per second times 30.0 gives 60,000,000 bytes.
                if ((startsec > 0.0) && (SkipBytes == 0))
                {
                    long bytes1sec = 0;
                    bytes1sec = await Calc1secBytes(destination);
                    SkipBytes = (long)(bytes1sec * startsec);
                }

                if (SkipBytes - ProcessBytes > 0)
                {
                    // If the rest of the skip covers the whole chunk, the chunk only adds to
                    // ProcessBytes and nothing is sent.
                    if (SkipBytes - ProcessBytes > destination.Length)
                    {
                        ProcessBytes += destination.Length;
                    }
                    else
                    {
                        // Position is set straight to the remaining skip. For example, with
                        // SkipBytes 60M, ProcessBytes 50M and a 100M chunk, position becomes 10M;
                        // since 90M remain, more than 32 MiB, ProcessBytes becomes 60M and sending
                        // starts there.
                        destination.Position = SkipBytes - ProcessBytes;
                        if (destination.Length - destination.Position > 1024 * 1024 * 32)
                        {
                            ProcessBytes += SkipBytes - ProcessBytes;
                        }
                        else
                        {
                            // With 32 MiB or less after the skip point, the chunk is passed over
                            // to its end without changing ProcessBytes, so the next chunk still
                            // counts as skipping.
                            destination.Position = destination.Length;
                        }
                    }
                }

                if (ProcessBytes >= SkipBytes)
                {
                    // The bytes about to be sent are counted before SendPacket runs.
                    ProcessBytes += (destination.Length - destination.Position);
                    if (init == false)
                    {
                        // Done once, before the first send, to drop the TOT reference, start time
                        // and held bytes that Calc1secBytes left behind.
                        Init();
                        init = true;
                    }
                    await SendPacket(destination);
                }

                // When no skip could be worked out (rate 0), the stream is left rewound to
                // position 0.
                if ((startsec > 0.0) && (SkipBytes == 0))
                {
                    destination.Position = 0;
                }
            }, ct);
        }

        /// <summary>
        /// True while a skip is set, it is not yet reached, and adding nextProcessingBytes would
        /// still fall short of it.
        /// </summary>
        public bool IsSkipping(long nextProcessingBytes)
        {
            if ((SkipBytes > 0) &&
                (ProcessBytes < SkipBytes) &&
                ((nextProcessingBytes + ProcessBytes) < SkipBytes))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Counts bytes as passed without reading or sending any data.
        /// </summary>
        public void Skip(long skip)
        {
            ProcessBytes += skip;
        }
    }
}
