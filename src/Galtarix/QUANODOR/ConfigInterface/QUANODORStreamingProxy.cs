using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Galtarix.QUANODOR.Global;

namespace Galtarix.QUANODOR.ConfigInterface
{
    /// <summary>
    /// WCF proxy used to communicate with the QUANODOR Configuration Console.
    /// The proxy offers a mechanism to transfer files using WCF.
    /// The proxy can also import and export databases using WCF.
    /// 
    /// As it inherits from ClientBase it is a thin layer used to communicate with an endpoint.
    /// </summary>
    public class QUANODORStreamingProxy : ClientBase<IKSMSStreaming>, IKSMSStreaming
    {
        /// <summary>
        /// Binding and address come only from these arguments; no endpoint configuration is read.
        /// </summary>
        public QUANODORStreamingProxy(Binding binding, EndpointAddress address) 
            : base(binding, address)
        {

        }
        #region IKSMSStreaming Members

        public void UploadFileToServer(FileUploadMessage message)
        {
            Channel.UploadFileToServer(message);
        }

        public void ImportDatabasesFromStream(FileImportDatabaseMessage message)
        {
            Channel.ImportDatabasesFromStream(message);
        }

        /// <summary>
        /// The caller owns the returned stream and should read it to the end, then dispose it.
        /// </summary>
        public Stream ExportDatabases(List<ExportDatabaseOptions> settings, string password)
        {
            return Channel.ExportDatabases(settings, password);
        }

        #endregion
    }
}
