/*
 * Builds WCF client proxies over net.tcp, with Windows transport security, to a server's
 * Configuration and Streaming endpoints. Connect creates the configuration proxy through
 * CreateConfigProxy, which fills in defaults, builds the buffered binding and lifts the
 * object-graph limit. Connect then sets explicit Windows credentials unless single sign-on is
 * chosen, and can ping to test them. ConnectToStream does the same for the streaming proxy with a
 * streamed binding and no ping. Known WCF failures are rethrown with localized messages or wrapped
 * in plain exceptions.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Security;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;

using Galtarix.QUANODOR.Global;

namespace Galtarix.QUANODOR.ConfigInterface
{
    public static class ConnectionHelper
    {
        /// <summary>
        /// CreateConfigProxy takes its arguments by ref, so the defaults it picks flow back into
        /// these locals. A port of 0 and an empty server name therefore appear in error messages as
        /// 22000 and the local machine name.
        /// </summary>
        public static QUANODORConfigProxy Connect(string servername, string instanceName, int port, bool singleSignOn, string domain, string username, string password, bool pingWithCredentials)
        {
            QUANODORConfigProxy configProxy;
            try
            {
                configProxy = CreateConfigProxy(ref servername, ref instanceName, ref port);

                // With single sign-on the proxy keeps the caller's current Windows identity;
                // otherwise the given domain, user and password are used.
                if(!singleSignOn)
                {
                    configProxy.ClientCredentials.Windows.ClientCredential.Domain = domain;
                    configProxy.ClientCredentials.Windows.ClientCredential.UserName = username;
                    configProxy.ClientCredentials.Windows.ClientCredential.Password = password;
                }

                // Without the ping nothing contacts the server yet, so an unreachable server or
                // bad credentials only surface on the first real call.
                if (pingWithCredentials)
                {
                    try
                    {
                        configProxy.PingWithCredentials();
                    }
                    catch
                    {
                        // A failed ping leaves the channel open or faulted, so it is aborted.
                        configProxy.Abort();
                        // Rethrowing keeps the original exception, so the outer handlers below can
                        // still map it.
                        throw;
                    }
                }
            }
            catch (EndpointNotFoundException)
            {
                // Replaces the WCF message with a localized one naming the server and port.
                string endpointNotFoundExceptionMessage = string.Format(ConfigInterface_lng.ServerNotFound, servername, port);
                throw new EndpointNotFoundException(endpointNotFoundExceptionMessage);
            }
            catch (SecurityAccessDeniedException)
            {
                string securityAccessDeniedMessage = string.Format(ConfigInterface_lng.AccessDenied, servername, port);
                throw new SecurityAccessDeniedException(securityAccessDeniedMessage);
            }
            catch (FaultException e)
            {
                // Other faults become a plain Exception that keeps the message and holds the fault
                // as inner exception. Exception types not listed here pass through unchanged.
                throw new Exception (e.Message, e);
            }

            return configProxy;
        }

        private static QUANODORConfigProxy CreateConfigProxy(ref string servername, ref string instanceName, ref int port)
        {
            try
            {
                Uri address;
                string addressPrefix;
                NetTcpBinding binding;
                EndpointIdentity identity;
                EndpointAddress endpoint;
                QUANODORConfigProxy configProxy;
                
                // A port of 0 selects the default port 22000.
                if (port == 0)
                    port = 22000;

                if (string.IsNullOrEmpty(servername))
                    servername = System.Environment.MachineName;

                if (string.IsNullOrEmpty(instanceName))
                    instanceName = GlobalSettings.DefaultInstanceName;

                addressPrefix = string.Format("net.tcp://{0}:{1}/Galtarix/QUANODOR/", servername, port.ToString());

                binding = CreateTcpBinding();
                address = new Uri(addressPrefix + "Configuration");
                // Under Windows transport security the client expects the server to authenticate
                // under this service principal name.
                identity = EndpointIdentity.CreateSpnIdentity("GaltarixSearchAndMatchingServer");
                endpoint = new EndpointAddress(address, identity);

                configProxy = new QUANODORConfigProxy(binding, endpoint);

                // Done before the proxy is returned and first used, because operation behaviors
                // are read when the channel is built.
                AdjustProxySettings(ref configProxy);
                
                return configProxy;
            }
            catch (UriFormatException)
            {
                // An address the Uri class cannot parse, for instance from invalid characters in
                // the server name, becomes a plain Exception with a localized message.
                string uriFormatExceptionMessage = ConfigInterface_lng.UriFormatExceptions;
                throw new Exception(uriFormatExceptionMessage);
            }
            catch (FaultException e)
            {
                throw new Exception(e.Message, e);
            }
        }

        public static QUANODORStreamingProxy ConnectToStream(string Servername, string InstanceName, int Port, bool singleSignOn, string domain, string username, string password)
        {
            QUANODORStreamingProxy streamingProxy;
            try
            {
                // There is no ping and no AdjustProxySettings here. The streaming proxy keeps the
                // default object-graph limit and is first contacted on its first call.
                streamingProxy = CreateStreamingProxy( ref Servername, ref InstanceName, ref Port);

                if (!singleSignOn)
                {
                    streamingProxy.ClientCredentials.Windows.ClientCredential.Domain = domain;
                    streamingProxy.ClientCredentials.Windows.ClientCredential.UserName = username;
                    streamingProxy.ClientCredentials.Windows.ClientCredential.Password = password;
                }
            }
            catch (FaultException e)
            {
                throw new Exception(e.Message, e);
            }
            return streamingProxy;
        }
        private static QUANODORStreamingProxy CreateStreamingProxy(ref string servername, ref string instanceName, ref int Port)
        {
            QUANODORStreamingProxy streamingProxy;
            try
            {
                string addressPrefix;
                NetTcpBinding binding;
                EndpointIdentity identity;
                EndpointAddress endpoint;
                
                if (Port == 0)
                    Port = 22000;

                if (string.IsNullOrEmpty(servername))
                    servername = "localhost";

                if (string.IsNullOrEmpty(instanceName))
                    instanceName = GlobalSettings.DefaultInstanceName;

                addressPrefix = string.Format("net.tcp://{0}:{1}/Galtarix/QUANODOR/", servername, Port.ToString());

                binding = CreateTcpBindingForStreaming();
                Uri address = new Uri(addressPrefix + "Streaming");
                identity = EndpointIdentity.CreateSpnIdentity("GaltarixSearchAndMatchingServer");
                endpoint = new EndpointAddress(address, identity);
                streamingProxy = new QUANODORStreamingProxy(binding, endpoint);
            }
            catch (FaultException e)
            {
                throw new Exception(e.Message, e);
            }
            return streamingProxy;
        }
        /// <summary>
        /// Binding for the configuration endpoint: Windows-authenticated transport security,
        /// buffered messages, and 24-hour send and receive timeouts, so long calls and idle
        /// sessions are not cut off early.
        /// </summary>
        public static NetTcpBinding CreateTcpBinding()
        {
            NetTcpBinding tcpBinding = new NetTcpBinding(SecurityMode.Transport);
            tcpBinding.Security.Transport.ClientCredentialType = TcpClientCredentialType.Windows;
            // Buffered mode holds each whole message in memory, up to MaxReceivedMessageSize of
            // Int32.MaxValue bytes (2 GB minus one byte); MaxBufferSize must be the same value.
            tcpBinding.TransferMode = TransferMode.Buffered;
            tcpBinding.ReceiveTimeout = new TimeSpan(24, 0, 0);               // 24 x 60 x 60 x 10000000
            tcpBinding.OpenTimeout = new TimeSpan(0, 10, 0);                  // 10 minutes
            tcpBinding.SendTimeout = new TimeSpan(24, 0, 0);                  // 24 x 60 x 60 x 10000000
            tcpBinding.MaxReceivedMessageSize = Int32.MaxValue;               // 2 GB
            tcpBinding.MaxBufferSize = Int32.MaxValue;
            return tcpBinding;
        }
        /// <summary>
        /// Streamed variant: the message body passes as a stream instead of being held whole in
        /// memory, while MaxReceivedMessageSize still caps the total bytes at Int32.MaxValue.
        /// </summary>
        public static NetTcpBinding CreateTcpBindingForStreaming()
        {
            NetTcpBinding tcpBinding = new NetTcpBinding(SecurityMode.Transport);
            tcpBinding.Security.Transport.ClientCredentialType = TcpClientCredentialType.Windows;
            tcpBinding.ReceiveTimeout = new TimeSpan(24, 0, 0);               // 24 x 60 x 60 x 10000000
            tcpBinding.OpenTimeout = new TimeSpan(0, 10, 0);                  // 10 minutes
            tcpBinding.SendTimeout = new TimeSpan(24, 0, 0);                  // 24 x 60 x 60 x 10000000
            tcpBinding.MaxBufferPoolSize = Int32.MaxValue;                    // 2 GB
            tcpBinding.MaxReceivedMessageSize = Int32.MaxValue;               // 2 GB
            tcpBinding.MaxBufferSize = Int32.MaxValue;
            tcpBinding.TransferMode = TransferMode.Streamed;
            return tcpBinding;
        }
        /// <summary>
        /// Raises MaxItemsInObjectGraph to Int32.MaxValue on every operation that uses the data
        /// contract serializer, so large object graphs are not rejected by the serializer's default
        /// limit. Operations without that behavior are left untouched.
        /// </summary>
        public static void AdjustProxySettings(ref QUANODORConfigProxy proxy)
        {
            foreach (OperationDescription operation in proxy.Endpoint.Contract.Operations)
            {
                var dataContractBehavior = operation.Behaviors.Find<DataContractSerializerOperationBehavior>();
                if (dataContractBehavior != null)
                {
                    dataContractBehavior.MaxItemsInObjectGraph = Int32.MaxValue;
                }
            }
        }
    }
}
