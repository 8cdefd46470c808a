using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GmaLib;
using WebWindow;

namespace OneDrive
{
    public class OneData
    {
        public string resourceid { get; set; }
        public string root { get; set; }
    }

    public partial class OneDriveControl
    {
        #region signin
        /// <summary>
        /// Sign-in runs on a thread-pool task so the caller is not blocked by the token refresh and
        /// root lookup.
        /// </summary>
        public void Init()
        {
            Task.Run(() =>
            {
                this.thread_signin();
            });
        }

        string OneDrive_ClientId;

        string RootPath;

        string resourceid;

        void thread_signin()
        {
            var conf = Manager.SettingInformation.GetSetting("Source");
            OneDrive_Name = (string)conf.GetData("OneDrive_Name");
            OneDrive_ClientId = (string)conf.GetData("OneDrive_ClientId");
            // The flag is created as false when missing, so the bool cast below always has a value
            // to read.
            if (!conf.Exists("OneDrive_SignedIn"))
            {
                conf.SetData("OneDrive_SignedIn", false);
            }
            OneDrive_SignedIn = (bool)conf.GetData("OneDrive_SignedIn");
            OneDrive_AccessToken = (string)conf.GetData("OneDrive_AccessToken");
            OneDrive_RefreshToken = (string)conf.GetData("OneDrive_RefreshToken");
            RootPath = (string)conf.GetData("OneDrive_Root");
            if (OneDrive_SignedIn)
            {
                // A failed refresh stops sign-in here, which leaves RootPath and resourceid
                // without the values from GetOneData.
                bool success = this.RefreshToken();
                if (!success)
                {
                    return;
                }
            }
            // The root lookup runs even when the account is not signed in. It then uses whatever
            // access token was stored.
            OneData oneData = GetOneData();
            // The value from GetOneData replaces the OneDrive_Root read from settings.
            RootPath = oneData.root;
            resourceid = oneData.resourceid;
            Utility.SetClipboard("resourceid", resourceid);
        }

        DateTime AccessToken_Expiration;

        public string OneDrive_Name { private set; get; }

        public bool OneDrive_SignedIn { private set; get; }

        private string OneDrive_AccessToken;

        private string OneDrive_RefreshToken;

        static string header_json_accept = "application/json";

        /// <summary>
        /// Only the sign-in flag and the two tokens are persisted. The name, client id and root are
        /// never written here.
        /// </summary>
        private void Save()
        {
            var conf = Manager.SettingInformation.GetSetting("Source");
            conf.SetData("OneDrive_SignedIn", OneDrive_SignedIn);
            conf.SetData("OneDrive_AccessToken", OneDrive_AccessToken);
            conf.SetData("OneDrive_RefreshToken", OneDrive_RefreshToken);
        }

        Uri baseUrl = new Uri("https://api.onedrive.com/v1.0/drive/");
        // /drive/root:/{parent-path}/{filename}:/view.searchQuery

        private OneData GetOneData()
        {
            string uri = "https://api.onedrive.com/v1.0/drive";
            Console.WriteLine("get " + uri + "/root?select=id");
            // select=id asks the service to return only the id field of the drive root.
            Uri req = new Uri(uri + "/root?select=id");

            var client = new HttpClient();

            var request = new HttpRequestMessage(HttpMethod.Get, req);
            request.Headers.Add("Authorization", "bearer " + OneDrive_AccessToken);
            var response = client.SendAsync(request);

            // .Result blocks this thread until the response arrives. The method is called from the
            // Task.Run started in Init.
            HttpResponseMessage message = response.Result;

            HttpContent content = message.Content;
            byte[] result = content.ReadAsByteArrayAsync().Result;

            string json = UTF8Encoding.UTF8.GetString(result);

            var serializer = new DataContractJsonSerializer(typeof(OneData));
            var stream = new MemoryStream(UTF8Encoding.UTF8.GetBytes(json));

            return (OneData)serializer.ReadObject(stream);
        }

        #endregion signin


        #region Upload, Download Task
        /// <summary>
        /// フォルダ情報のみ → include proerty 'value'
        /// </summary>
        public async Task<FolderRequest> GetFolderJson_withId(string target_id, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            string uri = "https://api.onedrive.com/v1.0/drive/items/" + target_id + "?expand=children";
            var behind = this;
            var json = await this.GetItemJson(uri,cancellationToken);

            // All nextLink pages are fetched and merged before the folder is returned.
            return await CheckNextItem(behind.ParseItemJson<FolderRequest>(json), cancellationToken);
        }

        /// <summary>
        /// フォルダ情報のみ → include proerty 'value'
        /// </summary>
        public async Task<FolderRequest> GetFolderJson_withPath(string target_path, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            string uri = "https://api.onedrive.com/v1.0/drive/root:/" + target_path + ":/children";
            var behind = this;
            var json = await this.GetItemJson(uri,cancellationToken);

            return await CheckNextItem(behind.ParseItemJson<FolderRequest>(json), cancellationToken);
        }

        /// <summary>
        /// nextLink先を再帰的に取得し、valueに追加する
        /// </summary>
        private async Task<FolderRequest> CheckNextItem(FolderRequest item, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (string.IsNullOrEmpty(item.nextLink))
                return item;

            var behind = this;
            var json = await this.GetItemJson(item.nextLink,cancellationToken);

            FolderRequest fr = await CheckNextItem(behind.ParseItemJson<FolderRequest>(json), cancellationToken);

            item.value.AddRange(fr.value);

            return item;
        }

        /// <summary>
        /// nextLink先を再帰的に取得し、valueに追加する
        /// </summary>
        private async Task<SearchRequest> CheckNextSearchItem(SearchRequest item, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (string.IsNullOrEmpty(item.nextLink))
                return item;

            var behind = this;
            var json = await this.GetItemJson(item.nextLink,cancellationToken);

            SearchRequest fr = await CheckNextSearchItem(behind.ParseItemJson<SearchRequest>(json), cancellationToken);

            item.value.AddRange(fr.value);

            return item;
        }


        /// <summary>
        /// ファイル情報のみ
        /// </summary>
        public async Task<ResponseFolder> GetFileJson_withId(string target_id ,CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            string uri = "https://api.onedrive.com/v1.0/drive/items/" + target_id;
            var json = await this.GetItemJson(uri,cancellationToken);
            return this.ParseItemJson<ResponseFolder>(json);
        }

        /// <summary>
        /// ファイル情報のみ
        /// </summary>
        public async Task<ResponseFolder> GetFileJson_withPath(string target_path, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            string uri = "https://api.onedrive.com/v1.0/drive/root:/" + target_path;
            var json = await this.GetItemJson(uri,cancellationToken);
            return this.ParseItemJson<ResponseFolder>(json);
        }

        /// <summary>
        /// 検索結果（nextLink先も含む）
        /// </summary>
        public async Task<SearchRequest> GetJson_Search(string target_str, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The query text is URL-encoded, while the path and id arguments elsewhere are
            // inserted as given.
            string uri = "https://api.onedrive.com/v1.0/drive/root/view.search?q=" + WebUtility.UrlEncode(target_str);
            var behind = this;
            var json = await this.GetItemJson(uri,cancellationToken);

            return await behind.CheckNextSearchItem(behind.ParseItemJson<SearchRequest>(json), cancellationToken);
        }
        #endregion Upload, Download Task

        #region Task Interface
        int DownloadBlock = 8 * 1000 * 1000;
        public async Task<System.IO.MemoryStream> DownloadItem(ResponseFolder target, int index ,CancellationToken ct)
        {
            var outstream = new MemoryStream();
            int num = 4;
            // Each call covers up to 4 parallel blocks of DownloadBlock bytes. A full group is 4;
            // only when the item ends inside group index is the count the number of blocks left.
            // Example: size 20,000,000 with index 0 gives ((19,999,999 / 8,000,000) % 4) + 1 = 3
            // blocks.
            if (target.size < (index + 1) * 4 * DownloadBlock)
            {
                num = (int) (((target.size - 1) / DownloadBlock) % 4) + 1;
            }
            ct.ThrowIfCancellationRequested();
            
            // Part numbers continue across calls, so group index asks for parts index*4 to
            // index*4+num-1.
            Task<MemoryStream>[] tasks = Enumerable.Range(0, num).Select(x => this.Item_DownloadPart(target, x + index * 4, ct)).ToArray();
            
            MemoryStream[] ms = await Task.WhenAll(tasks);

            ct.ThrowIfCancellationRequested();

            // Task.WhenAll keeps the order of the tasks array, so the parts are written in file
            // order even when they finish out of order. Each part is disposed once it has been
            // copied.
            foreach (var file in ms)
            {
                file.WriteTo(outstream);
                file.Dispose();
            }
            // The stream is rewound so the caller reads from the first byte.
            outstream.Position = 0;
            return outstream;
        }

        public async Task UploadFile(ResponseFolder target, double startsec, double durationsec, CancellationToken cancellationToken)
        {
            await Task.Run(() => { cancellationToken.ThrowIfCancellationRequested(); });

            // The start second is rounded before scaling, so startsec 2.6 gives 3 * 8001 = 24003.
            // The duration is scaled first and rounded after.
            int beginIndex = (int) Math.Round(startsec) *  8001;
            int AppendSize = (int) Math.Round(8001 * durationsec);

            long end = beginIndex + AppendSize;
            long SendSize = 32000000;
            long SendSizePerThread = 4000000;

            MemoryStream ms = new MemoryStream();

            Queue<Task<MemoryStream>> taskqueue = new Queue<Task<MemoryStream>>();
            Queue<MemoryStream> inputqueue = new Queue<MemoryStream>();
            StreamSender sender = new StreamSender(this, target.id);
            Task task = Task.FromResult(0);
            using (sender)
            {
                // The loop advances by SendSize / SendSizePerThread, which is 8 with these
                // constants. Each pass queues up to 8 ranges of SendSizePerThread bytes.
                for (long start = beginIndex; start < end; start += SendSize / SendSizePerThread)
                {
                    long nextsize = SendSize / SendSizePerThread;
                    await Task.Run(() =>
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // This caps the number of unread downloads at ProcessorCount/8+1, which is
                        // 1 below 8 cores. The oldest result is waited for before more ranges are
                        // queued, and finished data moves to inputqueue in order.
                        while (taskqueue.Count() >= Environment.ProcessorCount/8+1)
                        {
                            MemoryStream ms1 = taskqueue.Dequeue().Result;
                            inputqueue.Enqueue(ms1); //終わったデータをEnqueueすべきかは微妙

                            cancellationToken.ThrowIfCancellationRequested();
                        }

                        for (long i = 0; i < nextsize; i++)
                        {
                            cancellationToken.ThrowIfCancellationRequested();

                            long from, to;

                            // The ranges are inclusive, so from..to covers exactly
                            // SendSizePerThread bytes. The next range starts at to + 1.
                            from = (start + i) * SendSizePerThread;
                            to = (start + i + 1) * SendSizePerThread - 1;

                            
                            // The byte limit is end * 0xc8000. Nothing is queued once from passes
                            // it.
                            if (from > ((double) end) * 0xc8000)
                            {
                                break;
                            }

                            // A range that reaches the byte limit is cut to end * 0xc8000 - 1, and
                            // queueing stops there.
                            if (to + 1 < end * 0xc8000)
                            {
                                taskqueue.Enqueue(this.Item_DownloadPart(target, from, to, cancellationToken));
                            }
                            else
                            {
                                taskqueue.Enqueue(this.Item_DownloadPart(target, from, end * 0xc8000 - 1, cancellationToken));
                                break;
                            }
                        }
                    });
                    


                    long sendsize = SendSize;
                    // The copy of SendSize is taken inside the loop body so the lambda captures a
                    // fresh local on each pass. The upload runs while the next ranges download.
                    task = Task.Run(async () =>
                    {
                        sender.UpLoadEnqueue(inputqueue.Dequeue(), sendsize);
                    });

                    // This waits for the newest queued download before the next pass.
                    taskqueue.Last().Wait();
                    cancellationToken.ThrowIfCancellationRequested();
                }

                // The last upload enqueue and the sender's own task are awaited before disposal,
                // so buffered data is sent first.
                await task;
                await sender.Task;

                sender.Dispose();
            }
            
        }
        #endregion Task Interface
        
    }
}
