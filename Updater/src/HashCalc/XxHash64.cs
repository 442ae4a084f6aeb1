using System;
using System.IO;
using System.Threading;
using K4os.Hash.xxHash;

namespace Updater.HashCalc
{
    public class XxHash64
    {
        /// <summary>
        /// XXH64 of the file as 16 lowercase hex digits. The file is read in chunks; between
        /// chunks the pause is honoured and the token checked.
        /// </summary>
        public string Get(string path, CancellationToken token, Action<CancellationToken> waitIfPaused = null)
        {
            var hash = new XXH64();
            var buffer = new byte[1024 * 1024];
            using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, buffer.Length))
            {
                int read;
                while (true)
                {
                    waitIfPaused?.Invoke(token);
                    token.ThrowIfCancellationRequested();
                    if ((read = input.Read(buffer, 0, buffer.Length)) == 0)
                        break;
                    hash.Update(buffer, 0, read);
                }
            }

            return hash.Digest().ToString("x16");
        }
    }
}
