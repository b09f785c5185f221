/*
 * Data contract naming one database to export and whether the export is full, serialized in the
 * listed order.
 */
using System.Runtime.Serialization;
using System.ServiceModel;
using Galtarix.QUANODOR.Global;

namespace Galtarix.QUANODOR.ConfigInterface
{
    [DataContract]
    public class ExportDatabaseOptions
    {
        [DataMember(Order = 1)]
        public string DatabaseName{ get; set; }
        [DataMember(Order = 2)]
        public bool FullExport { get; set; }
    }
}
