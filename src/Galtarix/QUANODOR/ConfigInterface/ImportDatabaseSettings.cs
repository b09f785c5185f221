/*
 * Data contract holding one database's import choices, matched by exact DatabaseName against
 * entries read from an export manifest. The constructor gives an empty name, revision 0 and every
 * flag false.
 */
using System.Runtime.Serialization;
using System.ServiceModel;
using Galtarix.QUANODOR.Global;

namespace Galtarix.QUANODOR.ConfigInterface
{
    [DataContract]
    public class ImportDatabaseSettings
    {
        /// <summary>
        /// These defaults apply only to instances built in code, because the data contract
        /// serializer does not run constructors.
        /// </summary>
        public ImportDatabaseSettings()
        {
            DatabaseName = string.Empty;
            OverwriteExistingDatabase = false;
            DatabaseIsActiveAfterImport = false;
            DatabaseRevisionNumber = 0;
            ForceImport = false;
        }

        [DataMember(Order=1)]
        public string DatabaseName{ get; set; }

        [DataMember(Order=2)]
        public bool OverwriteExistingDatabase { get; set; }

        [DataMember(Order=3)]
        public bool DatabaseIsActiveAfterImport { get; set; }

        [DataMember(Order=4)]
        public int DatabaseRevisionNumber { get; set; }

        [DataMember(Order = 5)]
        public bool ForceImport { get; set; }
    }
}
