/*
 * Uploads a stream to a remote service in pieces through an upload session. Upload first gets a
 * session URL from CreateUploadSession, which posts to APIbase plus the given path. It then
 * repeatedly takes the next piece of the stream from SplitStreamNext and sends it with
 * UploadContent_Fragment. The fields carry state across these calls: access_token is reused until
 * an Unauthorized reply clears it, offset and TotalByte build each Content-Range header, and
 * errorstr holds the last failure. Pieces go in stream order, because each one moves both the
 * stream position and offset forward by its length.
 */
using static OneDrive.OneDriveControl;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WebWindow;

namespace OneDrive {
    public class UploadResume {
        /// <summary>
        /// When this is null or empty, the next request first signs in through LoginLiveID. It is
        /// cleared to "" on an Unauthorized reply, so the retry signs in again.
        /// </summary>
        private string access_token;

        private Stream upcontent;
        private string filename;
        private string url;
        private string uploadurl;
        private long TotalByte;
        /// <summary>
        /// This is the index of the next piece's first byte, counted from where sending began
        /// rather than from the stream's start.
        /// </summary>
        private long offset;
        /// <summary>
        /// This is null after a request succeeds. It holds the exception message or text after a
        /// failure, and "Authorized..." while an Unauthorized retry is in progress.
        /// </summary>
        public String errorstr { get; private set; }

        public UploadResume( Stream uploadcontent, string filename, string url ) {

            this.upcontent = uploadcontent;
            this.filename = filename;
            this.url = url;
        }

        /// <summary>
        /// Returns the response body of the last piece, an empty string when the stream has no
        /// bytes left to send, or null when no session could be created or a piece failed; errorstr
        /// then holds the reason.
        /// </summary>
        public async Task<string> Upload() {
            string result = "";
            UploadSession us = await CreateUploadSession();
            if (us == null) {
                return null;
            }
            uploadurl = us.uploadUrl;
            // TotalByte counts the bytes from the current Position on, the ones that are sent, so
            // it is the total given in every Content-Range header.
            TotalByte = upcontent.Length - upcontent.Position;
            offset = 0;

            Stream sbuf;
            // The loop ends when the stream is exhausted. result keeps only the response to the
            // last piece sent.
            while((sbuf = SplitStreamNext()) != null) {
                result = await UploadContent_Fragment(sbuf);
                if (errorstr != null) {
                    return null;
                }
            }

            return result;
        }
        /// <summary>
        /// This reads up to 50 MiB from the current position into a new MemoryStream and rewinds it
        /// to 0 so it can be sent from its start. For example, 120 MiB remaining gives pieces of
        /// 50, 50 and 20 MiB.
        /// </summary>
        private MemoryStream SplitStreamNext() {
            if (upcontent.Position == upcontent.Length) {
                return null;
            }
            int sp = 1024 * 1024 * 50; //50
            // The cast to int keeps its value because the minimum never exceeds 52,428,800.
            int readsize = (int)Math.Min(sp, upcontent.Length - upcontent.Position);
            byte[] buf = new byte[readsize];

            MemoryStream ms = new MemoryStream();
            upcontent.Read(buf, 0, readsize);
            ms.Write(buf, 0, readsize);
            ms.Position = 0;

            return ms;
        }
        /// <summary>
        /// This posts an empty JSON body and deserializes the reply into an UploadSession. When no
        /// reply body was read, it returns null and errorstr says why.
        /// </summary>
        private async Task<UploadSession> CreateUploadSession( CancellationToken ct = default(CancellationToken) ) {

            string json = "";

            ct.ThrowIfCancellationRequested();

            using (var http = new HttpClient()) {

                bool signedin = false;
                if (string.IsNullOrEmpty(access_token)) {
                    WebWindow.LoginLiveID lv = new LoginLiveID();
                    access_token = await lv.Login(default(CancellationToken));
                    signedin = true;
                }

                try {
                    http.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

                    var url = APIbase + this.url;

                    var req = new HttpRequestMessage(HttpMethod.Post, url);
                    req.Headers.Add("Authorization", "Bearer " + access_token);
                    string content = "";
                    var cont = new StringContent(content, Encoding.UTF8, "application/json");
                    cont.Headers.ContentType = new MediaTypeWithQualityHeaderValue("application/json");
                    req.Content = cont;

                    using (HttpResponseMessage res_get = await http.SendAsync(req, ct)) {
                        // Retries after a fresh sign-in, unless this call has just signed in: a
                        // token that sign-in gives and the server refuses is an error.
                        if (res_get.StatusCode == System.Net.HttpStatusCode.Unauthorized && !signedin) {
                            access_token = "";
                            errorstr = "Authorized...";
                            return await CreateUploadSession(ct);
                        }
                        // Any other failing status throws HttpRequestException, which is caught
                        // below. json then stays empty and the method returns null.
                        res_get.EnsureSuccessStatusCode();

                        json = await res_get.Content.ReadAsStringAsync();

                        errorstr = null;
                    }
                } catch (HttpRequestException ex) {
                    errorstr = ex.Message;
                } catch (Exception ex) {
                    errorstr = ex.ToString();
                }
            }

            if (string.IsNullOrEmpty(json)) {
                return null;
            }

            var serializer = new DataContractJsonSerializer(typeof(UploadSession));
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json))) {
                return (UploadSession)serializer.ReadObject(ms);
            }
        }
        /// <summary>
        /// This sends one piece with PUT to the session URL, with the token escaped into the query
        /// string. For example, offset 0, a 52,428,800-byte piece and a TotalByte of 125,829,120
        /// give the header "bytes 0-52428799/125829120".
        /// </summary>
        private async Task<string> UploadContent_Fragment( Stream uploadcontent, CancellationToken ct = default(CancellationToken) ) {

            string response = "";

            ct.ThrowIfCancellationRequested();

            bool signedin = false;
            if (string.IsNullOrEmpty(access_token)) {
                WebWindow.LoginLiveID lv = new LoginLiveID();
                access_token = await lv.Login(ct);
                signedin = true;
            }
            long length = uploadcontent.Length;
            using (HttpClient http = new HttpClient(new RetryHandler(new HttpClientHandler()))) {
                using (StreamContent content = new StreamContent(uploadcontent)) {
                    // One day replaces HttpClient's default 100-second timeout, so a whole piece
                    // can take far longer to send.
                    http.Timeout = TimeSpan.FromDays(1);
                    try {
                        content.Headers.Add("Content-Range", string.Format("bytes {0}-{1}/{2}", this.offset, (this.offset + length - 1), TotalByte));
                        string uploadurl2 = uploadurl;
                        uploadurl2 += "?access_token=" + Uri.EscapeDataString(this.access_token);
                        using (HttpResponseMessage res = await http.PutAsync(uploadurl2, content, ct)) {
                            // A token this call has just signed in for is not tried again.
                            if (res.StatusCode == System.Net.HttpStatusCode.Unauthorized && !signedin) {
                                access_token = "";
                                errorstr = "Authorized...";
                                // The piece is sent again from its first byte.
                                uploadcontent.Position = 0;
                                // Returning the nested call's result here skips the offset update
                                // at the end of this call. The piece's length is therefore added
                                // to offset only once, by the nested call.
                                return await UploadContent_Fragment(uploadcontent, ct);
                            }
                            res.EnsureSuccessStatusCode();

                            response = await res.Content.ReadAsStringAsync();
                            errorstr = null;
                        }
                    } catch (HttpRequestException ex) {
                        errorstr = ex.Message;
                    } catch (Exception ex) {
                        errorstr = ex.ToString();
                    }
                }
            }

            // The offset advances even when the request failed; errorstr is then set and Upload
            // sends no further piece.
            this.offset += length;

            // The result is the response body, or "" after a failure, which Upload detects through
            // errorstr.
            return response;
        }
    }
}
