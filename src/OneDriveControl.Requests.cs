/*
 * Builds OneDrive request paths for listing, metadata, search and upload, and sends them all
 * through two shared helpers: one for GETs and one for PUTs of a stream. Both helpers share the
 * access_token field, signing in through LoginLiveID when it is empty. They append the token to
 * relative paths and, after a 401, clear it and retry. Failures during a request are caught: the
 * helper returns an empty string and leaves the error text in errorstr, while success returns the
 * response body and sets errorstr to null.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WebWindow;

namespace OneDrive
{
	public partial class OneDriveControl
	{
		/// <summary>
		/// Checks cancellation before delegating, then requests the same path that GetItemMetadata
		/// uses for an empty id.
		/// </summary>
		public async Task<string> GetRoot( CancellationToken ct )
		{
			ct.ThrowIfCancellationRequested();

			return await this.GetItemJson( "/drive/root", ct );
		}

		public async Task<string> GetItem( string target_id, CancellationToken ct )
		{
			// A null or empty id lists the root's children instead of a specific folder.
			if( string.IsNullOrEmpty( target_id ) )
				return await this.GetItemJson( "/drive/root/children", ct );
			else
				return await this.GetItemJson( "/drive/items/" + target_id + "/children", ct );
		}

		/// <summary>
		/// The path is wrapped in colons, so "/Documents" becomes
		/// "/drive/root:/Documents:/children".
		/// </summary>
		public async Task<string> GetItemByPath( string target_path, CancellationToken ct )
		{
			if( string.IsNullOrEmpty( target_path ) )
				return await this.GetItemJson( "/drive/root/children", ct );
			else
				return await this.GetItemJson( "/drive/root:" + target_path + ":/children", ct );
		}

		public async Task<string> GetItemMetadata( string target_id, CancellationToken ct )
		{
			if( string.IsNullOrEmpty( target_id ) )
				return await this.GetItemJson( "/drive/root", ct );
			else
				return await this.GetItemJson( "/drive/items/" + target_id, ct );
		}

		/// <summary>
		/// Like GetItemByPath but without ":/children", so it returns the item itself rather than
		/// its child listing.
		/// </summary>
		public async Task<string> GetItemMetadataByPath( string target_path, CancellationToken ct )
		{
			if( string.IsNullOrEmpty( target_path ) )
				return await this.GetItemJson( "/drive/root", ct );
			else
				return await this.GetItemJson( "/drive/root:" + target_path, ct );
		}

		public async Task<string> GetSharedWithMe( CancellationToken ct )
		{
			return await this.GetItemJson( "/drive/sharedWithMe", ct );
		}


		/// <summary>
		/// A null query becomes an empty one, and the text is escaped, so "a b" is sent as
		/// "q=a%20b".
		/// </summary>
		public async Task<string> Search( string searchstr, CancellationToken ct )
		{
			return await this.GetItemJson( "/drive/root/view.search?q=" + Uri.EscapeDataString( searchstr ?? "" ), ct );
		}

		public async Task<string> UploadFileByPath( Stream uploadcontent, string filename, string target_path, CancellationToken ct )
		{
			// target_path is concatenated unescaped into the URL; filename is escaped, so a '#' or '%'
			// stays part of the name.
			return await this.UploadContent_Simple( uploadcontent, "/drive/root:" + target_path + "/" + Uri.EscapeDataString( filename ) + ":/content", ct );
		}

		public async Task<string> UploadFile( Stream uploadcontent, string filename, string target_id, CancellationToken ct )
		{
			// The filename is escaped here, so "a b.txt" becomes "children/a%20b.txt/content"
			// under the target item.
			return await this.UploadContent_Simple( uploadcontent, "/drive/items/" + target_id + "/children/" + Uri.EscapeDataString( filename ) + "/content", ct );
		}

		async Task<string> UploadFile_Resume( Stream uploadcontent, string filename, string target_id )
		{
			// The upload work is left to UploadResume; this method only composes the session path
			// from the item id and the escaped filename.
			var ur = new UploadResume( uploadcontent, filename, @"/drive/items/" + target_id + @":/" + Uri.EscapeDataString( filename ) + @":/upload.createSession" );
			return await ur.Upload();
		}

		#region -- Internal ---------
		private async Task<string> GetItemJson( string target_url, CancellationToken ct )
		{
			string outtext = "";
			ct.ThrowIfCancellationRequested();

			// Set when this call performed the sign-in, which limits the 401 retry below.
			bool signedin = false;
			if( string.IsNullOrEmpty( this.access_token ) )
			{
				var loginliveid = new LoginLiveID();
				this.access_token = await loginliveid.Login( ct );
				signedin = true;
			}

			using( var http = new HttpClient( new RetryHandler( new HttpClientHandler() ) ) )
			{
				try
				{
					string getstr;
					// Absolute URLs (nextLink, http or https) are sent as given with no token appended;
					// relative paths get APIbase and access_token added.
					if( target_url.StartsWith( "https://" ) || target_url.StartsWith( "http://" ) )
						getstr = target_url;
					else
					{
						getstr = APIbase + target_url;
						// The token joins with "&" when the path already has a query, as with
						// Search, and with "?" otherwise.
						getstr = getstr + (getstr.Contains( '?' ) ? "&" : "?") + "access_token=" + Uri.EscapeDataString( this.access_token );
					}

					using( var res = await http.GetAsync( getstr, ct ) )
					{
						// A 401 clears the token so the recursive call logs in again. A 401 to a
						// token this call has just signed in for is an error, so the login and
						// request are repeated once at most.
						if( res.StatusCode == System.Net.HttpStatusCode.Unauthorized && !signedin )
						{
							this.access_token = "";
							this.errorstr = "Authorized...";
							return await this.GetItemJson( target_url, ct );
						}

						// A non-success status throws HttpRequestException, which is caught below,
						// so only its message reaches errorstr.
						res.EnsureSuccessStatusCode();
						string res_text = await res.Content.ReadAsStringAsync();

						outtext = res_text;

						this.errorstr = null;
					}
				}
				catch( HttpRequestException e ) { this.errorstr = e.Message; }
				catch( Exception e ) { this.errorstr = e.ToString(); }
			}

			// Empty after any caught failure, so callers must check errorstr to tell an error from
			// an empty body.
			return outtext;
		}

		private async Task<string> UploadContent_Simple( Stream uploadcontent, string target_url, CancellationToken ct )
		{
			string outtext = "";
			// Recorded before anything reads the stream, so the 401 retry can rewind to this
			// point.
			long position = uploadcontent.Position;
			bool signedin = false;
			if( string.IsNullOrEmpty( this.access_token ) )
			{
				var loginliveid = new LoginLiveID();
				this.access_token = await loginliveid.Login( ct );
				signedin = true;
			}

			using( var http = new HttpClient( new RetryHandler( new HttpClientHandler() ) ) )
			{
				// Disposing the StreamContent also disposes uploadcontent, so the caller's stream
				// cannot be used after this method returns.
				using( var content = new StreamContent( uploadcontent ) )
				{
					try
					{
						string getstr;
						if( target_url.StartsWith( "https://" ) || target_url.StartsWith( "http://" ) )
							getstr = target_url;
						else
						{
							getstr = APIbase + target_url;
							// Identical to the URL composition in GetItemJson, token appending
							// included.
							getstr = getstr + (getstr.Contains( '?' ) ? "&" : "?") + "access_token=" + Uri.EscapeDataString( this.access_token );
						}

						using( var res = await http.PutAsync( getstr, content ) )
						{
							if( res.StatusCode == System.Net.HttpStatusCode.Unauthorized && !signedin )
							{
								this.access_token = "";
								this.errorstr = "Authorized...";
								// The retry reuses uploadcontent, which the outer StreamContent
								// has already read from: it is sent again from where it began.
								uploadcontent.Position = position;
								return await this.UploadContent_Simple( uploadcontent, target_url, ct );
							}

							res.EnsureSuccessStatusCode();

							string res_text = await res.Content.ReadAsStringAsync();

							outtext = res_text;

							this.errorstr = null;
						}
					}
					catch( HttpRequestException e ) { this.errorstr = e.Message; }
					catch( Exception e ) { this.errorstr = e.ToString(); }
				}
			}

			return outtext;
		}
		#endregion
	}
}
