// Stand-in for the Search and Matching Server's services (see Program.cs): an in-memory store of
// databases, cluster nodes, log lines, error counters and uploaded files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Xml;
using Galtarix.QUANODOR;
using Galtarix.QUANODOR.ConfigInterface;
using Galtarix.QUANODOR.Global;

namespace QUANODORServer
{
    class Database
    {
        public eDatabaseType Type;
        public eDatabaseConfigurationStatus Status;
        public bool IsActive;
        public int Revision;
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single)]
    class QUANODORService : IKSMSConfiguration, IKSMSStreaming
    {
        Dictionary<string, Database> m_Databases = new Dictionary<string, Database>();
        List<ClusterNode> m_Nodes = new List<ClusterNode>();
        List<string> m_Log = new List<string>();
        List<string> m_ErrorLog = new List<string>();
        int m_Warnings;
        int m_Errors;
        Dictionary<string, byte[]> m_UploadedFiles = new Dictionary<string, byte[]>();

        void Log(string message)
        {
            m_Log.Add(message);
            Console.WriteLine(message);
        }

        void Warn(string message)
        {
            m_Warnings++;
            Log("Warning: " + message);
        }

        FaultException<ServerExceptions> Fail(string message)
        {
            m_Errors++;
            m_ErrorLog.Add(message);
            Log("Error: " + message);
            return new FaultException<ServerExceptions>(new ServerExceptions(), message);
        }

        Database Find(string databaseName)
        {
            Database database;
            if (databaseName == null || !m_Databases.TryGetValue(databaseName, out database))
                throw Fail("Unknown database " + databaseName);
            return database;
        }

        public bool PingWithCredentials() { return true; }

        public eKSSStatus GetSearchServerStatus() { return eKSSStatus.RUNNING; }

        public eInstanceType GetSearchServerType()
        {
            return m_Nodes.Count > 0 ? eInstanceType.eITClusterNode : eInstanceType.eITStandalone;
        }

        public List<string> GetAvailableDatabases() { return m_Databases.Keys.ToList(); }

        public bool AddDatabase(string databaseName, eDatabaseType databaseType)
        {
            if (string.IsNullOrEmpty(databaseName) || m_Databases.ContainsKey(databaseName))
                return false;
            m_Databases[databaseName] = new Database { Type = databaseType };
            Log("Database " + databaseName + " added");
            return true;
        }

        public bool RemoveDatabase(string databaseName)
        {
            bool removed = databaseName != null && m_Databases.Remove(databaseName);
            if (removed)
                Log("Database " + databaseName + " removed");
            return removed;
        }

        public bool RemoveAllDatabases()
        {
            m_Databases.Clear();
            Log("All databases removed");
            return true;
        }

        public bool RenameDatabase(string oldName, string newName)
        {
            if (string.IsNullOrEmpty(newName) || m_Databases.ContainsKey(newName))
                return false;
            Database database = Find(oldName);
            m_Databases.Remove(oldName);
            m_Databases[newName] = database;
            Log("Database " + oldName + " renamed to " + newName);
            return true;
        }

        public DatabaseProperties GetDatabaseProperties(string databaseName)
        {
            Find(databaseName);
            return new DatabaseProperties();
        }

        public void DatabaseIsActive(string databaseName, bool isActive)
        {
            Find(databaseName).IsActive = isActive;
            Log("Database " + databaseName + (isActive ? " activated" : " deactivated"));
        }

        public void LoadOnDemand(string databaseName, bool load, TimeSpan time)
        {
            Find(databaseName);
            Log(string.Format("Database {0} load on demand {1}, idle time {2}", databaseName, load, time));
        }

        public void UnloadDatabae(string databaseName)
        {
            Find(databaseName);
            Log("Database " + databaseName + " unloaded");
        }

        public void AutomaticUpdate(string databaseName, AutomaticUpdate automaticUpdate, string storedProcedureUsed)
        {
            Find(databaseName);
            Log("Automatic update set for database " + databaseName);
        }

        public void GoInErrorStateWhenImportFails(string databaseName, bool goInErrorState)
        {
            Find(databaseName);
            Log("Database " + databaseName + " goes in error state when an import fails: " + goInErrorState);
        }

        public void ForceChangeDatabaseStatus(Guid masterGuid, string databaseName, eDatabaseConfigurationStatus type)
        {
            Find(databaseName).Status = type;
            Log("Database " + databaseName + " status forced to " + type);
        }

        public void ForceOverwriteSQLPasswortToGivenDatabase(Guid masterGuid, string databaseName, string cleartextPassword)
        {
            Find(databaseName);
            Log("SQL password of database " + databaseName + " overwritten");
        }

        public List<List<string>> GetFirstLines(string databaseName, int numberOfLines, DatabaseProperties databaseProperties)
        {
            Find(databaseName);
            return new List<List<string>>();
        }

        public void ImportDatabase(DatabaseProperties databaseProperties)
        {
            Warn("No relational source to import from");
        }

        public void RecordsOnImport(string databaseName, out long currentlyImportedRecords, out long totalNumberRecords)
        {
            Find(databaseName);
            currentlyImportedRecords = 0;
            totalNumberRecords = 0;
        }

        public eDatabaseConfigurationStatus GetDatabaseStatus(string databaseName) { return Find(databaseName).Status; }

        public void CancelImport(string databaseName)
        {
            Find(databaseName);
            Log("Import of database " + databaseName + " canceled");
        }

        public eDatabaseType GetDatabaseType(string databaseName) { return Find(databaseName).Type; }

        // No relational database servers are reachable from the stand-in.
        public List<string> GetRelationalDatabaseServersInNetwork(eRelationalServerType relationalDatabaseType) { return new List<string>(); }

        public List<string> GetListOfDatabasesFromRelationalDatabaseServer(RelationalConnectionObject connectionObject) { return new List<string>(); }

        public List<string> GetTablesAndViewsAndStoredProcedureFromRelationalDatabase(RelationalConnectionObject connectionObject) { return new List<string>(); }

        public List<string> GetOnlyStoredProcedureFromRelationalDatabase(RelationalConnectionObject connectionObject) { return new List<string>(); }

        public List<List<string>> GetPreviewFromRelationalDatabase(RelationalConnectionObject connectionObject) { return new List<List<string>>(); }

        public List<string> GetRecentLogMessages() { return m_Log.ToList(); }

        public List<string> GetRecentErrorLogMessages() { return m_ErrorLog.ToList(); }

        public void GetErrorCounters(out int WarningCounter, out int ErrorCounter)
        {
            WarningCounter = m_Warnings;
            ErrorCounter = m_Errors;
        }

        public void ResetErrorCounters()
        {
            m_Warnings = 0;
            m_Errors = 0;
        }

        public List<ClusterNode> GetClusterNodes() { return m_Nodes; }

        public Guid AddNewNode(ClusterNode node)
        {
            if (node.NodeIdentifier == Guid.Empty)
                node.NodeIdentifier = Guid.NewGuid();
            m_Nodes.Add(node);
            Log("Node " + node + " added");
            return node.NodeIdentifier;
        }

        public void DeleteNode(Guid identifier)
        {
            m_Nodes.RemoveAll(o => o.NodeIdentifier == identifier);
        }

        public void PortClusterNodeToStandalone()
        {
            m_Nodes.Clear();
            Log("Instance is standalone");
        }

        public int GetRevisionToDatabase(string database) { return Find(database).Revision; }

        public void ShareClusterNodes(List<ClusterNode> nodes) { m_Nodes = nodes; }

        public void SetMasterNode(Guid newMasterGuid)
        {
            foreach (ClusterNode node in m_Nodes)
                node.MasterIdentifier = newMasterGuid;
        }

        public void UploadFileToServer(FileUploadMessage message)
        {
            MemoryStream content = new MemoryStream();
            message.FileStream.CopyTo(content);
            m_UploadedFiles[message.Filename] = content.ToArray();
            Log(string.Format("File {0} ({1} bytes) uploaded for database {2}", message.Filename, content.Length, message.DatabaseName));
        }

        public void ImportDatabasesFromStream(FileImportDatabaseMessage message)
        {
            List<DatabaseImportExportSettings> settings = DatabaseImportExportSettings.ReadContentFileAndSettings(
                message.FileStream, Path.GetTempPath(), message.DatabaseSettings, DatabaseImportExportSettings.VersionNumber);
            foreach (DatabaseImportExportSettings setting in settings)
            {
                if (m_Databases.ContainsKey(setting.DatabaseName) && !setting.OverwriteExisting)
                {
                    Warn("Database " + setting.DatabaseName + " exists and is not overwritten");
                    continue;
                }
                m_Databases[setting.DatabaseName] = new Database { Type = setting.DatabaseType, IsActive = setting.ActiveAfterImport, Revision = setting.DatabaseRevisionNumber };
                Log("Database " + setting.DatabaseName + " imported");
            }
        }

        public Stream ExportDatabases(List<ExportDatabaseOptions> settings, string password)
        {
            MemoryStream content = new MemoryStream();
            using (XmlWriter writer = XmlWriter.Create(content, new XmlWriterSettings { Indent = true }))
            {
                writer.WriteStartElement("Content");
                writer.WriteElementString("Version", DatabaseImportExportSettings.VersionNumber.ToString());
                foreach (ExportDatabaseOptions option in settings)
                {
                    Database database = Find(option.DatabaseName);
                    writer.WriteStartElement("Database");
                    writer.WriteElementString("DatabaseName", option.DatabaseName);
                    writer.WriteElementString("DatabaseFolder", option.DatabaseName);
                    writer.WriteElementString("FullExport", option.FullExport ? "true" : "false");
                    writer.WriteElementString("DatabaseType", ((int)database.Type).ToString());
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            content.Position = 0;
            return content;
        }
    }
}
