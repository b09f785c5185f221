using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Galtarix.QUANODOR.Global;

namespace Galtarix.QUANODOR.ServerBrowser
{
    public class BroadcastListener
    {
        Thread m_ListenerThread;
        string m_LocalServerName;
        int m_BroadcastPort;
        List<KeyValuePair<string, int>> m_LocalServiceInfos;
        bool m_bDebug;

        bool Debug 
        {
            get
            {
                return m_bDebug;
            }
            set
            {
                m_bDebug = value;
            }
        }

        /// <summary>
        /// Log the message, if we are in debug mode.
        /// </summary>
        /// <param name="sMessage">Debug message.</param>
        public void Log(string sMessage)
        {
            if (Debug)
            {
                Console.WriteLine(sMessage);
            }
        }
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="LocalServerName">The local servers name, which is send back to the broadcasting machine.</param>
        /// <param name="LocalServerInfos">The instance names and ports of the local services.</param>
        /// <param name="bDebug">If true, writes additional debug messages in the console.</param>
        public BroadcastListener(string LocalServerName, List<KeyValuePair<string, int>> LocalServerInfos, bool bDebug)
        {
            this.m_BroadcastPort = BroadcastQuery.DefaultBroadcastPost();
            this.m_LocalServerName = LocalServerName;
            this.m_LocalServiceInfos = LocalServerInfos;
            this.Debug = bDebug;
        }

        /// <summary>
        /// Start the broadcast listener. It runs in a background thread.
        /// </summary>
        public void Start()
        {
            if (m_ListenerThread != null)
            {
                throw new QUANODORInternalPurposeException("Listener thread already started. Cannot start it twice");
            }
            // Start the thread.
            m_ListenerThread = new Thread(new ParameterizedThreadStart(ThreadFunction));

            // Make it a background thread, which leaves with the application.
            m_ListenerThread.IsBackground = true;

            // Run it.
            m_ListenerThread.Start(this);
        }

        private static void ThreadFunction(object ThreadArg)
        {
            BroadcastListener oSelf = (BroadcastListener) ThreadArg;
            oSelf.InternalListener();
        }

        /// <summary>
        /// Roll infinitely and wait for broascasts. Start a new thread, which answers.
        /// </summary>
        private void InternalListener()
        {
            IPEndPoint BroadcastEndPoint = new IPEndPoint(IPAddress.Broadcast, 0);
            UdpClient udpClient = new UdpClient(m_BroadcastPort);
            while (true)
            {
                try
                {
                    byte[] received = udpClient.Receive(ref BroadcastEndPoint);
                    string sData = Encoding.UTF8.GetString(received);
                    string[] sItems = sData.Split(':');
                    if (sItems.Length != 3)
                    {
                        continue;
                    }
                    if (sItems[0] != "1")
                    {
                        continue;
                    }
                    string sName = sItems[1];
                    IPAddress ClientExplorerAddress = BroadcastEndPoint.Address;
                    int iPort;
                    try
                    {
                        iPort = Int32.Parse(sItems[2]);
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    string sDebugOutput;

                    sDebugOutput = String.Format("Broadcast received from {0}:{1} / {2}.", sName, sItems[2], ClientExplorerAddress.ToString());
                    Log(sDebugOutput);

                    // As soon as a broadcast is received, process the answer in a thread.
                    BroadcastAnswer BroadCastAnswerThreadObject = new BroadcastAnswer(sName, ClientExplorerAddress, iPort, this.m_LocalServerName, this.m_LocalServiceInfos, Debug);
                    Thread ResponseThread = new Thread(new ParameterizedThreadStart(BroadcastAnswer.ResponseFunction));
                    ResponseThread.Start(BroadCastAnswerThreadObject);
                }
                catch (ThreadAbortException)
                {
                    // On thread abort, close the UDP client and leave.
                    if (udpClient != null)
                    {
                        udpClient.Close();
                        udpClient = null;
                    }
                    break;
                }
                catch (Exception exc)
                {
                    Log(string.Format("Error in broadcast listener: {0}.", exc.Message));
                }
            }
        }
    }
}
