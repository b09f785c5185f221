using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Galtarix.QUANODOR.Global;

namespace Galtarix.QUANODOR.ConfigInterface
{
    /// <summary>
    /// WCF contract for configuring the server; every operation declares ServerExceptions as its
    /// fault contract, so server-side failures reach the client as that typed fault rather than a
    /// generic one, provided the service throws them as FaultException of that type.
    /// </summary>
    [ServiceContract]
    public interface IKSMSConfiguration
    {
        #region General

        /// <summary>
        /// Returns a bool, but a rejected call surfaces as a fault or security exception on the
        /// channel, so a client should treat exceptions as the failure path, not only false.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(Galtarix.QUANODOR.ServerExceptions))]
        bool PingWithCredentials();

        /// <summary>
        /// Get the status of the search server
        /// </summary>
        /// <returns>Running, Stopped</returns>
        [FaultContract(typeof(Galtarix.QUANODOR.ServerExceptions))]
        [OperationContract]
        eKSSStatus GetSearchServerStatus();
        /// <summary>
        /// Get the type of the instance: standalone, cluster node ... 
        /// </summary>
        /// <returns></returns>
        [OperationContract]
        [FaultContract(typeof(Galtarix.QUANODOR.ServerExceptions))]
        Galtarix.QUANODOR.Global.eInstanceType GetSearchServerType();

        #endregion

        #region Database configuration

        /// <summary>
        /// Get a list of available database
        /// </summary>
        /// <returns></returns>
        [OperationContract]
        [FaultContract(typeof(Galtarix.QUANODOR.ServerExceptions))]
        List<string> GetAvailableDatabases();

        /// <summary>
        /// Add a database to the system. To finalize the process you need to configure the database
        /// </summary>
        /// <returns></returns>
        [FaultContract(typeof(Galtarix.QUANODOR.ServerExceptions))]
        [OperationContract]
        bool AddDatabase(string databaseName, eDatabaseType databaseType);

        /// <summary>
        /// Remove a database from the system
        /// </summary>
        /// <returns></returns>
        [OperationContract]
        [FaultContract(typeof(Galtarix.QUANODOR.ServerExceptions))]
        bool RemoveDatabase(string databaseName);

        /// <summary>
        /// Removes all database
        /// </summary>
        /// <returns></returns>
        [FaultContract(typeof(Galtarix.QUANODOR.ServerExceptions))]
        [OperationContract]
        bool RemoveAllDatabases();

        /// <summary>
        /// Renames a database
        /// </summary>
        /// <param name="oldName">the current name of the database</param>
        /// <param name="newName">the new name of the database</param>
        /// <returns></returns>
        [FaultContract(typeof(Galtarix.QUANODOR.ServerExceptions))]
        [OperationContract]
        bool RenameDatabase(string oldName, string newName);

        /// <summary>
        /// Get properties on of database
        /// </summary>
        /// <param name="databaseName"></param>
        /// <returns></returns>
        [OperationContract]
        [FaultContract(typeof(Galtarix.QUANODOR.ServerExceptions))]
        DatabaseProperties GetDatabaseProperties(string databaseName);

        /// <summary>
        /// One-way in meaning but not declared IsOneWay, so the client still waits for the reply
        /// and receives any fault.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(Galtarix.QUANODOR.ServerExceptions))]
        void DatabaseIsActive(string databaseName, bool isActive);

        /// <summary>
        /// Set database to load on demand 
        /// </summary>
        /// <param name="databaseName">Database to which the settings apply</param>
        /// <param name="load">Wether the database needs to be load on demand or not</param>
        /// <param name="time">Idle time until unloading the database</param>
        [FaultContract(typeof(Galtarix.QUANODOR.ServerExceptions))]
        [OperationContract]
        void LoadOnDemand(string databaseName, bool load, TimeSpan time);

        /// <summary>
        /// Unload database immediately
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(Galtarix.QUANODOR.ServerExceptions))]
        void UnloadDatabae(string databaseName);

        #endregion

        #region Database update configuration

        /// <summary>
        /// The stored procedure name travels beside the update settings; callers pass it even when
        /// the chosen update mode may not use it.
        /// </summary>
        [FaultContract(typeof(Galtarix.QUANODOR.ServerExceptions))]
        [OperationContract]
        void AutomaticUpdate(string databaseName, Galtarix.QUANODOR.Global.AutomaticUpdate automaticUpdate, string storedProcedureUsed);

        /// <summary>
        /// Controls whether a failed import leaves the database marked in error rather than
        /// returning it to its previous status.
        /// </summary>
        [FaultContract(typeof(Galtarix.QUANODOR.ServerExceptions))]
        [OperationContract]
        void GoInErrorStateWhenImportFails(string databaseName, bool goInErrorState);

        /// <summary>
        /// use only if you know what you are doing. If the database status is wrong due to an unexpected behavior, you can try to reset the database to a proper status. 
        /// </summary>
        /// <param name="databaseName"></param>
        /// <param name="type"></param>
        [FaultContract(typeof(Galtarix.QUANODOR.ServerExceptions))]
        [OperationContract]
        void ForceChangeDatabaseStatus(Guid masterGuid, string databaseName, eDatabaseConfigurationStatus type);

        /// <summary>
        /// The password crosses the wire as clear text, so this contract depends on the binding's
        /// transport or message security to protect it. The master GUID must accompany the call, as
        /// in the forced status change.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(Galtarix.QUANODOR.ServerExceptions))]
        void ForceOverwriteSQLPasswortToGivenDatabase(Guid masterGuid, string databaseName, string cleartextPassword);

        #endregion

        #region Database Import

        /// <param name="databaseName"></param>
        /// <param name="numberOfLines"></param>
        /// <param name="databaseProperties">Needed for SP, Tables and Views to know which Frontends are checked</param>
        [OperationContract]
        [FaultContract(typeof(Galtarix.QUANODOR.ServerExceptions))]
        List<List<string>> GetFirstLines(string databaseName, int numberOfLines, DatabaseProperties databaseProperties);

        /// <summary>
        /// Starts an import described by the properties; progress is then polled through
        /// RecordsOnImport and GetDatabaseStatus, and CancelImport stops it.
        /// </summary>
        [FaultContract(typeof(Galtarix.QUANODOR.ServerExceptions))]
        [OperationContract]
        void ImportDatabase(DatabaseProperties databaseProperties);

        /// <summary>
        /// Both counts come back through out parameters, which WCF returns in the reply message.
        /// For example, 2500 of 10000 gives 25 percent progress.
        /// </summary>
        [FaultContract(typeof(Galtarix.QUANODOR.ServerExceptions))]
        [OperationContract]
        void RecordsOnImport(string databaseName, out long currentlyImportedRecords, out long totalNumberRecords);

        /// <summary>
        /// Poll this after ImportDatabase to see when the import finishes or fails.
        /// </summary>
        [FaultContract(typeof(Galtarix.QUANODOR.ServerExceptions))]
        [OperationContract]
        eDatabaseConfigurationStatus GetDatabaseStatus(string databaseName);

        /// <summary>
        /// Cancels by database name, so it applies to whichever import is running for that name.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(Galtarix.QUANODOR.ServerExceptions))]
        void CancelImport(string databaseName);

        /// <summary>
        /// Returns the type fixed when the database was added through AddDatabase.
        /// </summary>
        [FaultContract(typeof(Galtarix.QUANODOR.ServerExceptions))]
        [OperationContract]
        eDatabaseType GetDatabaseType(string databaseName);

        #endregion


        /// <summary>
        /// Gets a list of relational databases on in network
        /// </summary>
        /// <param name="relationalDatabaseType"></param>
        /// <returns></returns>
        [FaultContract(typeof(Galtarix.QUANODOR.ServerExceptions))]
        [OperationContract]
        List<string> GetRelationalDatabaseServersInNetwork(eRelationalServerType relationalDatabaseType);

        /// <summary>
        /// Gets a list of databases from a specific relational database server via connection string
        /// </summary>
        /// <param name="connectionObject"></param>
        /// <returns></returns>
        [FaultContract(typeof(Galtarix.QUANODOR.ServerExceptions))]
        [OperationContract]
        List<string> GetListOfDatabasesFromRelationalDatabaseServer(RelationalConnectionObject connectionObject);

        /// <summary>
        /// Get a list of tables and views and stored procedures (differentiated by the type) from a specific relational database via connection string
        /// </summary>
        /// <param name="connectionObject"></param>
        /// <returns></returns>
        [FaultContract(typeof(Galtarix.QUANODOR.ServerExceptions))]
        [OperationContract]
        List<string> GetTablesAndViewsAndStoredProcedureFromRelationalDatabase(RelationalConnectionObject connectionObject);

        /// <summary>
        /// Get a list of Stored Procedures from relational database via connection string
        /// </summary>
        /// <param name="connectionObject"></param>
        /// <returns></returns>
        [OperationContract]
        [FaultContract(typeof(Galtarix.QUANODOR.ServerExceptions))]
        List<string> GetOnlyStoredProcedureFromRelationalDatabase(RelationalConnectionObject connectionObject);

        /// <summary>
        /// To preview a row in a stored procedure we need to exceute it
        /// </summary>
        /// <param name="connectionObject"></param>
        /// <returns></returns>
        [OperationContract]
        [FaultContract(typeof(Galtarix.QUANODOR.ServerExceptions))]
        List<List<string>> GetPreviewFromRelationalDatabase(RelationalConnectionObject connectionObject);

        #region Log

        /// <summary>
        /// Returns only recent messages, not the whole log.
        /// </summary>
        [FaultContract(typeof(Galtarix.QUANODOR.ServerExceptions))]
        [OperationContract]
        List<string> GetRecentLogMessages();

        /// <summary>
        /// Same as GetRecentLogMessages but restricted to error entries.
        /// </summary>
        [FaultContract(typeof(Galtarix.QUANODOR.ServerExceptions))]
        [OperationContract]
        List<string> GetRecentErrorLogMessages();

        /// <summary>
        /// Both counters come back in one round trip through out parameters; ResetErrorCounters
        /// sets them back.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(Galtarix.QUANODOR.ServerExceptions))]
        void GetErrorCounters(out int WarningCounter, out int ErrorCounter);

        /// <summary>
        /// Affects only the counters returned by GetErrorCounters, not the stored log messages.
        /// </summary>
        [FaultContract(typeof(Galtarix.QUANODOR.ServerExceptions))]
        [OperationContract]
        void ResetErrorCounters();

        #endregion

        #region Cluster

        /// <summary>
        /// Lists the nodes known to this instance; on a standalone instance the list may hold only
        /// itself or nothing.
        /// </summary>
        [FaultContract(typeof(Galtarix.QUANODOR.ServerExceptions))]
        [OperationContract]
        List<ClusterNode> GetClusterNodes();

        /// <summary>
        /// Add a cluster node to the current cluster (also a stand alone) instance. 
        /// This will turn the current instance to a cluster node. If the current instance contains databases, 
        /// the cluster node will automatically turn into a master node.
        /// </summary>
        /// <param name="node">the server instance to add</param>
        /// <returns>GUID of the node in the future or, if generated, the current one</returns>
        [FaultContract(typeof(Galtarix.QUANODOR.ServerExceptions))]
        [OperationContract]
        Guid AddNewNode(ClusterNode node);

        /// <summary>
        /// Nodes are identified by the GUID that AddNewNode returned.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(Galtarix.QUANODOR.ServerExceptions))]
        void DeleteNode(Guid identifier);

        /// <summary>
        /// Port a Cluster to a Standalone
        /// </summary>
        [FaultContract(typeof(Galtarix.QUANODOR.ServerExceptions))]
        [OperationContract]
        void PortClusterNodeToStandalone();

        /// <summary>
        /// Revision number of the named database, which lets nodes compare how current their copies
        /// are.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(Galtarix.QUANODOR.ServerExceptions))]
        int GetRevisionToDatabase(string database);

        /// <summary>
        /// Pushes a full node list to this instance, so each node shares the same view of the
        /// cluster.
        /// </summary>
        [FaultContract(typeof(Galtarix.QUANODOR.ServerExceptions))]
        [OperationContract]
        void ShareClusterNodes(List<ClusterNode> nodes);

        /// <summary>
        /// Moves the master role to the node with this GUID; it should be one of the nodes returned
        /// by GetClusterNodes.
        /// </summary>
        [FaultContract(typeof(Galtarix.QUANODOR.ServerExceptions))]
        [OperationContract]
        void SetMasterNode(Guid newMasterGuid);
        #endregion
    }
}
