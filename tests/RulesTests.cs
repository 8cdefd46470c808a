/*
 * Checks three rules on their own, without the stub server: how many bytes one second of transport
 * stream spans, that decryption refuses input that is not whole blocks, and that ForEachAsync
 * starts no item after one has failed.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Xunit;

namespace OneDrive.Tests
{
    public class RulesTests
    {
        [Fact]
        public async Task Calc1secBytes_GivesTheRateOnceTOTsSpanMoreThanFiveSeconds()
        {
            // Ts.Build(10, 100) gives 100 packets of 188 bytes per second, so the rate is 18800.
            // With only six seconds of timestamps the result is 0.
            Assert.Equal(100 * 188, await new StreamSender().Calc1secBytes(new MemoryStream(Ts.Build(10, 100))));
            Assert.Equal(0, await new StreamSender().Calc1secBytes(new MemoryStream(Ts.Build(6, 100))));
        }

        [Fact]
        public async Task DecryptStreamWriter_RefusesInputThatIsNotWholeBlocks()
        {
            var aes = Aes.Create();
            var writer = new DecryptStreamWriter(aes.CreateDecryptor(), SHA512.Create());
            // 20 bytes is not a multiple of the 16-byte AES block.
            await Assert.ThrowsAsync<DataMisalignedException>(() => writer.DecryptStream(new MemoryStream(), new MemoryStream(new byte[20])));
        }

        [Fact]
        public async Task ForEachAsync_StartsNoNewItemAfterAFailure()
        {
            var started = new ConcurrentBag<int>();
            // With 1 as the last argument, items are expected to start one after another, so item
            // 2 fails while it runs and nothing after it starts.
            await Assert.ThrowsAnyAsync<Exception>(() => Enumerable.Range(0, 10).ForEachAsync(async x =>
            {
                started.Add(x);
                await Task.Delay(10);
                if (x == 2)
                    throw new IOException("item 2 fails");
            }, 1));
            Assert.Equal(new[] { 0, 1, 2 }, started.OrderBy(x => x));
        }
    }
}
