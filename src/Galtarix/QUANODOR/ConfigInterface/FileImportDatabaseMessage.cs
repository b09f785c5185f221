/*
 * WCF message contract for a database import upload. The file travels as the body, while the
 * per-database import settings, a password string and the master identifier travel as headers.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.IO;

namespace Galtarix.QUANODOR.ConfigInterface
{
    #region Message Contracts

    [MessageContract]
    public class FileImportDatabaseMessage
    {
        /// <summary>
        /// When a Stream is the body member, it must be the only one, so every other value has to
        /// be a header.
        /// </summary>
        [MessageBodyMember]
        public Stream FileStream;

        [MessageHeader]
        public List<ImportDatabaseSettings> DatabaseSettings
        {
            get;
            set;
        }

        [MessageHeader]
        public string Password
        {
            get;
            set;
        }

        [MessageHeader]
        public Guid MasterIdentifier
        {
            get;
            set;
        }
        

        public FileImportDatabaseMessage()
        {
            DatabaseSettings = new List<ImportDatabaseSettings>();
            Password      = string.Empty;
            FileStream = null;
            MasterIdentifier = new Guid();
        }
    }

    #endregion
}
