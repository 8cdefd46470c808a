/*
 * Encrypts a local file into numbered chunk files in a temporary directory, then uploads them into
 * a newly created remote folder named after the file. UploadFileSeparate_Single creates the remote
 * folder and picks a temp root by size. It calls CopyFileSeparateAsync to write chunks 0001..N
 * plus a header file 0000, uploads the chunks concurrently with retries, and uploads the header
 * last. The header carries the chunk count, IV, salt, file name and a SHA-512 of the plaintext.
 * The temp directory is removed in a finally block whatever the outcome.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Security.Cryptography;

namespace OneDrive
{
  public partial class OneDriveControl
  {
    /// <summary>
    /// Does nothing for a null target; an item whose folder value is set is sent by id through
    /// SendUDPMultiBlock, any other item is passed whole to SendUDP.
    /// </summary>
    async Task single_thread(ResponseFolder target_folder, double startsec, double durationsec, CancellationToken cancellationToken)
    {
      if (target_folder == null)
        return;
      if (target_folder.folder != null)
        await SendUDPMultiBlock(target_folder.id, startsec, durationsec, cancellationToken);
      else
        await SendUDP(target_folder, startsec, durationsec, cancellationToken);
    }

    public async Task<int> UploadFileSeparate_Single(string sourcePath, string destination_id, CancellationToken cancellationToken)
    {
      cancellationToken.ThrowIfCancellationRequested();
      var destPath = ChangeFilenameOneDrive(Path.GetFileName(sourcePath));
      string destinationFolderresponse = await CreateFolderById(destination_id, destPath, cancellationToken);
      ResponseFolder motherFolder = null;

      // An empty response from CreateFolderById ends the method with 0 before any local directory
      // is created.
      if (!string.IsNullOrEmpty(destinationFolderresponse))
      {
        using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(destinationFolderresponse)))
        {
          var serializer = new DataContractJsonSerializer(typeof(ResponseFolder));
          motherFolder = (ResponseFolder)serializer.ReadObject(ms);
        }
      }
      else
        return 0;

      // When the smaller LocalTempDir is chosen, the same file length is later passed to
      // DeleteSize in the finally block; the big directory gets no such call.
      bool makabePrivate = IsEnouphSize(new FileInfo(sourcePath).Length, Config.LocalTempDir);
      // The directory and name are concatenated with no separator, so the configured directories
      // must end in one.
      destPath = (makabePrivate ? Config.LocalTempDir : Config.LocalTempDirBig) + destPath;
      Directory.CreateDirectory(destPath);

      try
      {
        int num = await CopyFileSeparateAsync(sourcePath, destPath, cancellationToken);

        // Chunks are numbered from 1; number 0 is reserved for the header, which is uploaded only
        // after every chunk.
        var list = Enumerable.Range(1, num);
        await list.ForEachAsync(async (x) =>
        {
          string memoryResponse = "";

          // An empty response counts as failure: after a wait of up to 10 seconds (cut short by
          // cancellation), the remote folder is listed, and a file with this chunk's name whose
          // SHA-512 equals the local chunk's counts as uploaded; a missing or differing file leads
          // to another upload.
          while (memoryResponse == "")
          {
            using (FileStream stream = new FileStream(destPath + "\\" + x.ToString("0000"), FileMode.Open))
            {
              memoryResponse = await UploadFile(stream, x.ToString("0000"), motherFolder.id, cancellationToken);
            }
            if (memoryResponse == "")
            {
              await Task.Run(() =>
              {
                cancellationToken.WaitHandle.WaitOne(TimeSpan.FromSeconds(10));
              }, cancellationToken);

              FolderRequest fr = await GetFolder_id(motherFolder.id, cancellationToken);
              ResponseFolder target_folder = fr.value.Find((ResponseFolder i) => i.name == x.ToString("0000"));
              if (target_folder == null)
                continue;
              var ms = await DownloadBuf(target_folder, cancellationToken);

              byte[] serverHash;
              using (ms)
                serverHash = new SHA512Managed().ComputeHash(ms);

              byte[] localHash;
              using (FileStream fs2 = new FileStream(destPath + "\\" + x.ToString("0000"), FileMode.Open))
                localHash = new SHA512Managed().ComputeHash(fs2);

              if (serverHash.SequenceEqual(localHash)) break;
            }
          }
        }, 80, cancellationToken, false);
        // The header's upload result is not checked, unlike the chunks.
        using (FileStream fs3 = new FileStream(destPath + "\\" + "0000", FileMode.Open))
        {
          await UploadFile(fs3, "0000", motherFolder.id, cancellationToken);
        }
        return num;
      }
      finally
      {
        // Runs on success, failure and cancellation alike, removing the chunks and the header.
        Directory.Delete(destPath, true);
        if (makabePrivate)
          DeleteSize(new FileInfo(sourcePath).Length, Config.LocalTempDir);
      }
    }

    #region Extend
    /// <summary>
    /// Encrypts with Rijndael (256-bit key, 128-bit block) keyed by PBKDF2 over
    /// Config.password_prefix plus the file name and a random salt. One encryptor spans all chunks,
    /// so the chunks are consecutive slices of a single ciphertext and only the last one carries
    /// padding. Returns the chunk count.
    /// </summary>
    public async Task<int> CopyFileSeparateAsync(string sourcePath, string destinationPath, CancellationToken cancellationToken)
    {
      int num = 0;
      await Task.Run(() =>
      {
        string fileName = Path.GetFileName(sourcePath);
        string password = Config.password_prefix + fileName;
        var salt = new byte[SaltSize];
        //Rijandaelで暗号化
        RijndaelManaged rijndael = new RijndaelManaged();
        rijndael.KeySize = 256;
        rijndael.BlockSize = 128;

        using (RNGCryptoServiceProvider RNG = new RNGCryptoServiceProvider())
        {
          RNG.GetBytes(salt);
        }

        Rfc2898DeriveBytes encKey = new Rfc2898DeriveBytes(password, salt, myIterations);
        rijndael.Key = encKey.GetBytes(rijndael.KeySize / 8);

        // 暗号化 Encryptor オブジェクトの作成
        ICryptoTransform encryptor = rijndael.CreateEncryptor();

        // 初期化ベクタ 
        byte[] ivec = rijndael.IV;

        encKey.Reset();

        byte[] decBuf = new byte[encryptor.InputBlockSize];
        byte[] encBuf = new byte[encryptor.OutputBlockSize];

        // Halving example, if the configured size were 64 MiB for a 100 MiB file: 64, 32, 16 and 8
        // MiB all give fewer than 40 chunks and exceed 4 MiB, so the size drops to 4 MiB, which
        // stops the loop and gives 25 chunks.
        long splite_size = FileSplitSize;
        SHA512 sha512encoder = new SHA512Managed();

        using (FileStream stream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 0x400000, FileOptions.SequentialScan))
        {
          bool isenough = false;
          while (splite_size > 0x400000 && stream.Length / splite_size < 40)
            splite_size /= 2;
          num = 1;

          while (stream.Position < stream.Length)
          {
            cancellationToken.ThrowIfCancellationRequested();
            using (FileStream fs = new FileStream(destinationPath + "\\" + num.ToString("0000"), FileMode.Create, FileAccess.Write, FileShare.Read, 0x400000, FileOptions.SequentialScan))
            {
              int size = 1;
              // Each chunk takes at most splite_size plaintext bytes, read one cipher block at a
              // time.
              for (long size2 = Math.Min(stream.Length - stream.Position, splite_size); size2 > 0 && size > 0; size2 -= size)
              {
                cancellationToken.ThrowIfCancellationRequested();

                size = stream.Read(decBuf, 0, (int)Math.Min(size2, decBuf.Length));

                // A read shorter than a block finishes both the ciphertext (with padding) and the
                // plaintext hash, and isenough records that this happened.
                if (size < decBuf.Length)
                {
                  encBuf = encryptor.TransformFinalBlock(decBuf, 0, size);
                  sha512encoder.TransformFinalBlock(decBuf, 0, size);
                  isenough = true;
                }
                else
                {
                  encryptor.TransformBlock(decBuf, 0, decBuf.Length, encBuf, 0);
                  sha512encoder.TransformBlock(decBuf, 0, decBuf.Length, decBuf, 0);
                }

                fs.Write(encBuf, 0, encBuf.Length);
              }
            }
            num++;
          }
          // The loop leaves num one past the last chunk written.
          num--;

          // If every read was a full block, the padding block still has to be produced; it is
          // appended to the last chunk. For example, a 32-byte file gives two full blocks plus a
          // 16-byte padding block, so 48 bytes in total.
          if (!isenough)
          {
            using (FileStream fs = new FileStream(destinationPath + "\\" + num.ToString("0000"), FileMode.Append, FileAccess.Write, FileShare.Read, 0x400000, FileOptions.SequentialScan))
            {
              encBuf = encryptor.TransformFinalBlock(decBuf, 0, 0);
              sha512encoder.TransformFinalBlock(decBuf, 0, 0);
              fs.Write(encBuf, 0, encBuf.Length);
            }
          }
        }

        // The hash covers the plaintext, since only decBuf was fed to it.
        var hash = sha512encoder.Hash;
        using (var stream = File.Create(destinationPath + "\\0000"))
        using (BinaryWriter binaryWriter = new BinaryWriter(stream, Encoding.Unicode))
        {
          // The top byte of the header count holds the value 1 and the low 24 bits hold the chunk
          // count. For example, 5 chunks are written as 0x01000005. The return masks the top byte
          // off again, so callers get only the count.
          num |= 1 << 24;

          // Readers must take the fields in this order; the file name is written length-prefixed
          // in UTF-16 because of Encoding.Unicode.
          binaryWriter.Write(num);
          binaryWriter.Write(ivec);
          //特異なソルト
          binaryWriter.Write(salt);
          //ファイル名
          binaryWriter.Write(fileName);
          //ハッシュ値(SHA512)
          binaryWriter.Write(hash);
        }
      }, cancellationToken);
      return num & 0x00FFFFFF;
    }
    #endregion
  }
}
