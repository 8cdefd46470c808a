using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace OneDrive
{
	/// <summary>
	/// Decrypts a stream of parts in order into one output: DecryptStream for each part, then
	/// DecryptStreamFinal once.
	/// </summary>
	public interface IDecryptStream
	{
		void SetCancellationToken(CancellationToken cancellationToken);
		Task DecryptStream(Stream outStream, Stream buf);
		Task DecryptStreamFinal(Stream outStream);
	}
}
