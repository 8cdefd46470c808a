/*
 * Looks up files and folders by id or by path, and follows @odata.nextLink paging so that listing
 * and search results come back as one merged page. A file can be downloaded in DownloadBlock-sized
 * parts in two ways: DownloadBuf keeps a window of up to four requests running and reassembles the
 * parts in order, while SendUDP starts every part at once. SendUDP then posts the whole buffer,
 * with a start and duration window, to the configured upload URL. It follows that with a GET to
 * the schedule URL, built from the returned scheduleId. ParseItemJson and JsonSerialize handle
 * JSON through DataContractJsonSerializer. The public entry points first resolve a path or id to a
 * ResponseFolder, then pass it to the download, send or TestMultiBlock routines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Net.Http;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;


namespace OneDrive
{
    public partial class OneDriveControl
    {
        /// <summary>
        /// Read from application settings on every access, so a changed setting takes effect
        /// without a restart.
        /// </summary>
        public static string APIbase { get { return Properties.Settings.Default.APIbase; } }

        /// <summary>
        /// Only DownloadBuf sets this, with the text of the exception that made it return null.
        /// </summary>
        public string errorstr { get; private set; }
        /// <summary>
        /// Upper bound on how many block requests DownloadBuf keeps in flight at once.
        /// </summary>
        public const int concurrency = 4;
        public const long FileSplitSize = 64 * 1024 * 1024;
        /// <summary>
        /// Part size in bytes: both DownloadBuf and SendUDP number a file's parts 0, 1, 2… by
        /// offsets of this size.
        /// </summary>
        public const long DownloadBlock = 16 * 1024 * 1024;

        private const int SaltSize = 16;
        private const int myIterations = 10000;

        private string access_token;

        /////////////////////////////////////////////////////////////////////
        ///Download機能

        //return:ファイルデータ
        private async Task<MemoryStream> DownloadBuf(ResponseFolder target,CancellationToken cancellationToken = default(CancellationToken))
        {
            long poolsize = (long)target.size;
            // Ceiling division, e.g. 40 MiB gives (40+16-1)/16 = 3 blocks and 100 MiB gives 7; a
            // zero-byte file gives 0 blocks, and the method then returns an empty stream.
            int blocks = (int)((poolsize + DownloadBlock - 1) / DownloadBlock);
            // 3 blocks start 3 requests, while 7 blocks start only 4 and feed in the rest as
            // earlier ones finish.
            int conc = Math.Min(blocks, concurrency);

            // A linked source lets the finally block stop parts still running after a failure,
            // while the caller's token can still cancel everything.
            var cancel = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var token = cancel.Token;

            // Keyed by block index; it never holds more than conc pending tasks.
            var sws = new SortedDictionary<int, Task<MemoryStream>>();
            int next = 0;

            //並列にDLを行う
            for (; next < conc; next++)
            {
                sws.Add(next, DownloadItem(target, next, token));
            }

            var buf = new MemoryStream();

            try
            {
                // Awaits strictly in index order, so the buffer matches file order even when later
                // blocks finish first; each consumed slot is refilled with the next index to keep
                // the window full.
                for (int i = 0; i < blocks; i++)
                {
                    var item = await sws[i];
                    sws.Remove(i);

                    //追加ダウンロード
                    if (next < blocks)
                    {
                        sws.Add(next, DownloadItem(target, next, token));
                        next++;
                    }

                    // Copying happens after the next request has started, so that download
                    // overlaps the copy.
                    item.WriteTo(buf);
                }
            }
            catch (Exception e)
            {
                // Any failure, including cancellation, ends as a null result, so callers must
                // check for null and read errorstr.
                errorstr = e.ToString();
                return null;
            }
            finally
            {
                // On success nothing is still running here; on failure this stops the outstanding
                // block requests.
                cancel.Cancel();
                cancel.Dispose();
            }

            // WriteTo leaves the position at the end of buf, so a reader must reset Position to 0
            // first.
            return buf;
        }

        public async Task<FolderRequest> GetFolder_id(
            string target_id = null,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            FolderRequest folder;

            // A null lookup becomes an empty FolderRequest, so the paging loop and the caller
            // never see null.
            var json = await GetFolderJson_withId(target_id, cancellationToken);
            
            if(json != null)
                folder = json;
            else
                folder = new FolderRequest();

            FolderRequest folder_next = folder;
            //最初の項目には@odata.nextLink(httpリンク)がぶら下がっており、リンクを叩くと、次の項目を出力してくれる。
            do
            {
                // Follows @odata.nextLink pages until a page comes back with nextLink null.
                if (folder_next.nextLink != "" && folder_next.nextLink != null)
                {
                    folder_next = await CheckNextItem(folder_next, cancellationToken);
                    // Each new page gets the items gathered so far appended after its own, so
                    // pages A, B, C end up ordered C, B, A, with order inside each page kept.
                    folder_next.value.AddRange(folder.value);
                    folder = folder_next;
                }
            } while (folder_next.nextLink != null);


            // The last fetched page object is returned, carrying every merged item.
            return folder_next;
        }
        public async Task<FolderRequest> GetFolder_path(
            string target_path = null,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            FolderRequest folder;

            // Same paging and null fallback as GetFolder_id, but the first page is looked up by
            // path.
            var json = await GetFolderJson_withPath(target_path, cancellationToken);

            if (json != null)
                folder = json;
            else
                folder = new FolderRequest();

            FolderRequest folder_next = folder;
            //最初の項目には@odata.nextLink(httpリンク)がぶら下がっており、リンクを叩くと、次の項目を出力してくれる。
            do
            {
                if (folder_next.nextLink != "" && folder_next.nextLink != null)
                {
                    folder_next = await CheckNextItem(folder_next, cancellationToken);
                    folder_next.value.AddRange(folder.value);
                    folder = folder_next;
                }
            } while (folder_next.nextLink != null);


            return folder_next;
        }

        /// <summary>
        /// ファイル情報を得る
        /// </summary>
        public async Task<ResponseFolder> GetFile_id(
            string target_id = null,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            ResponseFolder file;

            //対象ファイル（情報つきのファイル）のIDを取得
            var json = await GetFileJson_withId(target_id, cancellationToken);

            //ファイル情報のデータを読み込み
            if (json != null)
                file = json;
            else
                file = new ResponseFolder();

            // An empty ResponseFolder, not null, comes back when the lookup yields nothing.
            return file;
        }

        public async Task<ResponseFolder> GetFile_path(
            string target_path = null,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            ResponseFolder file;

            //対象ファイル（情報つきのファイル）のIDを取得
            var json = await GetFileJson_withPath(target_path, cancellationToken);

            //ファイル情報のデータを読み込み
            if (json != null)
                file = json;
            else
                file = new ResponseFolder();

            return file;
        }

        /// <summary>
        /// 検索方じゃないとファイルの中身の検索結果は得られない。
        /// </summary>
        public async Task<SearchRequest> GetFolder_search(
            string target_str = "",
            CancellationToken cancellationToken = default(CancellationToken))
        {
            SearchRequest search;

            // A null search result becomes an empty SearchRequest, as with folders.
            var json = await GetJson_Search(target_str, cancellationToken);

            if (json != null)
                search = json;
            else
                search = new SearchRequest();

            SearchRequest search_next = search;
            //最初の項目には@odata.nextLink(httpリンク)がぶら下がっており、リンクを叩くと、次の項目を出力してくれる。
            do
            {
                // Same paging rule as folders: each search page is merged with the items gathered
                // so far until nextLink is null.
                if (search_next.nextLink != "" && search_next.nextLink != null)
                {
                    search_next = await CheckNextSearchItem(search_next, cancellationToken);
                    // Merge order matches the folder listing: the newest page's items first, then
                    // the earlier ones.
                    search_next.value.AddRange(search.value);
                    search = search_next;
                }
            } while (search_next.nextLink != null);


            return search_next;
        }

        internal T ParseItemJson<T>(string response)
        {
            // Null or empty text gives default(T), which is null for a class type, instead of a
            // parse error.
            if (string.IsNullOrEmpty(response))
                return default(T);

            var serializer = new DataContractJsonSerializer(typeof(T));

            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(response)))
            {
                return (T)serializer.ReadObject(ms);
            }
        }

        private static string JsonSerialize<T>(T item)
        {
            var serializer = new DataContractJsonSerializer(typeof(T));

            using (var ms = new MemoryStream())
            {
                serializer.WriteObject(ms, item);
                // The serializer writes UTF-8, so the bytes are decoded with the same encoding.
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        //return:指定した範囲のデータ
        private async Task<MemoryStream> DownloadPart(
            ResponseFolder target, int index = 0,
            CancellationToken ct = default(CancellationToken))
        {
            //指定した範囲を抽出してダウンロードする
            MemoryStream ms = await DownloadItem(target, index, ct);

            // Returns the single part at the given block index, as DownloadItem produces it.
            return ms;
        }


        /////////////////////////////////////////////////////////////////////
        ///UDPQ通信部


        /// <summary>
        /// 実際にQへファイルを送る
        /// </summary>
        private async Task SendUDP(
            ResponseFolder target, double startsec = 0, double durationsec = 0,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            //送り先ファイルの数を取得
            int conc;
            // Counts the DownloadBlock parts that DownloadPart returns, every one of them. For
            // example, 20 MiB gives 20/16 = 1 by integer division, plus 1, for 2 parts, and 32 MiB
            // gives exactly 2.
            if (target.size % DownloadBlock == 0)
                conc = (int)((long)target.size / DownloadBlock);
            else
                conc = (int)(((long)target.size / DownloadBlock) + 1);

            //リスト化
            var sws = new List<Task<MemoryStream>>();

            //送り先ファイルをloopしながら値を足し込んでいく
            for (int i = 0; i < conc; i++)
            {
                // Every part is requested at once, with no concurrency cap as in DownloadBuf, and
                // the whole file is held in memory.
                var memstr = DownloadPart(target, i, cancellationToken);

                sws.Add(memstr);
            }
            var query = new Query();
            
            // WhenAll rethrows a failed part's exception; nothing here catches it.
            await Task.WhenAll(sws);
            var buf = new MemoryStream();
            // List order is index order, so the parts concatenate in file order.
            foreach (var item in sws)
            {
                item.Result.WriteTo(buf);
            }

            //指定時間のみ最終的に送る
            ///・指定時間より開始時間が後であればアップロードしない
            if (target.duration < startsec)
                return;
            ///・指定時間より終了予定時間が早ければ終了の時まで送る
            ///・あるいは指定時間のmax値まで送る
            var tmpdur = Math.Max(0, Math.Min(target.duration - startsec, durationsec));

            //指定した時間からのデータを送る
            query.data = "0,1," + Convert.ToString(startsec) + ","+ Convert.ToString(tmpdur)+",";
            // The early return above happens only after the full download. tmpdur is clamped to
            // the remaining time: duration 120, startsec 100 and durationsec 60 give min(20, 60) =
            // 20 and data "0,1,100,20,"; the default durationsec of 0 sends a duration of 0.
            var queryjson = JsonSerialize<Query>(query);


            // The client is disposed once both the upload and the schedule call are answered.
            var client = new HttpClient();
            // The client and the responses are released once the schedule call is answered.
            using (client)
            {
                var reqm = new HttpRequestMessage(HttpMethod.Post, Properties.Settings.Default.uploadurl);

                // The time window travels as JSON in a header, and the file bytes travel as the
                // body.
                reqm.Headers.Add("uparam1", queryjson);
                reqm.Headers.Add("uparam3", "schedulenone:000");//データを送る

                reqm.Content = new ByteArrayContent(buf.ToArray());

                using (var res = await client.SendAsync(reqm))
                {
                    // The scheduleId from this response is the link that ties the following GET to
                    // this upload.
                    var resjson = ParseItemJson<Responsedata>(await res.Content.ReadAsStringAsync());

                    //その上で、送信
                    string getpathbase = Properties.Settings.Default.scheduleurl;

                    //Responceを受けてget送信
                    getpathbase += @"scheduleid=" + resjson.scheduleId + "&" +
                                   @"filesize=" + buf.Length + "&" +
                                   @"mode=1&posinfo=3&videowidth=640&" +
                                   @"videoheight=368&platformtype=10&platformname=cdn&platformversion=1.1.0&assetinfo=";

                    Console.WriteLine(resjson.scheduleId);

                    // The GET reports the size of the uploaded buffer together with fixed playback
                    // parameters.
                    var reqg = new HttpRequestMessage(HttpMethod.Get, getpathbase);

                    using (var res2 = await client.SendAsync(reqg))
                    {
                        // The reply body is read and discarded; only completing the call matters
                        // here.
                        await res2.Content.ReadAsStringAsync();
                    }
                }
            }
        }

        public async Task<bool> TestMultiBlock_path(string target_path , CancellationToken cancellationToken = default(CancellationToken))
        {
            string[] targetfolder;

            // For example, "i:/music/a.wav" becomes "/music/a.wav" and splits into "", "music" and
            // "a.wav".
            targetfolder = target_path.Replace(@"i:", "").Split('/');

            string tgfilename = targetfolder[targetfolder.Length - 1];
            string tgstr_path = "";

            // Rebuilds the parent folder with a trailing slash, giving "/music/" for the example
            // above.
            for (int i = 0; i < (targetfolder.Length - 1); i++)
            {
                tgstr_path += targetfolder[i] + '/';
            }

            var mother = await GetFile_path(target_path);

            // The parent folder's full listing, merged across pages, is passed along with the
            // file.
            var children = await GetFolder_path(tgstr_path);

            return await TestMultiBlock(mother , children);
        }
        public async Task<bool> TestMultiBlock_id(string target_id , CancellationToken cancellationToken = default(CancellationToken))
        {
                var mother = await GetFile_id(target_id);

                // The parent is listed by the path stored in the file's parentReference, not by
                // id.
                var children = await GetFolder_path(mother.parentReference.path);

            return await TestMultiBlock(mother , children);
        }


        public async Task Download(string target, string filename, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Resolves the path to file info, then hands off to the Download overload that takes a
            // ResponseFolder.
            ResponseFolder file = await GetFile_path(target);

            await Download(file, filename, cancellationToken);

            return;
        }

        public async Task SendUDP_byPath(string target, double startsec = 0, double durationsec = 0,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // The file is resolved by path, then sent with the same time window.
            var file = await GetFile_path(target);

            await SendUDP(file, startsec, durationsec, cancellationToken);
        }

        private async Task SendUDPMultiBlock(string target_id, double startsec = 0, double durationsec = 0,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // Same as SendUDP_byPath, but the file is resolved by id and the token is passed to
            // the lookup.
            var file = await GetFile_id(target_id, cancellationToken);

            await SendUDP(file, startsec, durationsec, cancellationToken);

            return;
        }
    }
}
