/*
 * Signs in to OneDrive on a background task and reads drive items as JSON. Init starts
 * thread_signin, which loads the client id, tokens and root path from the "Source" settings. When
 * the account is marked signed in, it trades the refresh token for new ones through RefreshToken,
 * then asks the API for the root's id, and any exception it throws ends up in errorstr.
 * RefreshToken and Save keep the token fields and the stored settings in step. The folder and
 * search methods fetch a first page through GetItemJson, then follow nextLink recursively and
 * merge every later page's value into the first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GmaLib;
using WebWindow;

namespace OneDrive
{
    /// <summary>
    /// The answer to GET /drive/root?select=id: the root's id, read as resourceid.
    /// </summary>
    [DataContract]
    public class OneData
    {
        [DataMember(Name = "id")]
        public string resourceid { get; set; }
        [DataMember]
        public string root { get; set; }
    }

    public partial class OneDriveControl
    {
        #region signin
        /// <summary>
        /// Sign-in runs on a thread-pool task so the caller is not blocked by the token refresh and
        /// root lookup.
        /// A failure there is left in errorstr.
        /// </summary>
        public void Init()
        {
            // The task is neither kept nor awaited, so a caller learns how sign-in went only from
            // the fields it sets, such as errorstr.
            Task.Run(() =>
            {
                try
                {
                    this.thread_signin();
                }
                catch (Exception e)
                {
                    errorstr = e.ToString();
                }
            });
        }

        string OneDrive_ClientId;

        string RootPath;

        string resourceid;

        /// <summary>
        /// Settings must be loaded first, because RefreshToken posts OneDrive_ClientId and
        /// OneDrive_RefreshToken. When the account is not marked signed in, no refresh happens and
        /// the root lookup uses the access token as stored. A refused refresh returns before the
        /// lookup, leaving RootPath as read from settings and resourceid unset by this call.
        /// </summary>
        void thread_signin()
        {
            var conf = Manager.SettingInformation.GetSetting("Source");
            OneDrive_Name = (string)conf.GetData("OneDrive_Name");
            OneDrive_ClientId = (string)conf.GetData("OneDrive_ClientId");
            // Seeding the flag means the bool cast below always reads a stored value, even when
            // sign-in has never been recorded.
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
                bool success = this.RefreshToken();
                if (!success)
                {
                    return;
                }
            }
            OneData oneData = GetOneData();
            // A root from GetOneData replaces the OneDrive_Root read from settings.
            RootPath = oneData.root ?? RootPath;
            // resourceid holds the JSON "id" field, mapped through OneData's DataMember name.
            resourceid = oneData.resourceid;
            Utility.SetClipboard("resourceid", resourceid);
        }

        /// <summary>
        /// Set by RefreshToken to local time plus expires_in seconds; Save does not store it, so it
        /// lasts only for this instance.
        /// </summary>
        DateTime AccessToken_Expiration;

        [DataContract]
        class TokenAnswer
        {
            [DataMember]
            public string access_token;
            [DataMember]
            public string refresh_token;
            [DataMember]
            public int expires_in;
        }

        /// <summary>
        /// Trades the refresh token at the token endpoint for new tokens and saves them; false when
        /// the endpoint refuses.
        /// </summary>
        private bool RefreshToken()
        {
            // Standard refresh-token grant as form-encoded fields; the token endpoint URL comes
            // from the application settings.
            var form = new FormUrlEncodedContent(new Dictionary<string, string> {
                { "client_id", OneDrive_ClientId }, { "refresh_token", OneDrive_RefreshToken }, { "grant_type", "refresh_token" } });
            TokenAnswer answer;
            using (var client = new HttpClient())
            using (HttpResponseMessage message = client.PostAsync(Properties.Settings.Default.tokenurl, form).Result)
            {
                // A refused refresh returns before any field changes, so the old tokens stay both
                // in memory and in settings.
                if (!message.IsSuccessStatusCode)
                    return false;
                answer = ParseItemJson<TokenAnswer>(message.Content.ReadAsStringAsync().Result);
            }
            // For example, expires_in of 3600 read at 10:00 gives an expiration of 11:00 local
            // time.
            AccessToken_Expiration = DateTime.Now.AddSeconds(answer.expires_in);
            OneDrive_AccessToken = answer.access_token;
            // The endpoint's refresh token replaces the stored one, and Save persists both tokens
            // so the next run refreshes with the newest pair.
            OneDrive_RefreshToken = answer.refresh_token;
            Save();
            return true;
        }

        public string OneDrive_Name { private set; get; }

        public bool OneDrive_SignedIn { private set; get; }

        private string OneDrive_AccessToken;

        private string OneDrive_RefreshToken;

        static string header_json_accept = "application/json";

        /// <summary>
        /// Writes the signed-in flag and both tokens to the "Source" settings; the root path and
        /// the expiration are not written.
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
            string uri = APIbase + "/drive";
            Console.WriteLine("get " + uri + "/root?select=id");
            Uri req = new Uri(uri + "/root?select=id");

            var client = new HttpClient();
            // The client and the response are released once the answer is read.
            using (client)
            {
                var request = new HttpRequestMessage(HttpMethod.Get, req);
                // The access token is sent as a bearer token; an expired one makes the request
                // fail at the status check below.
                request.Headers.Add("Authorization", "bearer " + OneDrive_AccessToken);
                var response = client.SendAsync(request);

                HttpResponseMessage message = response.Result;
                using (message)
                {
                    // An error answer is not read as the root.
                    message.EnsureSuccessStatusCode();
                    HttpContent content = message.Content;
                    byte[] result = content.ReadAsByteArrayAsync().Result;

                    // The bytes are decoded as UTF-8 and encoded again into a MemoryStream,
                    // because DataContractJsonSerializer reads from a stream.
                    string json = UTF8Encoding.UTF8.GetString(result);

                    var serializer = new DataContractJsonSerializer(typeof(OneData));
                    var stream = new MemoryStream(UTF8Encoding.UTF8.GetBytes(json));

                    return (OneData)serializer.ReadObject(stream);
                }
            }
        }

        #endregion signin


        #region Upload, Download Task
        /// <summary>
        /// フォルダ情報のみ → include proerty 'value'
        /// </summary>
        public async Task<FolderRequest> GetFolderJson_withId(string target_id, CancellationToken cancellationToken)
        {
            // Cancellation is checked here and again at each page fetched by CheckNextItem.
            cancellationToken.ThrowIfCancellationRequested();

            string uri = "/drive/items/" + target_id + "?expand=children";
            var json = await this.GetItemJson(uri,cancellationToken);

            // The first page is parsed, then CheckNextItem appends every later page, so the result
            // holds all the children the API listed.
            return await CheckNextItem(this.ParseItemJson<FolderRequest>(json), cancellationToken);
        }

        /// <summary>
        /// フォルダ情報のみ → include proerty 'value'
        /// </summary>
        public async Task<FolderRequest> GetFolderJson_withPath(string target_path, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The path is inserted unescaped; for example, "Docs/Work" gives
            // "/drive/root:/Docs/Work:/children".
            string uri = "/drive/root:/" + target_path + ":/children";
            var json = await this.GetItemJson(uri,cancellationToken);

            return await CheckNextItem(this.ParseItemJson<FolderRequest>(json), cancellationToken);
        }

        /// <summary>
        /// nextLink先を再帰的に取得し、valueに追加する
        /// </summary>
        private async Task<FolderRequest> CheckNextItem(FolderRequest item, CancellationToken cancellationToken)
        {
            // Works from the last page back. With pages A (10 items), B (10) and C (5), C has no
            // nextLink and is returned as is. B then gains C's 5 items for 15, and A gains B's 15
            // for 25, in page order. Recursion depth grows by one per page.
            cancellationToken.ThrowIfCancellationRequested();

            if (string.IsNullOrEmpty(item.nextLink))
                return item;

            var json = await this.GetItemJson(item.nextLink,cancellationToken);

            FolderRequest fr = await CheckNextItem(this.ParseItemJson<FolderRequest>(json), cancellationToken);

            // Later pages go after this page's items, so the server's order is kept.
            item.value.AddRange(fr.value);
            // The deepest page ends the recursion with an empty nextLink, so copying it marks item
            // as complete.
            item.nextLink = fr.nextLink;

            return item;
        }

        /// <summary>
        /// nextLink先を再帰的に取得し、valueに追加する
        /// </summary>
        private async Task<SearchRequest> CheckNextSearchItem(SearchRequest item, CancellationToken cancellationToken)
        {
            // Same page-following as CheckNextItem, applied to search results.
            cancellationToken.ThrowIfCancellationRequested();

            if (string.IsNullOrEmpty(item.nextLink))
                return item;

            var json = await this.GetItemJson(item.nextLink,cancellationToken);

            SearchRequest fr = await CheckNextSearchItem(this.ParseItemJson<SearchRequest>(json), cancellationToken);

            item.value.AddRange(fr.value);
            item.nextLink = fr.nextLink;

            return item;
        }


        /// <summary>
        /// ファイル情報のみ
        /// </summary>
        public async Task<ResponseFolder> GetFileJson_withId(string target_id ,CancellationToken cancellationToken)
        {
            // A single item is fetched with no nextLink handling, since it holds no paged list.
            cancellationToken.ThrowIfCancellationRequested();

            string uri = "/drive/items/" + target_id;
            var json = await this.GetItemJson(uri,cancellationToken);
            return this.ParseItemJson<ResponseFolder>(json);
        }

        /// <summary>
        /// ファイル情報のみ
        /// </summary>
        public async Task<ResponseFolder> GetFileJson_withPath(string target_path, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            string uri = "/drive/root:/" + target_path;
            var json = await this.GetItemJson(uri,cancellationToken);
            return this.ParseItemJson<ResponseFolder>(json);
        }

        /// <summary>
        /// 検索結果（nextLink先も含む）
        /// </summary>
        public async Task<SearchRequest> GetJson_Search(string target_str, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The query is URL-encoded; for example, "a b&c" becomes "a+b%26c", so the ampersand
            // is not read as a new parameter.
            string uri = "/drive/root/view.search?q=" + WebUtility.UrlEncode(target_str);
            var json = await this.GetItemJson(uri,cancellationToken);

            return await this.CheckNextSearchItem(this.ParseItemJson<SearchRequest>(json), cancellationToken);
        }
        #endregion Upload, Download Task

        
    }
}
