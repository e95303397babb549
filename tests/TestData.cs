using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Security;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// The simulated readers are named by one environment variable of the process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RALRAREX.Tests
{
    static class TestData
    {
        public static string File(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name);
        }

        /// <summary>
        /// A new empty folder of simulated readers.
        /// </summary>
        public static string Readers()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("SMARTCARD_READERS", folder);
            return folder;
        }

        /// <summary>
        /// Puts a card on a reader at once, so that its UID is never read half written.
        /// </summary>
        public static void PutCard(string reader, string uid)
        {
            System.IO.File.WriteAllText(Path.Combine(reader, "uid.new"), uid);
            System.IO.File.Move(Path.Combine(reader, "uid.new"), Path.Combine(reader, "uid"));
        }

        /// <summary>
        /// Decrypts a UID as it is logged and sent, with the CA certificate's private key.
        /// </summary>
        public static byte[] Decrypt(string uid)
        {
            var cipher = uid.Split('-').Select(pair => Convert.ToByte(pair, 16)).ToArray();
            var oaep = new OaepEncoding(new RsaEngine());
            oaep.Init(false, PrivateKeyFactory.CreateKey(System.IO.File.ReadAllBytes(File("ca.key"))));
            return oaep.ProcessBlock(cipher, 0, cipher.Length);
        }

        public static void WaitUntil(Func<bool> condition)
        {
            for (var waited = 0; !condition(); waited += 100)
            {
                Assert.True(waited < 15000, "Timed out.");
                Thread.Sleep(100);
            }
        }
    }
}
