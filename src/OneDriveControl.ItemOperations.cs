/*
 * Renames or moves, deletes and downloads items through a REST API rooted at APIbase, using the
 * shared access_token and errorstr fields. When access_token is empty, each request method first
 * signs in through LoginLiveID. On a 401 it clears the token and calls itself again, unless this
 * same call has just signed in. Outcomes are reported mainly through errorstr: null after success,
 * otherwise a message, since most exceptions raised while sending are caught. DeleteItemByPath and
 * DeleteItemById only build the URL for DeleteItem, and DownloadItem fetches one
 * DownloadBlock-sized slice per call.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WebWindow;

namespace OneDrive
{
    public partial class OneDriveControl
    {
            /// <summary>
            /// アイテム更新(Rename/移動)
            /// </summary>
            /// <param name="target_url">アイテムのURL</param>
            /// <param name="data">更新内容(JSON)</param>
            public async Task<string> MoveItem(string target_url, string data, CancellationToken ct)
            {
                // Still empty when the request fails, so callers must check errorstr to tell a
                // failure from an empty response body.
                string ResponseStr = "";

                // Only cancellation before any work throws here; a cancellation during SendAsync
                // lands in the general catch below and is recorded in errorstr.
                ct.ThrowIfCancellationRequested();
                using (var client = new HttpClient())
                {

                // Marks a token obtained by this very call, so a 401 on a fresh token ends instead
                // of recursing without limit.
                bool signedin = false;
                if (string.IsNullOrEmpty(access_token))
                {
                    // 認証
                    var login = new LoginLiveID();
                    // The sign-in is not given ct, so it cannot be cancelled through this call.
                    access_token = await login.Login(default(CancellationToken));
                    signedin = true;
                }

                try
                {
                    client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                    // target_url is appended unchanged, so it must begin with the path separator,
                    // e.g. "/drive/items/abc".
                    var request_url = APIbase + target_url;
                    var httpRequest = new HttpRequestMessage(new HttpMethod("PATCH"), request_url);
                    // Here the token travels in the Authorization header, whereas DeleteItem and
                    // DownloadItem put it in the query string.
                    httpRequest.Headers.Add("Authorization", "Bearer " + access_token);
                    var Body = new StringContent(data, Encoding.UTF8, "application/json");
                    // Replaces the content type StringContent set, which carried charset=utf-8,
                    // with a bare application/json value.
                    Body.Headers.ContentType = new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json");
                    httpRequest.Content = Body;
                    using (var response = await client.SendAsync(httpRequest, ct))
                    {
                        // A token this call has just signed in for is not tried again.
                        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && !signedin)
                        {
                            // 残留している認証トークンを破棄して再認証する
                            this.access_token = "";
                            // The recursive call overwrites this text with its own outcome.
                            errorstr = "Authorized...";
                            // The empty token forces a new sign-in first.
                            return await MoveItem(target_url, data, ct);
                        }
                        // Any other non-success status throws HttpRequestException, caught below,
                        // and ResponseStr then stays empty.
                        response.EnsureSuccessStatusCode();
                        // JSONの応答内容を取得
                        ResponseStr = await response.Content.ReadAsStringAsync();
                        errorstr = null;
                    }
                }
                catch (HttpRequestException e)
                {
                    // HTTP failures keep only the short message, while other exceptions keep their
                    // full text with stack trace.
                    errorstr = e.Message;
                }
                catch (System.Exception ex)
                {
                    errorstr = ex.ToString();
                }
                }
                return ResponseStr;
            }

            /// <summary>
            /// アイテム削除(パス指定)
            /// </summary>
            public async Task DeleteItemByPath(string target_path, CancellationToken ct)
            {
                // The path is appended after "root:" without escaping; "/docs/a.txt" gives
                // "/drive/root:/docs/a.txt".
                await DeleteItem("/drive/root:" + target_path, ct);
            }

            /// <summary>
            /// アイテム削除(ID指定)
            /// </summary>
            public async Task DeleteItemById(string target_id, CancellationToken ct)
            {
                await DeleteItem("/drive/items/" + target_id, ct);
            }

            /// <summary>
            /// アイテム削除
            /// </summary>
            public async Task DeleteItem(string target_url, CancellationToken ct)
            {
                // Cancellation before the request throws; later cancellation is caught below and
                // recorded in errorstr.
                ct.ThrowIfCancellationRequested();

                using (var client = new HttpClient())
                {
                    bool signedin = false;
                    if (string.IsNullOrEmpty(access_token))
                    {
                        // 認証
                        var login = new LoginLiveID();
                        access_token = await login.Login(default(CancellationToken));
                        signedin = true;
                    }

                    try
                    {
                        string request_url = APIbase + target_url;
                        // Escaping keeps characters such as '+' or '/' in the token intact inside
                        // the query string.
                        request_url += "?access_token=" + Uri.EscapeDataString(access_token);
                        var httpRequest = new HttpRequestMessage(new HttpMethod("DELETE"), request_url);
                        using (var response = await client.SendAsync(httpRequest, ct))
                        {
                            // A token this call has just signed in for is not tried again.
                            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && !signedin)
                            {
                                // 残留している認証トークンを破棄して再認証する
                                this.access_token = "";
                                errorstr = "Authorized...";
                                // The recursive call sets errorstr itself, and this call then
                                // returns without looking at the response further.
                                await DeleteItem(target_url, ct);
                            }
                            else
                            {
                                // Cleared before the status checks, so an early return on 204
                                // leaves no stale error behind.
                                errorstr = null;
                                // 204 No Content is the usual reply to a successful delete.
                                if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
                                    return;

                                // Other success codes pass silently; error codes throw and are
                                // recorded by the catches.
                                response.EnsureSuccessStatusCode();
                            }
                        }
                    }
                    catch (HttpRequestException e)
                    {
                        errorstr = e.Message;
                    }
                    catch (System.Exception ex)
                    {
                        errorstr = ex.ToString();
                    }
                }
            }

            /// <summary>
            /// Returns the block numbered range of a file item as a stream rewound to the start, or
            /// null for folders and items without a size.
            /// </summary>
            public async Task<MemoryStream> DownloadItem(ResponseFolder target, int range, CancellationToken ct)
            {
                var Contents = new MemoryStream();
                ct.ThrowIfCancellationRequested();

                bool signedin = false;
                if (string.IsNullOrEmpty(access_token))
                {
                    // 認証
                    var login = new LoginLiveID();
                    // Unlike the other methods, this sign-in is given ct.
                    access_token = await login.Login(ct);
                    signedin = true;
                }

                // These checks run after any sign-in, so a folder may still trigger a login first.
                if (target.folder != null)
                    return null;
                if (target.size == null)
                    return null;

                // range処理用変数
                long All_Size;
                long FromByte;
                long ToByte;
                All_Size = (long)target.size;
                // With DownloadBlock 1000 and range 2, FromByte is 2000 and ToByte 2999, an
                // inclusive byte range.
                ToByte = (range + 1) * DownloadBlock - 1;
                FromByte = (range + 0) * DownloadBlock;

                // エラーが出ても100回は試行する
                int retry = 100;
                // The body runs at most 100 times; on the first pass retry is 99, so only later
                // passes wait five seconds first.
                while (retry-- > 0)
                {
                    // 5秒おきに再試行する
                    if (retry < 99)
                        await Task.Run(() => { ct.WaitHandle.WaitOne(TimeSpan.FromSeconds(5)); }, ct);

                    using (var client = new HttpClient(new RetryHandler(new HttpClientHandler())))
                    {
                        try
                        {
                            // With size 2500, block 1000 and range 3, FromByte 3000 throws here;
                            // the general catch then breaks, so an empty stream is returned, not
                            // null.
                            if (FromByte >= All_Size)
                            {
                                throw new ArgumentOutOfRangeException("over size start range.");
                            }

                            if (ToByte >= All_Size)
                            {
                                // Clamps the last block: with size 2500 and range 2 the request
                                // becomes bytes 2000 to 2499.
                                ToByte = All_Size - 1;
                            }

                            // Rangeの指定の仕方
                            // https://msdn.microsoft.com/ja-jp/library/system.net.http.headers.rangeheadervalue.aspx
                            client.DefaultRequestHeaders.Range = new RangeHeaderValue(FromByte, ToByte);

                            string request_url = APIbase + "/drive/items/" + target.id + "/content";
                            request_url += "?access_token=" + Uri.EscapeDataString(access_token);

                            // Reads only the headers first, so a 401 can be caught before any
                            // content is fetched.
                            var response = await client.GetAsync(request_url, HttpCompletionOption.ResponseHeadersRead, ct);
                            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && !signedin)
                            {
                                // 残留している認証トークンを破棄して再認証する
                                this.access_token = "";
                                // The cleared token makes the recursive call sign in again at its
                                // top, and that call starts a fresh 100-try loop for the same
                                // block. A token this call has just signed in for is not tried
                                // again.
                                return await DownloadItem(target, range, ct);
                            }
                            else
                            {
                                // Sends the same ranged request again, this time buffering the
                                // whole content.
                                response = await client.GetAsync(request_url, HttpCompletionOption.ResponseContentRead, ct);
                                response.EnsureSuccessStatusCode();
                                var stream = await response.Content.ReadAsStreamAsync();
                                // コンテンツへアクセス
                                await stream.CopyToAsync(Contents);
                                // Success clears the error and leaves the retry loop.
                                errorstr = null;
                                break;
                            }
                        }
                        catch (HttpRequestException e)
                        {
                            // HTTP errors keep the loop going, so the block is tried again after
                            // the wait.
                            errorstr = e.Message;
                        }
                        catch (TaskCanceledException ex)
                        {
                            // A real cancellation through ct is rethrown; any other
                            // TaskCanceledException, such as a timeout, is recorded and retried.
                            ct.ThrowIfCancellationRequested();
                            errorstr = ex.ToString();
                        }
                        catch (System.Exception ex)
                        {
                            // Any other error ends the retries at once.
                            errorstr = ex.ToString();
                            break;
                        }
                    }
                }
                // A stream is returned even when every try failed, so errorstr is the only sign of
                // failure.
                Contents.Position = 0;
                return Contents;
            }
    }
 }
