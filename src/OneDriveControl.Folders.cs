/*
 * Sends REST requests to the OneDrive API to upload content, create folders and move items, all
 * sharing the partial class's access_token and errorstr fields. The upload and folder-creation
 * methods sign in through LoginLiveID when access_token is empty. On a 401 for a token they did
 * not just obtain, they clear it and send the request once more. Failures are caught into errorstr
 * and an empty string is returned, while success returns the response body. The path and id
 * helpers only build an endpoint and JSON body and pass them on.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.IO;
using System.Threading.Tasks;
using System.Threading;

using WebWindow;

namespace OneDrive
{
	public partial class OneDriveControl
	{
		/// <summary>
		/// Cancellation before the request throws to the caller; cancellation or failure during the
		/// PUT is caught and recorded in errorstr instead.
		/// </summary>
		public async Task<string> UploadContent(Stream uploadcontent, string target_url, CancellationToken ct)
		{
			string res_folders = "";
			ct.ThrowIfCancellationRequested();

			// The starting position is kept so the retry can resend the same bytes; that rewind
			// needs a seekable stream.
			long position = uploadcontent.Position;
			// signedin marks a token obtained in this very call, so a 401 for it is not retried.
			bool signedin = false;
			if (string.IsNullOrEmpty(access_token))					// 未ログイン
			{
				var login = new LoginLiveID();
				access_token = await login.Login(ct);		// アクセス トークンを取得する
				signedin = true;
			}

			using (HttpClient hc = new HttpClient(new RetryHandler(new HttpClientHandler())))
			using (StreamContent body = new StreamContent(uploadcontent))
			{
				// The one-day timeout lets long uploads run well past HttpClient's default of 100
				// seconds.
				hc.Timeout = TimeSpan.FromDays(1);
				try
				{
					// The path is escaped as a URI and the token as a query value, so a token
					// containing '+' is sent as %2B.
					string url = APIbase + Uri.EscapeUriString(target_url);		// target_urlは、結局ここで使用する
					url = url + "?access_token=" + Uri.EscapeDataString(access_token);

					using (System.Net.Http.HttpResponseMessage response = await hc.PutAsync(url, body, ct))
					{
						// Unauthorized; a token this call has just signed in for is not tried again.
						if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && !signedin)
						{
							// Clearing the token makes the retried request sign in afresh.
							access_token = "";
							errorstr = "Authorized...";
							// The body is sent again from where it began.
							uploadcontent.Position = position;
							return await UploadContent_Simple(uploadcontent, target_url, ct);
						}
						else
						{
							// A non-2xx status throws HttpRequestException, which is caught below,
							// leaving its message in errorstr and the result empty.
							response.EnsureSuccessStatusCode();
							string response_body = await response.Content.ReadAsStringAsync();
							res_folders = response_body;
						}

					}
				}
				catch (System.Net.Http.HttpRequestException e)
				{
					errorstr = e.Message;
				}
				catch (Exception e)
				{
					// Any other failure, including cancellation during the request, keeps the full
					// exception text in errorstr.
					errorstr = e.ToString();
				}
			}

			return res_folders;
		}

		// individual SpaceにPOSTで、フォルダ作成
		public async Task<string> CreateFolderByPath(string target_path, string newFoldername, CancellationToken ct)
		{
			// A null or empty path targets the root; otherwise the path sits between 'root:' and
			// ':/children', e.g. '/Docs' gives '/drive/root:/Docs:/children'.
			if (string.IsNullOrEmpty(target_path))	// ルートに作成
				return await CreateFolder("/drive/root/children", newFoldername, ct).ConfigureAwait(false);
			else									// パスを指定
				return await CreateFolder("/drive/root:" + target_path + ":/children", newFoldername, ct).ConfigureAwait(false);
		}

		// idに対してフォルダ作成
		public async Task<string> CreateFolderById(string target_id, string newFoldername, CancellationToken ct)
		{
			// A null or empty id targets the root; an id such as 'ABC' gives
			// '/drive/items/ABC/children'.
			if (string.IsNullOrEmpty(target_id))	// ルートに作成
				return await CreateFolder("/drive/root/children", newFoldername, ct).ConfigureAwait(false);
			else									// idを指定
				return await CreateFolder("/drive/items/" + target_id + "/children", newFoldername, ct).ConfigureAwait(false);
		}

		public async Task<string> CreateFolder(string target_url, string newFoldername, CancellationToken ct)
		{
			string res_folders = "";
			ct.ThrowIfCancellationRequested();

			using (var client = new HttpClient())
			{
				bool signedin = false;
				if (string.IsNullOrEmpty(access_token))					// 未ログイン
				{
					var login = new LoginLiveID();
					access_token = await login.Login();		// アクセス トークンを取得する
					signedin = true;
				}

				try
				{
					client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
					var APIurl = OneDriveControl.APIbase + target_url;
					HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Post, APIurl);
					// Here the token travels as a Bearer header, not in the query string as in the
					// upload.
					requestMessage.Headers.Add("Authorization", "Bearer " + access_token);

					// The name is written as a JSON string, so a quote or backslash stays in the name.
					var json = "{ \"name\": " + JsonSerialize(newFoldername) + ", \"folder\": { } }";
					var content = new StringContent(json, Encoding.UTF8, "application/json");
					content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json");
					requestMessage.Content = content;

					using (HttpResponseMessage response = await client.SendAsync(requestMessage, ct))
					{
						// Unauthorized; a token this call has just signed in for is not tried again.
						if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && !signedin)
						{
							access_token = "";
							errorstr = "Authorized...";
							// The recursive call finds the token empty, signs in and sets its own
							// signedin, so a second 401 is not retried.
							return await CreateFolder(target_url, newFoldername, ct);
						}
						else
						{
							response.EnsureSuccessStatusCode();
							string response_body = await response.Content.ReadAsStringAsync();
							res_folders = response_body;
							// Success clears any error left by an earlier call.
							errorstr = null;
						}
					}
				}
				catch (HttpRequestException e)
				{
					errorstr = e.Message;
				}
				catch (Exception e)
				{
					errorstr = e.ToString();
				}
			}

			return res_folders;
		}

		public async Task<string> MoveItemsByPath(string target_path, string move_to_path, CancellationToken ct)
		{
			// 移動途中で中止されても元に戻せないかと考えましたが、
			// 実体は新規アイテムの作成＋旧アイテムの削除で行われるようです。
			// なので、移動途中でキャンセルされると「新規アイテムの作成」だけ実行されると考えられます。

			// PATCH /drive/root:/folder/item でターゲットにpatch送信
			var json = "{\"parentReference\": {\"path\": " + JsonSerialize("/drive/root:" + move_to_path) + "}}";
			// Both the item and its destination are addressed by path, e.g. move_to_path
			// '/Archive' becomes parentReference.path '/drive/root:/Archive'.
			string res_mvitem = await MoveItem("/drive/root:" + target_path, json, ct);				// 自身の現在地
			return res_mvitem;
		}


		public async Task<string> MoveItemsById(string target_id, string move_to_id, CancellationToken ct)
		{
			// PATCH /drive/root:/folder/item でターゲットにpatch送信
			var json = "{\"parentReference\": {\"id\": \"" + move_to_id + "\"}}";
			// Here the item and its new parent are both addressed by id instead of by path.
			string res = await MoveItem("/drive/items/" + target_id, json, ct);
			return res;
		}


	}
}
