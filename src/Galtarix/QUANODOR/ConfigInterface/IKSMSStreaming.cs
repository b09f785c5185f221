using System.Collections.Generic;
using System.Linq;

using System.ServiceModel;
using System.IO;


namespace Galtarix.QUANODOR.ConfigInterface
{
    /// <summary>
    /// Separate contract for large transfers, so it can run on a streamed binding while
    /// IKSMSConfiguration stays buffered.
    /// </summary>
    [ServiceContract]
    public interface IKSMSStreaming
    {
        /// <param name="message"></param>
        [FaultContract(typeof(Galtarix.QUANODOR.ServerExceptions))]
        [OperationContract]
        void UploadFileToServer(FileUploadMessage message);

        /// <summary>
        /// Import the databases from the provided file stream
        /// </summary>
        /// <param name="message"></param>
        [FaultContract(typeof(Galtarix.QUANODOR.ServerExceptions))]
        [OperationContract]
        void ImportDatabasesFromStream(FileImportDatabaseMessage message);

        /// <param name="settings"></param>
        /// <param name="password">unzipped the contents it needs to be encrypted using this password</param>
        /// <returns></returns>
        [OperationContract]
        [FaultContract(typeof(Galtarix.QUANODOR.ServerExceptions))]
        Stream ExportDatabases(List<ExportDatabaseOptions> settings, string password);



    }
}
