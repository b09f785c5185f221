namespace Galtarix.QUANODOR.Global
{
    public enum eClusterNodeStatus { NOT_USED }

    public enum eDatabaseType { NORMAL }

    /// <summary>
    /// The type of an instance: standalone, cluster node ...
    /// </summary>
    public enum eInstanceType { eITmScore, eITStandalone, eITClusterNode }

    /// <summary>
    /// Status of the search server: Running, Stopped.
    /// </summary>
    public enum eKSSStatus { RUNNING, STOPPED }

    /// <summary>
    /// Status of a database; ERROR marks a database whose import failed.
    /// </summary>
    public enum eDatabaseConfigurationStatus { READY, ERROR }

    public enum eRelationalServerType { SQL_SERVER }
}
