/*
 * Reads the Content.xml manifest of an extracted database export and turns each Database element
 * into a settings object with name, folder, full-export flag and type. The two public overloads
 * open the manifest either from the extracted folder or from a stream, prohibit DTD processing,
 * and close the reader in every case. The private reader resolves each folder under the extraction
 * folder and refuses any that would land outside it. When import settings are supplied, it keeps
 * only the databases named in them and copies the caller's choices onto each.
 */
using System;
using System.Collections.Generic;
using System.IO;

using System.ServiceModel;
using System.ServiceModel.Channels;

using System.Xml;
using System.Xml.XPath;

using Galtarix.QUANODOR.Global;

namespace Galtarix.QUANODOR.ConfigInterface
{
    public class DatabaseImportExportSettings
    {
        public static int VersionNumber = 1;
        /// <summary>
        /// Name of the manifest, looked up directly inside the extracted folder.
        /// </summary>
        public static string ImportExportContentFilename = "Content.xml";
        

        public string DatabaseName { get; set; }
        public string Folder { get; set; }
        public bool FullExport { get; set; }
        public eDatabaseType DatabaseType { get; set; }
        /// <summary>
        /// This and the next two properties are not in the manifest; they are copied from the
        /// matching ImportDatabaseSettings.
        /// </summary>
        public bool ActiveAfterImport { get; set; }
        public bool OverwriteExisting { get; set; }
        public int DatabaseRevisionNumber { get; set; }


        private static List<DatabaseImportExportSettings> ReadContentFileAndSettings(XmlTextReader reader, string tempExtractedFolder, List<ImportDatabaseSettings> importSettings, int VersionNumber)
        {
            List<DatabaseImportExportSettings> readSettings = new List<DatabaseImportExportSettings>();
            int versionNumber = 0;

            string currentDatabaseName = string.Empty;
            string currentDbFolderName = string.Empty;
            eDatabaseType currentDbType = eDatabaseType.NORMAL;
            bool currentFullExport = false;
            DatabaseImportExportSettings currentSettings = null;
            // True when a ReadElementContent call has already moved the reader to the next node.
            bool consumed = false;
            // The outer loop scans the whole document and reacts only to Version and Database
            // nodes; every other node is passed over by the next Read.
            while (consumed || reader.Read())
            {
                consumed = false;
                switch (reader.Name)
                {
                    case "Version":  // The content of this element determines the type of the container file
                        versionNumber = reader.ReadElementContentAsInt();
                        consumed = true;
                        break;
                    case "Database":
                        // Name, folder and full-export flag are reset for each Database element.
                        // The type is not reset, so an element without DatabaseType keeps the
                        // previous database's value.
                        currentSettings = new DatabaseImportExportSettings();
                        currentDbFolderName = string.Empty;
                        currentDatabaseName = string.Empty;
                        currentFullExport = false;

                        bool quit = false;
                        // The inner loop reads until the next node named Database, normally its
                        // end tag, and stops on it.
                        while (!quit && (consumed || reader.Read()))
                        {
                            consumed = true;
                            switch (reader.Name)
                            {
                                case "DatabaseName":
                                    currentDatabaseName = reader.ReadElementContentAsString();
                                    break;
                                case "DatabaseFolder":
                                    currentDbFolderName = reader.ReadElementContentAsString();
                                    // Path.Combine returns the second part alone when it is
                                    // rooted, so absolute folders and .. segments are both left
                                    // for the check below to judge.
                                    currentDbFolderName = Path.Combine(tempExtractedFolder, currentDbFolderName);
                                    // For example, with base C:\Temp\Exp, a folder of ..\Other
                                    // resolves to C:\Temp\Other\. That does not start with
                                    // C:\Temp\Exp\, so the manifest is rejected.
                                    if (!IsWithinFolder(tempExtractedFolder, currentDbFolderName))
                                    {
                                        string failedLoadContentFileException = string.Format(ConfigInterface_lng.FailedLoadXmlContentFile);
                                        throw new Exception(failedLoadContentFileException);
                                    }
                                    break;
                                case "FullExport":
                                    currentFullExport = reader.ReadElementContentAsBoolean();
                                    break;
                                case "DatabaseType":
                                    // The integer is cast straight to eDatabaseType with no range
                                    // check.
                                    currentDbType = (eDatabaseType)reader.ReadElementContentAsInt();
                                    break;
                                case "Database":
                                    // Stopping leaves the reader on this Database node; clearing
                                    // consumed makes the outer loop Read past it.
                                    quit = true;
                                    consumed = false;
                                    break;
                                default:
                                    consumed = false;
                                    break;
                            }
                        }

                        // The entry is added even when the element had no name or folder, in which
                        // case those stay empty strings.
                        currentSettings.DatabaseName = currentDatabaseName;
                        currentSettings.Folder = currentDbFolderName;
                        currentSettings.FullExport = currentFullExport;
                        currentSettings.DatabaseType = currentDbType;
                        readSettings.Add(currentSettings);

                        break;
                    default:
                        break;
                }
            }

            
            // With no import settings, every read entry is returned as is, in manifest order. With
            // a list, only databases whose name matches one exactly, case included, are kept, so
            // an empty list yields an empty result.
            List<DatabaseImportExportSettings> preparedSettings = new List<DatabaseImportExportSettings>();
            foreach (DatabaseImportExportSettings readSetting in readSettings)
            {
                if(importSettings == null)
                    return readSettings;
                else
                {
                    // Find returns the first match, so a duplicate name in importSettings uses its
                    // first entry.
                    ImportDatabaseSettings importSetting = importSettings.Find(  o => o.DatabaseName == readSetting.DatabaseName);
                    if (importSetting != null)
                    {
                        readSetting.ActiveAfterImport = importSetting.DatabaseIsActiveAfterImport;
                        readSetting.OverwriteExisting = importSetting.OverwriteExistingDatabase;
                        readSetting.DatabaseRevisionNumber = importSetting.DatabaseRevisionNumber;
                        preparedSettings.Add(readSetting);
                    }
                }
            }

            return preparedSettings;
        }

        /// <summary>
        /// Compares full paths after adding a trailing separator to both. A sibling such as
        /// C:\Temp\Exp2 is therefore not taken as inside C:\Temp\Exp, while the base folder itself
        /// counts as inside. Case is ignored.
        /// </summary>
        private static bool IsWithinFolder(string baseFolder, string path)
        {
            string separator = Path.DirectorySeparatorChar.ToString();
            // An empty or null base stands for the current directory.
            string fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            if (!fullBase.EndsWith(separator))
                fullBase += separator;
            string fullPath = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path);
            if (!fullPath.EndsWith(separator))
                fullPath += separator;
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        public static List<DatabaseImportExportSettings> ReadContentFileAndSettings(string tempExtractedFolderName, List<ImportDatabaseSettings> importSettings, int VersionNumber)
        {
            
            string filename = Path.Combine(tempExtractedFolderName, ImportExportContentFilename);
            // A missing manifest fails with the same localized message as a folder outside the
            // extraction folder.
            if( ! File.Exists(filename) )
            {
                string failedLoadContentFileException = string.Format(ConfigInterface_lng.FailedLoadXmlContentFile);
                throw new Exception(failedLoadContentFileException);
            }

            XmlTextReader xmlReaderFromFile = new XmlTextReader(filename);
            // Set before the first Read, so a DOCTYPE in the manifest raises an XmlException
            // instead of being processed.
            xmlReaderFromFile.DtdProcessing = DtdProcessing.Prohibit;

            try
            {
                return ReadContentFileAndSettings(xmlReaderFromFile, tempExtractedFolderName, importSettings, VersionNumber);
            }
            finally
            {
                xmlReaderFromFile.Close();
            }
            
        }

        /// <summary>
        /// tempExtractedFolderName serves here only as the base for resolving and checking each
        /// DatabaseFolder.
        /// </summary>
        public static List<DatabaseImportExportSettings> ReadContentFileAndSettings(Stream xmlStreamFile, string tempExtractedFolderName, List<ImportDatabaseSettings> importSettings, int VersionNumber)
        {
            List<DatabaseImportExportSettings> readSettings = new List<DatabaseImportExportSettings>();

            XmlTextReader xmlReaderFromStream = new XmlTextReader(xmlStreamFile);
            xmlReaderFromStream.DtdProcessing = DtdProcessing.Prohibit;
            
            try
            {
                readSettings = ReadContentFileAndSettings(xmlReaderFromStream, tempExtractedFolderName, importSettings, VersionNumber);
            }
            finally
            {
                xmlReaderFromStream.Close();
            }

            return readSettings;
        }

    }
}
