using System;
using System.Threading;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Linq;

namespace OneDrive
{
    public partial class OneDriveControl
    {
        /// <summary>
        /// Downloads the target in DownloadBlock parts, keeps later parts downloading ahead, and
        /// passes each part in order to one StreamSender limited to durationsec.
        /// </summary>
        public async Task YieldDecrypt(ResponseFolder target, double startsec, double durationsec, CancellationToken cancellationToken)
        {
            if (target.size == 0)//0バイトファイルは送信しない
                return;

            //サイズの大きいファイルを分割読み込みデータ送信      
            int maxPartNo = (int)((target.size - 1) / DownloadBlock) + 1;
            // maxPartNo rounds up: with size 10 and DownloadBlock 4 it is 3.
            int PartNo = 0;

            //queueには取得タスクを積む機能のみあり

            int headReadPartNo = -1;
            long runBytes = 0;

            MemoryStream calclSecheadstream = null;
            var queue = new Queue<Task<MemoryStream>>();
            var handelQueue = new Queue<MemoryStream>();

            StreamSender sender = new StreamSender(cancellationToken);
            sender.SendDuration = TimeSpan.FromSeconds(durationsec);

            // The seek point is the byte rate times startsec. With 1000 bytes per second and 2.5
            // s, that is 2500 bytes; with DownloadBlock 1000, this gives part 2 at offset 500.
            if (startsec > 0)
            {
                long oneSecByte = 0;

                //1秒先のサンプルデータとり
                calclSecheadstream = await DownloadPart(target, PartNo, cancellationToken);
                headReadPartNo = PartNo;
                oneSecByte = await sender.Calc1secBytes(calclSecheadstream);

                // Later parts are tried until one gives a nonzero rate or the parts run out.
                // headReadPartNo always names the part last downloaded.
                while (oneSecByte == 0 && ++PartNo < maxPartNo)
                {
                    calclSecheadstream = await DownloadPart(target, PartNo, cancellationToken);
                    headReadPartNo = PartNo;
                    oneSecByte = await sender.Calc1secBytes(calclSecheadstream);
                }

                //引数のスタート秒分から送信開始
                long restSeekBytes = (long)(oneSecByte * startsec);

                //どのファイルからさ？
                PartNo = (int)(restSeekBytes / DownloadBlock);

                //どの位置？
                runBytes = restSeekBytes % DownloadBlock;
            }


            // If the seek lands in the part already downloaded, it is reused rather than fetched
            // again.
            if (PartNo == headReadPartNo)
                //DL済みメモリストリーム残す
                handelQueue.Enqueue(calclSecheadstream);
            else
                //最初からセット
                queue.Enqueue(DownloadPart(target, PartNo, cancellationToken));

            //次のファイルを先に取りに行き、キューに入れておく
            //次のファイルを考慮しないとファイルまるごとの読み込みがあるため、キューは2つ先まで
            //キューは2つ以上を保持するようにして、取りこぼしがないようにしている
            bool FirstSended = false;
            // Only the first part sent starts at the seek offset, whichever loop sends it.
            async Task Send(MemoryStream memstream)
            {
                if (!FirstSended)
                {
                    memstream.Position = runBytes;
                    sender.Init();
                    FirstSended = true;
                }

                await sender.SendPacket(memstream, false);
            }

            while (++PartNo < maxPartNo)
            {
                // The oldest download is awaited only once two are pending, so up to two parts
                // download ahead.
                if (queue.Count > 1)
                {
                    handelQueue.Enqueue(await queue.Dequeue());
                }

                queue.Enqueue(DownloadPart(target, PartNo, cancellationToken));

                // Sending waits until more than two parts are held.
                if (handelQueue.Count <= 2) continue;

                MemoryStream memstream = handelQueue.Dequeue();

                if (memstream == null) continue;

                await Send(memstream);
            }

            // Parts still downloading are sent in their original order.
            while (queue.Count > 0)
            {
                handelQueue.Enqueue(await queue.Dequeue());
                await Send(handelQueue.Dequeue());
            }

            while (handelQueue.Count > 0)
            {
                await Send(handelQueue.Dequeue());
            }

            // The file's last bytes, short of a whole datagram, are held in the sender until now.
            await sender.SendRest();

            //システムに送信などはなし。ダウンロードし終えて排水されたら終了
        }
    }
}
