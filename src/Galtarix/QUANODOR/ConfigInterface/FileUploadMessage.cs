/*
 * Message contract for uploading one file: the stream is the body, and the file name and database
 * name are headers set only through the constructor.
 */
using System.IO;

using System.ServiceModel;

namespace Galtarix.QUANODOR.ConfigInterface
{
    #region Message Contracts

    [MessageContract]
    public class FileUploadMessage
    {
        [MessageBodyMember]
        public Stream FileStream;

        [MessageHeader]
        public string Filename
        {
            get;
            private set;
        }

        [MessageHeader]
        public string DatabaseName
        {
            get;
            private set;
        }


        public FileUploadMessage(string fileName, string databaseName)
        {
            Filename = fileName;
            DatabaseName = databaseName;
        }

        /// <summary>
        /// The parameterless constructor leaves the stream and both headers null.
        /// </summary>
        public FileUploadMessage()
        {
        }
    }
    #endregion
}
