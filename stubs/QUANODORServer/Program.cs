// Stand-in for the Search and Matching Server, the host of the ConfigInterface and ServerBrowser
// libraries, which cannot be had here. It searches and imports nothing: it hosts IKSMSConfiguration
// and IKSMSStreaming with the bindings that ConnectionHelper builds, keeps what clients send in
// memory and answers from it, and does the host's part for the libraries (performance counters,
// the broadcast listener of its instance).
// Usage: QUANODORServer.exe [port [instance]]
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Galtarix.QUANODOR.ConfigInterface;
using Galtarix.QUANODOR.Global;
using Galtarix.QUANODOR.ServerBrowser;

namespace QUANODORServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 22000;
            string instanceName = args.Length > 1 ? args[1] : GlobalSettings.DefaultInstanceName;

            QUANODORPerformanceCounter.InitPerformanceCounter();

            // Mono's WCF opens one socket per binding, so the buffered and the streamed endpoint
            // listen on the next two ports, and the port that clients know forwards to them.
            string address = string.Format("net.tcp://localhost:{0}/Galtarix/QUANODOR/", port);
            ServiceHost host = new ServiceHost(new QUANODORService());
            host.AddServiceEndpoint(typeof(IKSMSConfiguration), ConnectionHelper.CreateTcpBinding(), address + "Configuration",
                new Uri(string.Format("net.tcp://localhost:{0}/Galtarix/QUANODOR/Configuration", port + 1)));
            host.AddServiceEndpoint(typeof(IKSMSStreaming), ConnectionHelper.CreateTcpBindingForStreaming(), address + "Streaming",
                new Uri(string.Format("net.tcp://localhost:{0}/Galtarix/QUANODOR/Streaming", port + 2)));
            host.Open();
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();

            List<KeyValuePair<string, int>> instances = new List<KeyValuePair<string, int>> { new KeyValuePair<string, int>(instanceName, port) };
            new BroadcastListener(Environment.MachineName, instances, false).Start();

            Console.WriteLine("Instance {0} listening on port {1}", instanceName, port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                ThreadPool.QueueUserWorkItem(o => Forward(client, port));
            }
        }

        /// <summary>
        /// Reads the version and mode records that open every net.tcp connection: mode 2 (duplex)
        /// comes from the buffered binding, the others from the streamed one.
        /// </summary>
        static void Forward(TcpClient client, int port)
        {
            NetworkStream inbound = client.GetStream();
            byte[] preamble = new byte[5];
            int read = 0;
            while (read < preamble.Length)
            {
                int count = inbound.Read(preamble, read, preamble.Length - read);
                if (count == 0)
                {
                    client.Close();
                    return;
                }
                read += count;
            }
            TcpClient service = new TcpClient("localhost", preamble[4] == 2 ? port + 1 : port + 2);
            NetworkStream outbound = service.GetStream();
            outbound.Write(preamble, 0, preamble.Length);
            Task.WhenAny(inbound.CopyToAsync(outbound), outbound.CopyToAsync(inbound)).ContinueWith(t =>
            {
                client.Close();
                service.Close();
            });
        }
    }
}
