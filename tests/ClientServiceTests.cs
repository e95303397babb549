/*
 * End-to-end test that runs the built service under Mono, waits for its running message, then
 * connects a SignalR client to rfidreaderhub on port 35520 and checks the CORS preflight answer.
 * It then puts a card on a simulated reader and expects the card's encrypted UID through
 * cardAdded. Last it sends Ctrl+C and checks the log for the urlacl line and the stop message.
 */
using Microsoft.AspNet.SignalR.Client;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace RALRAREX.Tests
{
    public class ClientServiceTests
    {
        [Fact]
        public async Task ProgramSendsCardsToSignalRClientsUntilCtrlC()
        {
            var readers = TestData.Readers();
            var output = new DirectoryInfo(System.AppDomain.CurrentDomain.BaseDirectory);
            // The test output is taken to sit at root/tests-folder/bin/configuration/framework, so
            // four parents up gives the root, and the parent's name, such as Debug, picks the
            // service's matching net48 output.
            var program = Path.Combine(output.Parent.Parent.Parent.Parent.FullName, "001_RALRAREXClientService", "bin", output.Parent.Name, "net48");
            // script gives the program a terminal, where Ctrl+C is a key as for a user.
            var start = new ProcessStartInfo("script", "-qfec \"mono RALRAREX.ClientService.exe\" /dev/null")
            {
                WorkingDirectory = program,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            var log = new StringBuilder();
            using (var process = Process.Start(start))
            {
                process.OutputDataReceived += (sender, e) => { lock (log) log.AppendLine(e.Data); };
                process.BeginOutputReadLine();
                // Connecting before the running line could find no listener; WaitUntil fails the
                // test after 15 s.
                TestData.WaitUntil(() => { lock (log) return log.ToString().Contains("service is now running"); });

                var connection = new HubConnection("http://localhost:35520/");
                var cardAdded = new TaskCompletionSource<string>();
                connection.CreateHubProxy("rfidreaderhub").On<string>("cardAdded", uid => cardAdded.TrySetResult(uid));
                await connection.Start();

                var preflight = (HttpWebRequest)WebRequest.Create("http://localhost:35520/signalr/negotiate");
                preflight.Method = "OPTIONS";
                preflight.Headers["Origin"] = "http://erp.example";
                preflight.Headers["Access-Control-Request-Method"] = "GET";
                using (var response = preflight.GetResponse())
                {
                    Assert.Equal("http://erp.example", response.Headers["Access-Control-Allow-Origin"]);
                }

                var reader = Directory.CreateDirectory(Path.Combine(readers, "Reader A")).FullName;
                TestData.PutCard(reader, "04A1B2C3D4E5F6");
                // WhenAny with a 15 s delay turns a missing event into a failed assertion instead
                // of a hang.
                Assert.Same(cardAdded.Task, await Task.WhenAny(cardAdded.Task, Task.Delay(15000)));
                Assert.Equal(new byte[] { 0x04, 0xA1, 0xB2, 0xC3, 0xD4, 0xE5, 0xF6 }, TestData.Decrypt(await cardAdded.Task));
                connection.Stop();

                // \x03 is the Ctrl+C character; typed into the terminal that script provides, it
                // raises the program's CancelKeyPress as a user's keypress would.
                process.StandardInput.Write("\x03");
                process.StandardInput.Flush();
                Assert.True(process.WaitForExit(15000));
                // The untimed WaitForExit also waits for the asynchronous output reading to
                // finish, so the log holds the final lines before they are checked.
                process.WaitForExit();
                Assert.Contains("netsh http add urlacl url=https://*:35520/ user=EVERYONE", log.ToString());
                Assert.Contains("service has stopped", log.ToString());
            }
        }
    }
}
