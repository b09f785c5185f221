/*
 * Forwards every IKSMSConfiguration operation unchanged to a WCF channel built from the binding
 * and endpoint address given at construction, so callers use the same interface the remote service
 * exposes. No method adds validation, caching or error handling: arguments go straight to Channel,
 * and return values, out parameters and any exception raised by the channel come straight back to
 * the caller. The operations cover server status, the database lifecycle from adding through
 * importing to removal, browsing of relational sources, log messages and counters, and cluster
 * node management. The only state is the channel held by the ClientBase base class, which every
 * call on one proxy instance shares until the proxy is closed or faults.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Galtarix.QUANODOR.Global;

namespace Galtarix.QUANODOR.ConfigInterface
{
    /// <summary>
    /// WCF proxy used to communicate with the QUANODOR Configuration Console.
    /// The proxy can be used to change the configuration of databases.
    /// As it inherits from ClientBase it is a thin layer used to communicate with an endpoint.
    /// </summary>
    public class QUANODORConfigProxy : ClientBase<IKSMSConfiguration>, IKSMSConfiguration
    {
        /// <summary>
        /// The binding fixes transport and security and the address picks the target endpoint;
        /// ClientBase creates and opens the channel when it is first used or when Open is called,
        /// not here.
        /// </summary>
        public QUANODORConfigProxy(Binding binding, EndpointAddress address)
            : base(binding, address)
        {

        }

        #region IKSMSConfiguration Members

        /// <summary>
        /// Returns the bool the service reports; a transport failure reaches the caller as an
        /// exception from the channel rather than as false.
        /// </summary>
        public bool PingWithCredentials()
        {
            return Channel.PingWithCredentials();
        }

        public eKSSStatus GetSearchServerStatus()
        {
            return Channel.GetSearchServerStatus();
        }

        public eInstanceType GetSearchServerType()
        {
            return Channel.GetSearchServerType();
        }

        /// <summary>
        /// Each call is a separate round trip with nothing cached, so repeated calls reflect the
        /// server's state at that moment.
        /// </summary>
        public List<string> GetAvailableDatabases()
        {
            return Channel.GetAvailableDatabases();
        }

        public bool AddDatabase(string databaseName, eDatabaseType databaseType)
        {
            return Channel.AddDatabase(databaseName, databaseType);
        }

        public bool RemoveDatabase(string databaseName)
        {
            return Channel.RemoveDatabase(databaseName);
        }

        public bool RemoveAllDatabases()
        {
            return Channel.RemoveAllDatabases();
        }

        public bool RenameDatabase(string oldName, string newName)
        {
            return Channel.RenameDatabase(oldName, newName);
        }

        public DatabaseProperties GetDatabaseProperties(string databaseName)
        {
            return Channel.GetDatabaseProperties(databaseName);
        }

        /// <summary>
        /// Returns once the channel call returns; the proxy adds no result or acknowledgement of
        /// its own.
        /// </summary>
        public void DatabaseIsActive(string databaseName, bool isActive)
        {
            Channel.DatabaseIsActive(databaseName, isActive);
        }

        /// <summary>
        /// The TimeSpan is serialized and passed as given; the proxy does not check whether it is
        /// zero or negative.
        /// </summary>
        public void LoadOnDemand(string databaseName, bool load, TimeSpan time)
        {
            Channel.LoadOnDemand(databaseName, load, time);
        }

        public void UnloadDatabae(string databaseName)
        {
            Channel.UnloadDatabae(databaseName);
        }

        /// <summary>
        /// Qualified from the global namespace so the parameter binds to the type in
        /// Galtarix.QUANODOR.Global, whatever else named AutomaticUpdate is in scope here.
        /// </summary>
        public void AutomaticUpdate(string databaseName, global::Galtarix.QUANODOR.Global.AutomaticUpdate automaticUpdate, string storedProcedureUsed)
        {
            Channel.AutomaticUpdate(databaseName, automaticUpdate, storedProcedureUsed);
        }

        public void GoInErrorStateWhenImportFails(string databaseName, bool goInErrorState)
        {
            Channel.GoInErrorStateWhenImportFails(databaseName, goInErrorState);
        }

        /// <summary>
        /// numberOfLines and the properties go through unchecked, so any limit on the row count is
        /// enforced only by the service.
        /// </summary>
        public List<List<string>> GetFirstLines(string databaseName, int numberOfLines, DatabaseProperties databaseProperties)
        {
            return Channel.GetFirstLines(databaseName, numberOfLines, databaseProperties);
        }

        public void ImportDatabase(DatabaseProperties databaseProperties)
        {
            Channel.ImportDatabase(databaseProperties);
        }

        /// <summary>
        /// Both out values come from the service reply and are assigned only when the call returns
        /// normally; if the channel throws, the caller receives no counts.
        /// </summary>
        public void RecordsOnImport(string databaseName, out long currentlyImportedRecords, out long totalNumberRecords)
        {
            Channel.RecordsOnImport(databaseName, out currentlyImportedRecords, out totalNumberRecords);
        }

        public eDatabaseConfigurationStatus GetDatabaseStatus(string databaseName)
        {
            return Channel.GetDatabaseStatus(databaseName);
        }

        public void CancelImport(string databaseName)
        {
            Channel.CancelImport(databaseName);
        }

        public eDatabaseType GetDatabaseType(string databaseName)
        {
            return Channel.GetDatabaseType(databaseName);
        }

        public List<string> GetRelationalDatabaseServersInNetwork(eRelationalServerType relationalDatabaseType)
        {
            return Channel.GetRelationalDatabaseServersInNetwork(relationalDatabaseType);
        }

        public List<string> GetListOfDatabasesFromRelationalDatabaseServer(RelationalConnectionObject connectionObject)
        {
            return Channel.GetListOfDatabasesFromRelationalDatabaseServer(connectionObject);
        }

        public List<string> GetTablesAndViewsAndStoredProcedureFromRelationalDatabase(RelationalConnectionObject connectionObject)
        {
            return Channel.GetTablesAndViewsAndStoredProcedureFromRelationalDatabase(connectionObject);
        }

        public List<string> GetOnlyStoredProcedureFromRelationalDatabase(RelationalConnectionObject connectionObject)
        {
            return Channel.GetOnlyStoredProcedureFromRelationalDatabase(connectionObject);
        }

        public List<List<string>> GetPreviewFromRelationalDatabase(RelationalConnectionObject connectionObject)
        {
            return Channel.GetPreviewFromRelationalDatabase(connectionObject);
        }

        public List<string> GetRecentLogMessages()
        {
            return Channel.GetRecentLogMessages();
        }

        public List<string> GetRecentErrorLogMessages()
        {
            return Channel.GetRecentErrorLogMessages();
        }

        /// <summary>
        /// The counters are read, not cleared, so they keep growing until ResetErrorCounters is
        /// called.
        /// </summary>
        public void GetErrorCounters(out int WarningCounter, out int ErrorCounter)
        {
            Channel.GetErrorCounters(out WarningCounter, out ErrorCounter);
        }

        public void ResetErrorCounters()
        {
            Channel.ResetErrorCounters();
        }

        /// <summary>
        /// The returned Guid is produced by the service; this proxy generates no identifiers.
        /// </summary>
        public Guid AddNewNode(ClusterNode node)
        {
            return Channel.AddNewNode(node);
        }

        public void DeleteNode(Guid identifier)
        {
            Channel.DeleteNode(identifier);
        }

        public int GetRevisionToDatabase(string database)
        {
            return Channel.GetRevisionToDatabase(database);
        }

        public List<ClusterNode> GetClusterNodes()
        {
            return Channel.GetClusterNodes();
        }

        public void PortClusterNodeToStandalone()
        {
            Channel.PortClusterNodeToStandalone();
        }

        public void ShareClusterNodes(List<ClusterNode> nodes)
        {
            Channel.ShareClusterNodes(nodes);
        }

        /// <summary>
        /// masterGuid is passed through unchanged; the proxy does not check it against
        /// GetClusterNodes.
        /// </summary>
        public void ForceChangeDatabaseStatus(Guid masterGuid, string databaseName, eDatabaseConfigurationStatus type)
        {
            Channel.ForceChangeDatabaseStatus(masterGuid, databaseName, type);
        }

        /// <summary>
        /// The password string is sent exactly as received, with no encoding added by the proxy, so
        /// how it is carried depends on the binding's security settings.
        /// </summary>
        public void ForceOverwriteSQLPasswortToGivenDatabase(Guid masterGuid, string databaseName, string cleartextPassword)
        {
            Channel.ForceOverwriteSQLPasswortToGivenDatabase(masterGuid, databaseName, cleartextPassword);
        }

        /// <summary>
        /// Like the other forwarding calls, it returns as soon as the channel call returns.
        /// </summary>
        public void SetMasterNode(Guid newMasterGuid)
        {
            Channel.SetMasterNode(newMasterGuid);
        }

        #endregion
    }
}
