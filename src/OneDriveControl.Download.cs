/*
 * Downloads a remote item to a local file, taking one of two paths depending on whether the item
 * is a folder. A plain file is fetched in DownloadBlock-sized pieces, and each piece is written at
 * its own offset. A folder is read as a split, encrypted upload. Its part "0000" is a header
 * holding the block count, format version, IV, salt, original name and a SHA-512 hash. The other
 * parts are downloaded ten at a time and decrypted in numeric order, and a .log file is written if
 * the final hash differs. SaveToOneDrive starts a resumable upload session instead.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace OneDrive
{
	public partial class OneDriveControl
	{

		/// <summary>
		/// If the path resolves to nothing, the method returns without creating any local file.
		/// </summary>
		internal async Task downloadmultistream(string target, string filename, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();
			ResponseFolder target_file = await GetFile_path(target, cancellationToken);
			if (target_file == null) return;
			if (target_file.folder != null){
				await DownloadMultiBlock(target, filename, cancellationToken);
				return;
				}
			await Download(target_file, filename, cancellationToken);
		}

		private async Task Download(ResponseFolder target, string filename, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();
			using (var destination = File.Create(filename))
			{
				// An empty remote file still leaves an empty local file, because File.Create has
				// already run.
				if (target.size == 0) return;
				// This is a ceiling division, so size 10 with DownloadBlock 4 gives (9 / 4) + 1 =
				// 3 blocks.
				var TotalBlock = (int)((target.size - 1) / DownloadBlock).Value + 1;
				await Enumerable.Range(0, TotalBlock).ForEachAsync(async (x) =>
				{
					using (MemoryStream bufferstream = await DownloadItem(target, x, cancellationToken))
					{
						// errorstr is shared state, so when it is set the block is not written and
						// its range of the file is left untouched.
						if (string.IsNullOrEmpty(errorstr))
						{
							// Blocks finish in any order, so each one seeks to its own offset
							// before writing, under a lock so no other block moves the position
							// in between.
							lock (destination)
							{
								destination.Seek(x * DownloadBlock, SeekOrigin.Begin);
								bufferstream.WriteTo(destination);
							}
						}
					}
				}, 10, cancellationToken, false);
			}
		}

		private async Task DownloadMultiBlock(string target, string filename, CancellationToken cancellationToken)
		{
			byte[] salt;
			string password = Config.password_prefix;
			string orgname;
			byte[] iv;
			var aes = new RijndaelManaged();
			aes.KeySize = 256;
			FolderRequest folder = await GetFolder_path(target, cancellationToken);
			ResponseFolder target_file = await GetFile_path(target, cancellationToken);
			int blockcount = 0;
			var sha = new SHA512Managed();
			byte[] hash = new byte[sha.HashSize / 8];
			ResponseFolder header = folder.value.Find(x => x.name == "0000");
			if (header == null) return;
			MemoryStream headerstream = await DownloadPart(header, 0, cancellationToken);
			byte[] buf = new byte[4];
			headerstream.Read(buf, 0, 4);
			// BitConverter reads the four bytes in the machine's byte order.
			blockcount = BitConverter.ToInt32(buf, 0);
			// The version is taken from bits 24 to 30 and the count from the low 24 bits, so
			// 0x01000005 gives version 1 with 5 blocks; bit 31 is ignored.
			int version = (blockcount & 0x7F000000) >> 24;
			blockcount &= 0xFFFFFF;
			if (version == 0)
				aes.BlockSize = 256;
			else
				aes.BlockSize = 128;
			iv = new byte[aes.BlockSize / 8];
			headerstream.Read(iv, 0, iv.Length);
			salt = new byte[SaltSize];
			headerstream.Read(salt, 0, salt.Length);
			int namelen = 0;
			// The name length is stored as up to four bytes of 7 bits each, lowest group first,
			// where a set high bit means another byte follows; bytes 0x96 0x01 give 0x16 | (1 <<
			// 7) = 150.
			for (int i = 0; i < 4; i++)
			{
				byte[] b = new byte[1];
				headerstream.Read(b, 0, 1);
				namelen |= (b[0] & 0x7F) << 7 * i;
				if ((b[0] & 0x80) == 0) break;
			}
			byte[] namebuf = new byte[namelen];
			headerstream.Read(namebuf, 0, namebuf.Length);
			orgname = Encoding.Unicode.GetString(namebuf);
			headerstream.Read(hash, 0, hash.Length);

			if (blockcount <= 0) return;
			if (target_file.folder == null || !target_file.folder.childCount.HasValue) return;
			// The folder must hold exactly the data parts plus the header, or nothing is written.
			if (target_file.folder.childCount != blockcount + 1) return;

			// The key comes from the prefix plus the original name, so a wrong name yields a wrong
			// key.
			password += orgname;
			var key = new Rfc2898DeriveBytes(password, salt, myIterations);
			aes.Key = key.GetBytes(aes.KeySize / 8);
			aes.IV = iv;
			ICryptoTransform decryptor = aes.CreateDecryptor();
			key.Reset();
			// The local file takes the original name only if that name is a valid file name and
			// maps to the requested one.
			if (orgname.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && orgname != "." && orgname != ".."
				&& ChangeFilenameOneDrive(orgname) == Path.GetFileName(filename))
			{
				filename = Path.GetDirectoryName(filename) + "\\" + orgname;
			}
			int concurrency = 10;
			folder.value.RemoveAll(x => x.name == "0000");
			// Opened for synchronous I/O: the writes that DecryptStreamWriter leaves pending then run
			// one after another, in order.
			using (var destination = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.Read, 524288, false))
			{
				var dest = new DecryptStreamWriter(decryptor, sha, cancellationToken);
				Task writetask = null;
				// Parts are sorted by their numeric names and grouped in tens, so parts 1 to 10
				// form group 0 and parts 11 to 20 form group 1.
				foreach (var group in folder.value.OrderBy(aFile => int.Parse(aFile.name)).GroupBy(x => (int.Parse(x.name) - 1) / concurrency))
				{
					var downloads = group.Select(x => DownloadPart(x, 0, cancellationToken));
					var tasks = downloads.ToArray();
					MemoryStream[] allbuf = await Task.WhenAll(tasks);
					// The previous group's writes finish before the next group's begin, so
					// decryption stays in order while the next downloads overlap with it.
					if (writetask != null) await writetask;
					writetask = Task.Run(async () =>
					{
						foreach (var part in allbuf)
						{
							cancellationToken.ThrowIfCancellationRequested();
							await dest.DecryptStream(destination, part);
						}
					}, cancellationToken);
				}
				if (writetask != null) await writetask;
				// This runs only after every part has been written.
				await dest.DecryptStreamFinal(destination);
			}
			// The hash from the writer is compared with the hash stored in the header.
			if (!sha.Hash.SequenceEqual(hash))
			{
				using (var logfile = File.Create(filename + ".log"))
				using (var writer = new StreamWriter(logfile))
				{
					writer.WriteLine(filename);
					writer.WriteLine("download hash:");
					writer.Write(BitConverter.ToString(sha.Hash).Replace("-", ""));
					writer.WriteLine("");
					writer.WriteLine("upload hash:");
					writer.Write(BitConverter.ToString(hash).Replace("-", ""));
					writer.WriteLine("");
				}
			}
		}

		public async Task<string> SaveToOneDrive(string target_path, string filename,Stream uploadcontent)
		{
			
			// The session URL joins the target path with the escaped file name, and the resume URL
			// that comes back is returned.
			string resume_url = await new UploadResume( uploadcontent, filename, "/drive/root:" + target_path + "/" + Uri.EscapeDataString(filename) + ":/upload.createSession").Upload();
			return resume_url;
		}
	}
}
