/*
 * Polls every five seconds for a smart card reader, keeps one reader attached and swaps it when
 * the found reader's name changes or it vanishes. When a card is added, its UID is RSA-encrypted
 * with the embedded certificate's public key and broadcast to all hub clients as a hex string.
 * Construction runs netsh to reserve the HTTPS URL and bind a certificate on port 35520. Start
 * launches the loop, Stop sets _stopping and waits for it, and Dispose releases the attached
 * reader.
 */
using MiFare;
using MiFare.Classic;
using MiFare.Devices;
using Microsoft.AspNet.SignalR;
using Topshelf.Logging;
using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace RALRAREX.ERP.RfidReader
{
    public class RfidReaderService : IDisposable
    {
        /// <summary>
        /// Certificate whose public key encrypts card UIDs in EncryptUid; only the public key is
        /// used.
        /// </summary>
        const string CERTIFICATE_BASE64_STRING = "MIIDGTCCAgGgAwIBAgIUILHbcOK/r/xgdWe23wYsnA4QqGwwDQYJKoZIhvcNAQELBQAwGzEZMBcGA1UEAwwQU2VjdXJpdHkgUkZJRCBDQTAgFw0yNjEyMTMyMzA3MjBaGA8yMTI2MTExOTIzMDcyMFowGzEZMBcGA1UEAwwQU2VjdXJpdHkgUkZJRCBDQTCCASIwDQYJKoZIhvcNAQEBBQADggEPADCCAQoCggEBAKbLoe6xG9KyR7efFkgfY8tVknJrKsWqBz2VNiWbg3qvh8cUROq91nluJBDqKn0BoAk0tEf+yy2RM8ff9JttrDPkOwkbyCOWYj6ULWu+xVtEfWEjo/BzDzHqgbXJVta2zOZpHIuGo0gh7Djb3lpy5sSXvKDRrnuxHr0ybImbwmTw/kAcmPC3BjMsfM3IyVE2eULHIQoYQvX9tgjj1f8BDiqVsXkRIDqEnSLyOBRKzJi/Uf5JrYs8yhXDBbya/4ZFwcLw2tqqWat444JcfKWJe1ysz3ZINFLODt9wqeUPWi1ifzA+vqwia9s/6D0wBLxmu4pxql4lFkxj1XOgGTVtTncCAwEAAaNTMFEwHQYDVR0OBBYEFL5w3TMdzpqxVA2pTn8IuVXmzuw2MB8GA1UdIwQYMBaAFL5w3TMdzpqxVA2pTn8IuVXmzuw2MA8GA1UdEwEB/wQFMAMBAf8wDQYJKoZIhvcNAQELBQADggEBAFzXvvaU/bCnZh4Y2PJ9RsxhxcXUmMzrZ44hY3eYq4Sm775JtxlT8wELQJ8CQsOIpYbjQkM0FaabOzyx+DQ52OHxrHMZjoemK+xauI7uOPs8N7E+RQL4FwnGAAejzc9wuujgxjN58OsH/06j1h+2hNYxzujsme0ntnrMkUQMwFG3rn1KJckJzyBlLOPZ63dT+S4m4GwpKBZi43C4cGRtaqs3IRPIVtdlFdLA2hjj3KvvE3XQF+HJDl2Gflk/icOlHUqPFOdJS2SmlcVxF0OudqbiXWJgfkIWPaVw8r8p8C7RPTR+WsbWeCm97mR8F+96sdWAVcXrAI7gXS1mNIG4mbg=";

        /// <summary>
        /// Obtained once so card events, which arrive outside any hub call, can still broadcast to
        /// clients.
        /// </summary>
        readonly IHubContext _hubContext = GlobalHost.ConnectionManager.GetHubContext<RfidReaderHub>();
        SmartCardReader _reader;

        Task _execution;
        /// <summary>
        /// Written by Stop and read by the loop before each wait and each new poll.
        /// </summary>
        bool _stopping;
        readonly LogWriter _log = HostLogger.Get<RfidReaderService>();

        bool _firstIteration = true;

        /// <summary>
        /// Either netsh step throws if it runs longer than five seconds, so construction can fail.
        /// </summary>
        public RfidReaderService()
        {
            NetshAddUrl();
            TrustLocally();
        }

        public void Start()
        {
            // The cast picks the Task.Run overload that unwraps the async loop's task.
            _execution = Task.Run((Func<Task>)Run);
        }

        public void Stop()
        {
            _stopping = true;
            // Task.Run hands back the task of the whole loop, so this waits until the loop ends.
            _execution.Wait();
        }

        async Task Run()
        {
            while (!_stopping)
            {
                SmartCardReader foundReader = null;

                try
                {
                    // Blocks on the search; a null task gives no reader, and a thrown error is
                    // logged and treated as no reader for this poll.
                    foundReader = CardReader.FindAsync()?.Result;
                }
                catch (Exception ex)
                {
                    _log.Error("Failed to find reader.", ex);
                }

                // Example: kept "A", found "B" gives disconnected and connected, so A is released
                // and B attached; kept null, found "A" gives connected only; same name gives
                // neither.
                var disconnected = _reader != null && foundReader != null && _reader.Name != foundReader.Name;
                var connected = disconnected || (_reader == null && foundReader != null);

                if (disconnected || (_reader != null && foundReader == null))
                {
                    // _reader is non-null here because both branches of the condition require it.
                    _log.Warn("Card reader disconnected: " + _reader.Name + ".");
                    DisposeCardReader();
                }

                if (connected)
                {
                    _log.Info("Card reader connected: " + foundReader.Name);

                    foundReader.CardAdded += HandleCardAdded;
                    foundReader.CardRemoved += HandleCardRemoved;

                    // Only the copy holding the handlers is kept, so it is the one detached and
                    // disposed later. Assigned after the checks above, which compare against the
                    // previous poll's reader; assigning earlier would hide every change.
                    _reader = foundReader;
                }
                else if (foundReader != null)
                {
                    // A reader with the same name as the kept one is not attached; this extra
                    // instance is disposed five seconds later.
                    Task.Delay(TimeSpan.FromSeconds(5)).ContinueWith((delayResult) => foundReader.Dispose());
                }

                // Warns about a missing reader only on the first poll, so later empty polls stay
                // quiet.
                if (_firstIteration)
                {
                    _firstIteration = false;

                    if (foundReader == null)
                    {
                        _log.Warn("Failed to find card reader.");
                    }
                }

                // When stopping, skip the wait so the loop exits right after this poll.
                if (!_stopping)
                {
                    await Task.Delay(TimeSpan.FromSeconds(5));
                }
            }
        }

        /// <summary>
        /// Async void event handler, so every error is caught here; nothing upstream can observe
        /// it.
        /// </summary>
        async void HandleCardAdded(object sender, CardAddedEventArgs e)
        {
            try
            {
                string uid = null;
                using (var card = FactoryMethods.CreateMiFareCard(e.SmartCard))
                {
                    // Encrypted bytes become dash-separated hex, e.g. 0x0A,0xFF gives "0A-FF";
                    // OAEP padding is randomized, so the same card yields a different string each
                    // time.
                    uid = BitConverter.ToString(EncryptUid(await card.GetUid()));
                }

                // Turns a null or empty result into a logged error instead of a broadcast.
                if (string.IsNullOrEmpty(uid))
                {
                    throw new NullReferenceException("Uid is null");
                }

                _log.Info("Card added. UID: " + uid);
                // Invokes the client-side cardAdded method on every connected client.
                _hubContext.Clients.All.cardAdded(uid);
            }
            catch (Exception ex)
            {
                _log.Error("Card added handling has failed.", ex);
            }
        }

        /// <summary>
        /// Parses the certificate on every call; the output length equals the key's modulus size.
        /// </summary>
        byte[] EncryptUid(byte[] uid)
        {
            var certBytes = Convert.FromBase64String(CERTIFICATE_BASE64_STRING);
            var cert = new X509Certificate2(certBytes);

            using (var rsa = cert.GetRSAPublicKey())
            {
                return rsa.Encrypt(uid, RSAEncryptionPadding.OaepSHA1);
            }
        }

        void HandleCardRemoved(object sender, CardRemovedEventArgs e)
        {
            try
            {
                _log.Info("Card removed.");
            }
            catch (Exception ex)
            {
                _log.Error("Card removed handling has failed.", ex);
            }
        }

        /// <summary>
        /// Deletes any existing SSL binding for port 35520 on all addresses, then adds one for the
        /// certificate with the given thumbprint in the My store.
        /// </summary>
        private static void TrustLocally()
        {
            using (var process = new Process()
            {
                StartInfo = new ProcessStartInfo()
                {
                    FileName = "netsh",
                    Arguments = "http delete sslcert ipport=0.0.0.0:35520",
                }
            })
            {
                process.Start();
                // Only a timeout throws; the exit code is not read, so a failed delete still lets
                // the add run.
                if (!process.WaitForExit(5000))
                {
                    throw new Exception("netsh: Failed to trust certificate.");
                }

                // Reusing the Process object starts a new netsh run with the updated arguments.
                process.StartInfo.Arguments = "http add sslcert ipport=0.0.0.0:35520 certstorename=My certhash=B04C3C8872EBB8E9E710898C8B38812CC503B159 appid={57DE6D7A-BB32-4A0F-9C62-3BE7F2560B1C}";
                process.Start();
                if (!process.WaitForExit(5000))
                {
                    throw new Exception("netsh: Failed to trust certificate.");
                }
            }
        }

        /// <summary>
        /// Reserves the HTTPS URL on port 35520 for all host names, granted to EVERYONE.
        /// </summary>
        private static void NetshAddUrl()
        {
            using (var process = new Process()
            {
                StartInfo = new ProcessStartInfo()
                {
                    FileName = "netsh",
                    Arguments = "http add urlacl url=https://*:35520/ user=EVERYONE",
                }
            })
            {
                process.Start();
                if (!process.WaitForExit(5000))
                {
                    throw new Exception("netsh: Failed to trust certificate.");
                }
            }
        }

        /// <summary>
        /// Detaching first stops the released reader from calling into this service; clearing
        /// _reader makes the next found reader count as newly connected.
        /// </summary>
        void DisposeCardReader()
        {
            if (_reader == null)
            {
                return;
            }

            _reader.CardAdded -= HandleCardAdded;
            _reader.CardRemoved -= HandleCardRemoved;

            _reader.Dispose();
            _reader = null;
        }

        /// <summary>
        /// Does not set _stopping, so only Stop ends the polling loop.
        /// </summary>
        public void Dispose()
        {
            DisposeCardReader();
        }
    }
}
