/*
 * Runs the server executable once per test class and checks it through its configuration,
 * streaming and UDP broadcast interfaces. The checks cover adding and removing databases, moving
 * files in and out, and the broadcast listener answering only well-formed queries. ServerFixture
 * starts the process before any test and kills it afterward. Each test opens its own proxies
 * against the fixed port and closes them when done. All tests share one server, so database checks
 * look for a subset of names rather than an exact list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Galtarix.QUANODOR.ConfigInterface;
using Galtarix.QUANODOR.Global;
using Galtarix.QUANODOR.ServerBrowser;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Starts the server stand-in once for the tests of the libraries that talk to it.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public const int Port = 22100;
        readonly Process m_Server;

        public ServerFixture()
        {
            m_Server = Mono.Start(Path.Combine(Mono.Bin, "QUANODORServer.exe"), Port.ToString(), Mono.Bin, null);
            // Reading the first output line blocks until the process prints it, so tests only
            // start once the server has announced its instance.
            Assert.StartsWith("Instance", m_Server.StandardOutput.ReadLine());
        }

        public void Dispose()
        {
            m_Server.Kill();
        }
    }

    public class ServerTests : IClassFixture<ServerFixture>
    {
        static QUANODORConfigProxy Connect()
        {
            return ConnectionHelper.Connect("localhost", null, ServerFixture.Port, false, "DOMAIN", "admin", "secret", true);
        }

        static QUANODORStreamingProxy Stream()
        {
            return ConnectionHelper.ConnectToStream("localhost", null, ServerFixture.Port, false, "DOMAIN", "admin", "secret");
        }

        [Fact]
        public void DatabasesAreAddedListedAndRemoved()
        {
            QUANODORConfigProxy proxy = Connect();
            Assert.True(proxy.AddDatabase("Customers", eDatabaseType.NORMAL));
            Assert.True(proxy.AddDatabase("Suppliers", eDatabaseType.NORMAL));
            // Assert.Subset checks that the second set lies within the first, so databases left by
            // other tests on the shared server cannot fail this check.
            Assert.Subset(new HashSet<string>(proxy.GetAvailableDatabases()), new HashSet<string> { "Customers", "Suppliers" });
            Assert.True(proxy.RemoveDatabase("Suppliers"));
            Assert.DoesNotContain("Suppliers", proxy.GetAvailableDatabases());
            proxy.Close();
        }

        [Fact]
        public void StreamsUploadExportAndImport()
        {
            QUANODORConfigProxy proxy = Connect();
            proxy.AddDatabase("Export1", eDatabaseType.NORMAL);
            proxy.AddDatabase("Export2", eDatabaseType.NORMAL);

            QUANODORStreamingProxy upload = Stream();
            upload.UploadFileToServer(new FileUploadMessage("data.csv", "Export1") { FileStream = new MemoryStream(new byte[1234]) });
            upload.Close();
            // The expected log line carries the exact file name, byte count and database, so the
            // 1234-byte payload must be reported as 1234 bytes.
            Assert.Contains("File data.csv (1234 bytes) uploaded for database Export1", proxy.GetRecentLogMessages());

            QUANODORStreamingProxy export = Stream();
            MemoryStream content = new MemoryStream();
            // Copying the export into memory before the proxy is closed keeps its bytes for the
            // import below.
            export.ExportDatabases(new List<ExportDatabaseOptions> { new ExportDatabaseOptions { DatabaseName = "Export1" }, new ExportDatabaseOptions { DatabaseName = "Export2" } }, "pw").CopyTo(content);
            export.Close();
            // Removing both databases first means the final check can only pass if the import
            // recreates them.
            proxy.RemoveDatabase("Export1");
            proxy.RemoveDatabase("Export2");

            QUANODORStreamingProxy import = Stream();
            FileImportDatabaseMessage message = new FileImportDatabaseMessage { FileStream = new MemoryStream(content.ToArray()) };
            message.DatabaseSettings.Add(new ImportDatabaseSettings { DatabaseName = "Export1" });
            message.DatabaseSettings.Add(new ImportDatabaseSettings { DatabaseName = "Export2" });
            import.ImportDatabasesFromStream(message);
            import.Close();
            Assert.Subset(new HashSet<string>(proxy.GetAvailableDatabases()), new HashSet<string> { "Export1", "Export2" });
            proxy.Close();
        }

        /// <summary>
        /// Sends one UTF-8 datagram to the broadcast port on loopback; nothing is read back here,
        /// because answers arrive over TCP.
        /// </summary>
        static void Send(string datagram)
        {
            using (UdpClient udp = new UdpClient())
                udp.Send(Encoding.UTF8.GetBytes(datagram), datagram.Length, new IPEndPoint(IPAddress.Loopback, BroadcastQuery.DefaultBroadcastPost()));
        }

        [Fact]
        public async Task BroadcastListenerAnswersAWellFormedQuery()
        {
            QUANODORConfigProxy proxy = Connect();
            eInstanceType type = proxy.GetSearchServerType();
            proxy.Close();
            // Port 0 lets the operating system pick a free port, which the well-formed query then
            // names as the place to connect back to.
            TcpListener answers = new TcpListener(IPAddress.Loopback, 0);
            answers.Start();
            int port = ((IPEndPoint)answers.LocalEndpoint).Port;
            // Accepting starts before any query is sent, so an early connection cannot be missed.
            Task<TcpClient> accept = answers.AcceptTcpClientAsync();

            Send("1:test");
            Send("1:test:notaport");
            // WhenAny returning the delay means no connection arrived within three seconds for a
            // query with no port or a non-numeric one.
            Assert.NotSame(accept, await Task.WhenAny(accept, Task.Delay(3000)));

            // For example, with the listener on port 50000 the query is 1:test:50000, and the
            // server must connect there within ten seconds.
            Send("1:test:" + port);
            Assert.Same(accept, await Task.WhenAny(accept, Task.Delay(10000)));
            // The reply runs to the end of the stream and has the form
            // 2:machine:port:type:instance, with the type fetched from the server before the
            // queries.
            using (StreamReader reader = new StreamReader((await accept).GetStream()))
                Assert.Equal(string.Format("2:{0}:{1}:{2}:{3}", Environment.MachineName, ServerFixture.Port, (int)type, GlobalSettings.DefaultInstanceName), await reader.ReadToEndAsync());
            answers.Stop();
        }
    }
}
