/*
 * Decrypts a buffer block by block into an output stream and hashes the plaintext on the way.
 * DecryptStream always holds back the last block it read, so DecryptStreamFinal must be called
 * afterwards to run that block through TransformFinalBlock and finish the hash. Writes are started
 * without waiting and are all awaited before DecryptStream returns.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace OneDrive
{
	public class DecryptStreamWriter : IDecryptStream
	{
		/// <summary>
		/// Most recent ciphertext block. It is decrypted only on the next loop pass or by
		/// DecryptStreamFinal, and it carries over between calls.
		/// </summary>
		private byte[] InternalBuffer;
		private ICryptoTransform decryptor;
		private HashAlgorithm hasher;
		private CancellationToken ct = CancellationToken.None;

		public DecryptStreamWriter(ICryptoTransform decryptor, HashAlgorithm hasher,
			CancellationToken cancellationToken = default(CancellationToken))
		{
			this.decryptor = decryptor;
			this.hasher = hasher;
			this.ct = cancellationToken;
		}
		public void SetCancellationToken(CancellationToken cancellationToken)
		{
			this.ct = cancellationToken;
		}
		public async Task DecryptStream(Stream outStream, Stream buf)
		{
			var writtenTasks = new Queue<Task>();
			buf.Position = 0;

			while (buf.Position < buf.Length)
			{
				ct.ThrowIfCancellationRequested();
				if (InternalBuffer != null)
				{
					// Each pending write keeps a buffer of its own.
					var tempBuf = new byte[decryptor.OutputBlockSize];
					int count = decryptor.TransformBlock(InternalBuffer, 0, InternalBuffer.Length, tempBuf, 0);
					// The hash is fed plaintext in stream order, before the write is started.
					hasher.TransformBlock(tempBuf, 0, count, tempBuf, 0);
					writtenTasks.Enqueue(outStream.WriteAsync(tempBuf, 0, count, ct));
				}

				// A partial trailing block, for example 10 bytes left with a 16-byte block size,
				// throws.
				if (buf.Length - buf.Position < decryptor.InputBlockSize)
				{
					throw new DataMisalignedException();
				}
					
				InternalBuffer = new byte[decryptor.InputBlockSize];
				buf.Read(InternalBuffer, 0, InternalBuffer.Length);
				// Limits pending writes: once 129 are queued, the oldest one is awaited.
				if (writtenTasks.Count > 128)
				{
					await writtenTasks.Dequeue();
				}
			}
			while (writtenTasks.Count > 0)
			{
				await writtenTasks.Dequeue();
			}

		}

		public async Task DecryptStreamFinal(Stream outStream)
		{
			ct.ThrowIfCancellationRequested();
			if (InternalBuffer != null)
			{
				var final = decryptor.TransformFinalBlock(InternalBuffer, 0, InternalBuffer.Length);
				hasher.TransformFinalBlock(final, 0, final.Length);
				await outStream.WriteAsync(final, 0, final.Length, ct);
			}
		}
	}
}
