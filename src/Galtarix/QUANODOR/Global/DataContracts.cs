/*
 * Declares data contract classes with no members, so they serialize with no data. It also declares
 * an exception type that only passes its message on to System.Exception.
 */
using System.Runtime.Serialization;

namespace Galtarix.QUANODOR.Global
{
    [DataContract]
    public class DatabaseProperties { }

    [DataContract]
    public class AutomaticUpdate { }

    [DataContract]
    public class RelationalConnectionObject { }

    public class QUANODORInternalPurposeException : System.Exception
    {
        public QUANODORInternalPurposeException(string message) : base(message) { }
    }
}

namespace Galtarix.QUANODOR
{
    /// <summary>
    /// Fault detail of every configuration and streaming operation.
    /// </summary>
    [DataContract]
    public class ServerExceptions { }
}
