using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Galtarix.QUANODOR.Global;
using Galtarix.QUANODOR.ConfigInterface;

namespace Galtarix.QUANODOR.ServerBrowser
{
    class BroadcastAnswer
    {
        bool m_bDebug;

        string m_ResponseServerName;
        IPAddress m_ResponseServerIP;
        string m_LocalServerName;
        int m_ResponsePort;
        List<KeyValuePair<string, int>> m_LocalServiceInfos;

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
        /// <param name="ResponseServerName">The name or IP address of the broadcasting machine.</param>
        /// <param name="ResponseServerIP">The IP address of the broadcasting machine.</param>
        /// <param name="ResponsePort">The port, the broadcasting machine listens to (TCP).</param>
        /// <param name="LocalServerName">The name or IP address of the local server.</param>
        /// <param name="LocalServiceInfos">The instance names and ports of the local services.</param>
        /// <param name="bDebug">If true, write additional debug information.</param>
        public BroadcastAnswer(
            string ResponseServerName, IPAddress ResponseServerIP, int ResponsePort,
            string LocalServerName, List<KeyValuePair<string, int>> LocalServiceInfos, bool bDebug)
        {
            Debug = bDebug;
            m_ResponseServerName = ResponseServerName;
            m_ResponseServerIP = ResponseServerIP;
            m_LocalServerName = LocalServerName;
            m_ResponsePort = ResponsePort;
            m_LocalServiceInfos = LocalServiceInfos;
        }

        /// <summary>
        /// The thread function, which immediately answers the broadcast.
        /// </summary>
        /// <param name="ThreadArgs">The BroadcastAnswer object to run.</param>
        public static void ResponseFunction(Object ThreadArgs)
        {
            BroadcastAnswer oSelf = (BroadcastAnswer)ThreadArgs;
            oSelf.InternalResponseFunction();
        }

        private bool GetTypeFromService(ref eInstanceType eType, string InstanceName, int Port)
        {
            QUANODORConfigProxy client = null;
            try
            {
                client = ConnectionHelper.Connect("localhost", InstanceName, Port, false, string.Empty, string.Empty, string.Empty, false);
                eType = client.GetSearchServerType();
                client.Close();
                return true;

            }
            catch (Exception)
            {
                if (client != null)
                    client.Abort();
                return false;
            }
        }
        /// <summary>
        /// The internal answer function.
        /// </summary>
        private void InternalResponseFunction()
        {
            TcpClient client = null;
            try
            {
                // open an new client.
                client = new TcpClient();
                string data = "2:";
                int Port = 0;
                string InstanceName = String.Empty;
                eInstanceType eType = eInstanceType.eITmScore;
                for (int i = 0; i < m_LocalServiceInfos.Count; i++)
                {
                    InstanceName = m_LocalServiceInfos[i].Key;
                    Port = m_LocalServiceInfos[i].Value;
                    if (GetTypeFromService(ref eType, InstanceName, Port))
                    {
                        data += string.Format("{0}:{1}:{2}:{3}:", m_LocalServerName, Port, ((int)eType).ToString(), InstanceName);
                    }
                }
                data = data.Remove(data.Length - 1);
                Log("Data to send: " + data);

                // Convert the data into bytes.
                Byte[] cDataToSend = System.Text.Encoding.UTF8.GetBytes(data);

                // Connect to the broadcast listener.
                client.Connect(m_ResponseServerIP, m_ResponsePort);

                // Sent the datas.
                client.GetStream().Write(cDataToSend, 0, cDataToSend.Length);

                // close the connection.
                client.Close();
                client = null;

                // Log.
                string sMessage = String.Format("Broadcast answer sent to {0}:{1}.", m_ResponseServerName, m_ResponsePort);
                Log("Data to send: " + sMessage);
            }
            catch (ThreadAbortException)
            {
                if (client != null)
                {
                    client.Close();
                    client = null;
                }
                Log("InternalResponseFunction: ThreadAbortException");
                // This is not an error. Just leave the Answer.
            }
            catch (Exception exc)
            {
                // Log the error.
                string sMessage = String.Format("Failed to send broadcast answer to {0}:{1}, because {2}.", m_ResponseServerName, m_ResponsePort, exc.Message);
                Log(sMessage);
                if (client != null)
                    client.Close();
            }
        }
    }
}
