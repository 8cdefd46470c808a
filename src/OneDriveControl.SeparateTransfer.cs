/*
 * Moves files in pieces between a local disk and a OneDrive-style drive. Uploads go through an
 * upload session, with ten concurrent workers each sending every tenth 60 MiB piece; a local copy
 * also uses ten workers, each handling every tenth 2 MiB piece, after reserving room in a
 * "usespace" ledger kept in the destination folder. Downloads fetch an item block by block, and
 * TestMultiBlock decides whether a remote folder holds a block set. Both ends use a four-byte
 * integer whose low 24 bits hold a block count; the local copy stores the source's seconds in the
 * top byte. IsEnouphSize adds to the ledger and DeleteSize takes back the same amount.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Net;
using System.Threading.Tasks;
using System.IO.Compression;
using System.Text;



namespace OneDrive
{
    public partial class OneDriveControl
    {
        /// <summary>
        /// Message handler that sits in front of another handler and sends the same request again
        /// while the answer is neither a success nor 401 Unauthorized.
        /// </summary>
        public class RetryHandler : DelegatingHandler
        {
            private const int MaxRetries = 20;

            public RetryHandler(HttpMessageHandler innerHandler)
                : base(innerHandler)
            { }

            /// <summary>
            /// Tries up to MaxRetries (20) times with no pause between attempts. A 401 is returned
            /// at once because sending the same request again would not change it. With
            /// AllowAutoRedirect off in the callers, a 3xx answer counts as a failure and is sent
            /// again.
            /// </summary>
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                HttpResponseMessage response = null;
                for (int i = 0; i < MaxRetries; i++)
                {
                    // A failed response is released before the request is sent again.
                    response?.Dispose();
                    response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
                    if (response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        return response;
                    }
                }
                // Once all 20 attempts fail, the last failed response is returned rather than an
                // exception being thrown, so callers must check its status themselves.
                return response;
            }
        }

        /// <summary>
        /// Fetches the folder listing and the item for target_id, then awaits TestMultiBlock on
        /// them, so a failure in either lookup or in the test reaches the caller.
        /// </summary>
        public async Task SendUDP_byId(string target_id, double startsec = 0, double durationsec = 0, CancellationToken cancellationToken = default(CancellationToken))
        {
            FolderRequest target_folder = await GetFolder_id(target_id, cancellationToken);
            ResponseFolder target_file = await GetFile_id(target_id, cancellationToken);
            await TestMultiBlock(target_file, target_folder, cancellationToken);
        }

        /// <summary>
        /// Reads the block count from block 0 of the item, then downloads blocks 0 through count-1
        /// concurrently into the same stream.
        /// </summary>
        async private Task SendUDP_byFolder(ResponseFolder target_folder, double startsec = 0, double durationsec = 0, CancellationToken cancellationToken = default(CancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();
            MemoryStream ret = await DownloadItem(target_folder, 0, cancellationToken);
            byte[] header = new byte[4];
            // The first four bytes are decoded in the machine's byte order. Only the low 24 bits
            // count blocks, because the top byte may carry other data. For example, 0x2A000003
            // gives 3 blocks.
            ret.Read(header, 0, 4);
            int blockcount = BitConverter.ToInt32(header, 0);
            blockcount &= 0xffffff;
            // Every block's download is awaited, and a failure reaches the caller.
            await Task.WhenAll(Enumerable.Range(0, blockcount).Select(async x =>
            {
                MemoryStream block = await DownloadItem(target_folder, x, cancellationToken);
                // The lock lets only one block write into ret at a time. Blocks are written in the
                // order their downloads finish, not by index.
                lock (ret) block.WriteTo(ret);
            }));
        }

        /// <summary>
        /// Maps the full-width slash to "_" and the full-width asterisk to ".". For example,
        /// "a／b＊txt" becomes "a_b.txt". All other characters are left as they are.
        /// </summary>
        public static string ChangeFilenameOneDrive(string filename)
        {
            filename = filename.Replace('／', '_');
            filename = filename.Replace('＊', '.');
            return filename;
        }

        /// <summary>
        /// Reserves filesize bytes on the drive that holds destinationPath and returns true if the
        /// file fits. It fails if filesize exceeds 80% of the current free space, or if the ledger
        /// total plus filesize exceeds 80% of the drive's total size.
        /// </summary>
        private bool IsEnouphSize(long filesize, string destinationPath)
        {
            // The drive is named by the first character of the full path, so this expects a
            // drive-letter path such as "D:\...".
            DriveInfo info = new DriveInfo(Path.GetFullPath(destinationPath).Substring(0, 1));
            double freeSpaceLimit = info.AvailableFreeSpace * 0.8;
            double totalSpaceLimit = info.TotalSize * 0.8;
            // Example: 100 GB free gives an 80 GB limit, so a 90 GB file is refused here before
            // the ledger is touched.
            if (filesize > freeSpaceLimit) return false;
            bool ret = false;
            // The ledger is opened with FileShare.None, so concurrent callers fail to open it and
            // end up in the catch. Only that failure, a plain IOException, is retried until the
            // file is obtained; any other error reaches the caller.
            while (true)
            {
                try
                {
                    using (FileStream destination = new FileStream(destinationPath + "usespace", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                    {
                        long size = 0;
                        // A new, empty ledger counts as 0 reserved bytes. A ledger of 1 to 7 bytes
                        // makes ReadInt64 throw EndOfStreamException. That is a subclass of
                        // IOException, so the filter below does not catch it and it reaches the
                        // caller.
                        if (destination.Length > 0)
                        {
                            // leaveOpen is true so the stream stays usable for the writer. The
                            // writer is not given leaveOpen, so disposing it closes the stream.
                            using (BinaryReader _reader = new BinaryReader(destination, Encoding.ASCII, true))
                            {
                                size = _reader.ReadInt64();
                            }
                        }
                        // Example: a 1000 GB drive gives an 800 GB limit. With 700 GB already in
                        // the ledger, a 150 GB file (850 GB) is refused and the ledger is not
                        // changed.
                        if (size + filesize > totalSpaceLimit)
                        {
                            ret = false;
                            break;
                        }
                        size += filesize;
                        // The new total overwrites the first eight bytes, so the ledger stays a
                        // single Int64.
                        destination.Position = 0;
                        using (BinaryWriter _writer = new BinaryWriter(destination, Encoding.ASCII))
                        {
                            _writer.Write(size);
                        }
                    }
                    ret = true;
                }
                catch (IOException e) when (e.GetType() == typeof(IOException))
                {
                    continue;
                }
                break;
            }
            return ret;
        }

        /// <summary>
        /// Releases a reservation made by IsEnouphSize. It uses the same ledger and the same
        /// retry on a locked file. Nothing here stops the total from going below zero.
        /// </summary>
        private void DeleteSize(long filesize, string destinationPath)
        {
            while (true)
            {
                try
                {
                    using (FileStream destination = new FileStream(destinationPath + "usespace", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                    {
                        long size = 0;
                        if (destination.Length > 0)
                        {
                            using (BinaryReader _reader = new BinaryReader(destination, Encoding.ASCII, true))
                            {
                                size = _reader.ReadInt64();
                            }
                        }
                        // Subtracts the same amount IsEnouphSize added. A caller must pass the
                        // same filesize and destinationPath for the reservation to balance.
                        size -= filesize;
                        destination.Position = 0;
                        using (BinaryWriter _writer = new BinaryWriter(destination, Encoding.ASCII))
                        {
                            _writer.Write(size);
                        }
                    }
                }
                catch (IOException e) when (e.GetType() == typeof(IOException))
                {
                    continue;
                }
                break;
            }
        }


        /// <summary>
        /// Returns 0 if the source file does not exist. Otherwise it creates an upload session in
        /// the folder destination_id and returns 1 once all ten workers finish. A worker's
        /// exception, including cancellation, comes out of the final WhenAll.
        /// </summary>
        public async Task<int> UploadFileSeparateAsync(string sourcePath, string destination_id, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (!File.Exists(sourcePath))
            {
                return 0;
            }
            FolderRequest target_folder = await GetFolder_id(destination_id, cancellationToken);
            FileInfo _FileInfo = new FileInfo(sourcePath);
            // LastWriteTime is local time; ToFileTimeUtc converts it to 100 ns ticks since 1601
            // UTC, and dividing by 10000 turns those into milliseconds.
            DateTime utime = _FileInfo.LastWriteTime;
            string datezone = utime.ToString("HH:mm zzz");
            long date_h16 = utime.ToFileTimeUtc() / 10000;
            var uploadresponse = await ResumableUpload(ChangeFilenameOneDrive(_FileInfo.Name), target_folder.parentReference.driveId, target_folder.id, target_folder.parentReference.teamSite, _FileInfo.Length, date_h16, datezone, cancellationToken); 
            // Redirects are not followed, so RetryHandler treats a redirect answer as a failed
            // attempt.
            var handler = new HttpClientHandler();
            handler.AllowAutoRedirect = false;
            string ret = "";
            using (var httpClient = new HttpClient(new RetryHandler(handler)))
            {
                // This is a process-wide setting: idle connections of every ServicePoint close
                // after 20 seconds, not only this client's.
                ServicePointManager.MaxServicePointIdleTime = 20000;
                Task<int>[] arrayTask = new Task<int>[10];
                // Worker x handles pieces x, x+10, x+20 and so on below whole_p. The pieces are
                // shared out by index alone, with no queue.
                for (int worker = 0; worker < 10; worker++)
                {
                    int x = worker;
                    arrayTask[x] = Task.Run(async () =>
                    {
                        for (int i = x; i < uploadresponse.whole_p; i += 10)
                        {
                            // Each piece opens its own read stream, so workers never share a file
                            // position.
                            using (FileStream destinationStream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan))
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                // A thrown error waits 1 s, then 2 s, 3 s and so on. The 50th
                                // error in a row on the same piece is rethrown and ends that
                                // worker.
                                int retrycount = 50;
                                while (true)
                                {
                                    try
                                    {
                                        long bytesread = 0;
                                        long diff;
                                        long block = i * bytesMaxCount;
                                        long s_toclient;
                                        bool smallsize = false;
                                        // A piece that lies wholly inside the file is a full
                                        // bytesMaxCount (60 MiB). The remainder of the file goes
                                        // to the else branch.
                                        if (_FileInfo.Length - block > bytesMaxCount)
                                        {
                                            diff = bytesMaxCount;
                                            s_toclient = (long)(block / bytesMaxCount);
                                            if (block % bytesMaxCount > 0)
                                            {
                                                diff = _FileInfo.Length - (_FileInfo.Length / bytesMaxCount) * bytesMaxCount;
                                                if (diff > bytesMaxCount) diff = bytesMaxCount;
                                            }
                                            else if (_FileInfo.Length - block < 0x10000)
                                            {
                                                if (_FileInfo.Length - block < 0x8000)
                                                {
                                                    smallsize = true;
                                                    diff = _FileInfo.Length - block;
                                                }
                                                else
                                                {
                                                    diff = 0x10000;
                                                }
                                                s_toclient = (long)(((_FileInfo.Length - block) % 0x400 > 0) ? (block / 0x400) : ((block - 1) / 0x400));
                                            }
                                        }
                                        else
                                        {
                                            // Example: a 130 MiB file (136314880 bytes) gives
                                            // pieces 0 and 1 of 62914560 bytes each. Piece 2
                                            // starts at 125829120 and is 10485760 bytes long, sent
                                            // as "bytes 125829120-136314879/136314880".
                                            diff = _FileInfo.Length - block;
                                            s_toclient = (long)(block / bytesMaxCount);
                                        }
                                        destinationStream.Position = block;
                                        // Once any worker has seen the finished-upload answer, no
                                        // further piece is read or sent.
                                        if (ret != "successPart_upload")
                                        {
                                            // diff is at most 60 MiB, so the cast to int cannot
                                            // overflow.
                                            var byteArrayContent = new ByteArrayContent(new BinaryReader(destinationStream).ReadBytes((int)diff));
                                            byteArrayContent.Headers.Add("Content-Range", $"bytes {block}-{block + diff - 1}/{_FileInfo.Length}");
                                            byteArrayContent.Headers.Add("Content-Length", $"{diff}");
                                            var request = new HttpRequestMessage(HttpMethod.Put, uploadresponse.uploadUrl);
                                            HttpContent reqcon = byteArrayContent;
                                            request.Content = reqcon;
                                            var response = await httpClient.SendAsync(request);
                                            byteArrayContent.Dispose();
                                            reqcon.Dispose();
                                            var responseBody = await response.Content.ReadAsStringAsync();
                                            // A long body that contains "createdBy" is treated as
                                            // proof that the upload finished; a later answer to
                                            // another worker does not undo that, as the workers
                                            // set ret one at a time.
                                            lock (arrayTask)
                                            {
                                                if (responseBody.Length > 1000 && responseBody.Contains("createdBy")) ret = "successPart_upload";
                                                else if (ret != "successPart_upload") ret = "failurePart_upload";
                                            }
                                            httpClient.DefaultRequestHeaders.Remove("Authorization");
                                            // A piece the server took is done; the worker goes on
                                            // to its next one.
                                            if (response.IsSuccessStatusCode)
                                                break;
                                        }
                                        // This check is how every worker stops once the upload is
                                        // complete: each remaining piece breaks out here without
                                        // sending anything.
                                        if (block <= _FileInfo.Length)
                                        {
                                            if (ret == "successPart_upload")
                                                break;
                                        }
                                    }
                                    catch
                                    {
                                        if (--retrycount == 0)
                                            throw;
                                        await Task.Delay(1000 * (50 - retrycount), cancellationToken);
                                    }
                                }
                            }
                        }
                        return 1;
                    }, cancellationToken);
                }
                await Task.WhenAll(arrayTask);
            }
            return 1;
        }


        /// <summary>
        /// Piece size of UploadFileSeparateAsync, a multiple of 320 KiB as upload sessions ask.
        /// </summary>
        private const long bytesMaxCount = 60 * 1024 * 1024;

        /// <summary>
        /// Creates an upload session for the file in folder folderId of drive driveId, carrying its
        /// last-write time (date_h16, milliseconds since 1601 UTC), and counts its pieces.
        /// </summary>
        private async Task<UploadSession> ResumableUpload(string name, string driveId, string folderId, string teamSite, long length, long date_h16, string datezone, CancellationToken cancellationToken)
        {
            // Without a stored token the user is signed in first, and the token is kept in
            // access_token for later calls.
            if (string.IsNullOrEmpty(access_token))
            {
                access_token = await new WebWindow.LoginLiveID().Login(cancellationToken);
            }
            // conflictBehavior "replace" overwrites a file of the same name. The timestamp is
            // rebuilt from milliseconds as UTC, so the trailing "Z" is correct and sub-millisecond
            // precision is dropped.
            var json = "{\"item\": {\"@microsoft.graph.conflictBehavior\": \"replace\", \"fileSystemInfo\": {\"lastModifiedDateTime\": \""
                + DateTime.FromFileTimeUtc(date_h16 * 10000).ToString("yyyy-MM-ddTHH:mm:ss.fffZ") + "\"}}}";
            using (var client = new HttpClient())
            {
                // Addresses the new file by path under its parent item. The name is escaped so
                // characters such as spaces or "#" stay inside one path segment.
                var request = new HttpRequestMessage(HttpMethod.Post, APIbase + "/drives/" + driveId + "/items/" + folderId + ":/" + Uri.EscapeDataString(name) + ":/upload.createSession");
                request.Headers.Add("Authorization", "Bearer " + access_token);
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                using (var response = await client.SendAsync(request, cancellationToken))
                {
                    // A refused session throws HttpRequestException, so no upload worker starts.
                    response.EnsureSuccessStatusCode();
                    var session = ParseItemJson<UploadSession>(await response.Content.ReadAsStringAsync());
                    // Rounds up. For example, 130 MiB gives 3 pieces and exactly 120 MiB gives 2.
                    // A zero-length file gives 0 pieces, so the workers send nothing.
                    session.whole_p = (length + bytesMaxCount - 1) / bytesMaxCount;
                    return session;
                }
            }
        }

        /// <summary>
        /// Returns 0 if the source is missing, 2 if IsEnouphSize refuses the space, and 1 after the
        /// copy. destinationPath must end with a separator, as the file name is appended to it
        /// directly.
        /// </summary>
        public async Task<int> CopyFileSeparateLocalAsync(string sourcePath, string destinationPath, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (!File.Exists(sourcePath))
            {
                return 0;
            }
            FileInfo _FileInfo = new FileInfo(sourcePath);
            long filesize = _FileInfo.Length;
            // The folder is made first: the ledger of IsEnouphSize lives in it.
            if (!Directory.Exists(destinationPath)) Directory.CreateDirectory(destinationPath);
            if (!IsEnouphSize(filesize, destinationPath))
            {
                return 2;
            }

            string saveName = ChangeFilenameOneDrive(_FileInfo.Name);

            // Creating the file first truncates any old copy and makes sure it exists before the
            // workers open it with FileMode.Open. FileShare.Write lets all ten workers hold it
            // open at once. An empty source runs no worker, so it keeps these 1024 zero bytes and
            // gets no trailer.
            using (FileStream destinationStream = new FileStream(destinationPath + saveName, FileMode.Create, FileAccess.ReadWrite, FileShare.Write))
            {
                await destinationStream.WriteAsync(new byte[1024], 0, 1024, cancellationToken);
            }
            var handler = new HttpClientHandler();
            handler.AllowAutoRedirect = false;

            DateTime utime = _FileInfo.LastWriteTime;
            using (var httpClient = new HttpClient(new RetryHandler(handler)))
            {
                ServicePointManager.MaxServicePointIdleTime = 20000;
                Task<int>[] arrayTask = new Task<int>[10];
                for (int worker = 0; worker < 10; worker++)
                {
                    int x = worker;
                    arrayTask[x] = Task.Run(async () =>
                    {
                        bool ret = false;
                        // Worker x copies the 2 MiB pieces x, x+10, x+20 and so on.
                        for (long i = x * 0x200000L; i < _FileInfo.Length; i += 10 * 0x200000L)
                        {
                            // Each piece gets its own pair of streams, so setting Position in one
                            // worker never moves another worker's stream.
                            using (FileStream sourceStream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan))
                            {
                                using (FileStream destinationStream = new FileStream(destinationPath + saveName, FileMode.Open, FileAccess.Write, FileShare.Write, 1024 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan))
                                {
                                    while (true)
                                    {
                                        try
                                        {
                                            byte[] buff;

                                            // The last piece is only as long as what remains. For
                                            // example, a 5 MiB file gives pieces of 2, 2 and 1 MiB
                                            // at offsets 0, 0x200000 and 0x400000.
                                            if (_FileInfo.Length - i > 0x200000)
                                                buff = new byte[0x200000];
                                            else
                                                buff = new byte[_FileInfo.Length - i];

                                            int bytesRead;

                                            sourceStream.Position = i;

                                            if ((bytesRead = await sourceStream.ReadAsync(buff, 0, buff.Length)) != 0)
                                            {
                                                // A failed write is retried every second for as long
                                                // as it takes. Only cancellation, raised by
                                                // Task.Delay, leaves this loop by exception.
                                                while (true)
                                                {
                                                    try
                                                    {
                                                        destinationStream.Position = i;

                                                        await destinationStream.WriteAsync(buff, 0, bytesRead);

                                                        ret = true;

                                                        break;
                                                    }
                                                    catch
                                                    {
                                                        await Task.Delay(1000, cancellationToken);
                                                        continue;
                                                    }
                                                }
                                            }

                                            if (i < _FileInfo.Length)
                                            {
                                                if (ret)
                                                    break;
                                            }
                                            else
                                                break;
                                        }
                                        catch
                                        {
                                            await Task.Delay(1000, cancellationToken);
                                            continue;
                                        }
                                    }

                                    // After each piece the file is cut or extended to the source
                                    // length. Four trailer bytes are then written just past it, so
                                    // the finished file is filesize + 4 bytes long and every
                                    // worker rewrites the same four bytes.
                                    destinationStream.SetLength(filesize);

                                    // Rounds up. For example, a filesize of 2.5 × FileSplitSize
                                    // gives 3.
                                    int wholesize = (int)(filesize / FileSplitSize);
                                    if (filesize % FileSplitSize > 0) wholesize++;
                                    byte[] trailer = new byte[4];
                                    // Only workers whose index is at least wholesize - 1 add the
                                    // seconds of the source's last write time in the top byte. For
                                    // example, 3 blocks at second 42 gives 3 | 42 << 24 =
                                    // 0x2A000003. Readers mask that top byte off with 0xffffff.
                                    if (x + 1 >= wholesize)
                                    {
                                        byte[] stampedTrailer = BitConverter.GetBytes(wholesize | utime.Second << 24);
                                        Array.Copy(stampedTrailer, trailer, 4);
                                    }
                                    else
                                    {
                                        Array.Copy(BitConverter.GetBytes(wholesize), trailer, 4);
                                    }
                                    destinationStream.Position = filesize;
                                    await destinationStream.WriteAsync(trailer, 0, 4);
                                }
                            }
                        }

                        return 1;
                    }, cancellationToken);
                }

                await Task.WhenAll(arrayTask);
            }
            
            // Copies the source's local last-write time to the new file, after all workers have
            // closed their streams.
            System.IO.File.SetLastWriteTime(destinationPath + saveName, utime);
            return 1;
        }

        /// <summary>
        /// Downloads a whole item into memory, one block per index, and returns the stream
        /// positioned at 0. A size of 0 returns an empty stream. A null size makes .Value throw
        /// InvalidOperationException.
        /// </summary>
        private async Task<MemoryStream> DownloadItemAll(ResponseFolder target, CancellationToken cancellationToken = default(CancellationToken))
        {
            MemoryStream ret = new MemoryStream();
            cancellationToken.ThrowIfCancellationRequested();
            if (target.size == 0) return ret;
            // Rounds up without overflowing at the top. For example, exactly 2 × DownloadBlock
            // bytes gives 2 blocks, and one byte more gives 3.
            int blockcount = (int)((target.size - 1) / DownloadBlock).Value + 1;
            await EnumerableExtensions.ForEachAsync(Enumerable.Range(0, blockcount), async x =>
            {
                using (MemoryStream block = await DownloadItem(target, x, cancellationToken))
                {
                    lock (ret)
                    {
                        // Each block is placed at its own offset, so the result is right whatever
                        // order the downloads finish in.
                        ret.Position = x * DownloadBlock;
                        block.WriteTo(ret);
                    }
                }
            }, 10, cancellationToken, false);
            ret.Position = 0;
            return ret;
        }

        /// <summary>
        /// Returns true only if the folder listing has a child named "0000" whose first four bytes
        /// give a positive block count, and the item is a folder whose child count equals that
        /// count plus one.
        /// </summary>
        private async Task<bool> TestMultiBlock(ResponseFolder mother, FolderRequest children, CancellationToken cancellationToken = default(CancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();
            int blockcount = 0;
            // If there is no "0000" child, the test returns false without downloading anything.
            ResponseFolder first = children.value.Find(x => x.name == "0000");
            if (first == null) return false;
            MemoryStream ret = await DownloadPart(first, 0, cancellationToken);
            byte[] header = new byte[4];
            ret.Read(header, 0, 4);
            blockcount = BitConverter.ToInt32(header, 0);
            // Only the low 24 bits are the count, as in the trailer written by
            // CopyFileSeparateLocalAsync.
            blockcount &= 0xffffff;
            if (blockcount <= 0) return false;
            if (mother.folder == null || !mother.folder.childCount.HasValue) return false;
            // Example: a header count of 5 needs childCount 6; a folder with 5 or 7 children gives
            // false.
            return mother.folder.childCount == blockcount + 1;
        }

        /// <summary>
        /// Looks up the folder listing and the item by path, then applies TestMultiBlock to them.
        /// </summary>
        public async Task<bool> IsMultiBlock_path(string target_path, CancellationToken cancellationToken = default(CancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();
            FolderRequest target_folder = await GetFolder_path(target_path, cancellationToken);
            ResponseFolder target_file = await GetFile_path(target_path, cancellationToken);
            return await TestMultiBlock(target_file, target_folder, cancellationToken);
        }

        /// <summary>
        /// Same as IsMultiBlock_path, but looks the item up by id.
        /// </summary>
        public async Task<bool> IsMultiBlock_id(string target_id, CancellationToken cancellationToken = default(CancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();
            FolderRequest target_folder = await GetFolder_id(target_id, cancellationToken);
            ResponseFolder target_file = await GetFile_id(target_id, cancellationToken);
            return await TestMultiBlock(target_file, target_folder, cancellationToken);
        }
    }
}
