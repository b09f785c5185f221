/*
 * Tests the ConfigInterface and Global classes in process. It checks that a ClusterNode survives
 * an XML save and load, including its encrypted password, and what happens when the password is
 * not base64. It checks that DatabaseImportExportSettings reads a package's content file, filtered
 * by import settings or not, and refuses a database folder outside the package or a missing
 * content file. It also checks that ConnectionHelper refuses a server name with a space. Plain and
 * Load are shared helpers: Plain gives a password's plaintext, and Load reads one node from XML
 * text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Galtarix.QUANODOR.ConfigInterface;
using Galtarix.QUANODOR.Global;
using Xunit;

namespace Tests
{
    public class ConfigInterfaceTests
    {
        /// <summary>
        /// Decrypts a clone because DecryptMemoryString transforms the array in place. Decrypting
        /// the node's own Password would leave plaintext in the node and spoil every later
        /// comparison.
        /// </summary>
        static byte[] Plain(byte[] memoryForm)
        {
            byte[] copy = (byte[])memoryForm.Clone();
            Encrypter.DecryptMemoryString(ref copy);
            return copy;
        }

        static ClusterNode Load(string xml)
        {
            ClusterNode node = new ClusterNode();
            XmlReader reader = XmlReader.Create(new StringReader(xml));
            // Load starts inside the node: its caller stands on the ClusterNode element.
            reader.MoveToContent();
            node.Load(ref reader);
            return node;
        }

        /// <summary>
        /// Runs with and without indentation, so Load is tested both with whitespace text between
        /// the elements and with none.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ClusterNodeSaveThenLoadGivesTheNodeBack(bool indent)
        {
            ClusterNode saved = new ClusterNode("srv", "inst", 22000, false, "DOMAIN", "admin", "secret");
            Assert.Equal("ClusterNode srv/inst:22000", saved.ToString());
            // A default node must differ from a filled one, otherwise the later equality of saved
            // and loaded would prove nothing.
            Assert.NotEqual(new ClusterNode(), saved);
            // The master identifier is set to the node's own identifier before saving. The loaded
            // node is then expected to print as MasterNode, where the freshly built node printed
            // as ClusterNode.
            saved.MasterIdentifier = saved.NodeIdentifier;
            saved.LoadBalancerIdentifier = Guid.NewGuid();
            StringBuilder xml = new StringBuilder();
            XmlWriter writer = XmlWriter.Create(xml, new XmlWriterSettings { Indent = indent });
            saved.Save(ref writer);
            writer.Flush();
            // Save must not write the password's plaintext bytes as base64.
            Assert.DoesNotContain(Convert.ToBase64String(Plain(saved.Password)), xml.ToString());

            ClusterNode loaded = Load(xml.ToString());
            Assert.Equal("MasterNode srv/inst:22000", loaded.ToString());
            Assert.Equal(saved, loaded);
            // HashSet lookup uses GetHashCode as well as Equals, so equal nodes must also hash
            // alike.
            Assert.Contains(loaded, new HashSet<ClusterNode> { saved });
            Assert.Equal(saved.LoadBalancerIdentifier, loaded.LoadBalancerIdentifier);
            Assert.Equal(new[] { "DOMAIN", "admin" }, new[] { loaded.Domain, loaded.UserName });
            Assert.Equal(Plain(saved.Password), Plain(loaded.Password));
            // StartsWith allows for zero padding to whole 16-byte blocks. When padded as
            // GetEncryptableByteArrayFromString pads, "secret" is 12 UTF-16 bytes padded to 16,
            // which decode with two trailing NUL characters.
            Assert.StartsWith("secret", Encoding.Unicode.GetString(Plain(loaded.Password)));
        }

        [Fact]
        public void ClusterNodeWithAPasswordThatIsNotBase64LoadsAnEmptyPassword()
        {
            // A Password element that is not base64 gives an empty password instead of an
            // exception, and the other elements are still read.
            ClusterNode loaded = Load("<ClusterNode>\n  <Servername>srv</Servername>\n  <Password>not base64!</Password>\n</ClusterNode>");
            Assert.Equal("srv", loaded.ServerName);
            Assert.Empty(loaded.Password);
        }

        /// <summary>
        /// Writes a package folder whose content file lists A as a full export and B as a partial
        /// one. The caller chooses B's folder, so a path leaving the package can be tried. With
        /// indent false, newlines and runs of two spaces are removed, which leaves no whitespace
        /// between elements.
        /// </summary>
        static string Package(string folderOfSecond, bool indent = true)
        {
            string folder = Mono.TempFolder();
            string content = "<Content>\n  <Version>1</Version>\n" +
                "  <Database>\n    <DatabaseName>A</DatabaseName>\n    <DatabaseFolder>A</DatabaseFolder>\n    <FullExport>true</FullExport>\n    <DatabaseType>0</DatabaseType>\n  </Database>\n" +
                "  <Database>\n    <DatabaseName>B</DatabaseName>\n    <DatabaseFolder>" + folderOfSecond + "</DatabaseFolder>\n    <FullExport>false</FullExport>\n    <DatabaseType>0</DatabaseType>\n  </Database>\n" +
                "</Content>\n";
            File.WriteAllText(Path.Combine(folder, DatabaseImportExportSettings.ImportExportContentFilename),
                indent ? content : content.Replace("\n", "").Replace("  ", ""));
            return folder;
        }

        [Fact]
        public void ContentFileIsFilteredByTheImportSettings()
        {
            string folder = Package("B");
            ImportDatabaseSettings onlyB = new ImportDatabaseSettings { DatabaseName = "B", DatabaseIsActiveAfterImport = true, OverwriteExistingDatabase = true, DatabaseRevisionNumber = 4 };
            // Settings for B alone keep only B. Folder is resolved against the package folder,
            // FullExport comes from the content file, and the active, overwrite and revision
            // values come from the settings.
            DatabaseImportExportSettings b = DatabaseImportExportSettings.ReadContentFileAndSettings(folder, new List<ImportDatabaseSettings> { onlyB }, 1).Single();
            Assert.Equal(Path.Combine(folder, "B"), b.Folder);
            Assert.False(b.FullExport);
            Assert.True(b.ActiveAfterImport && b.OverwriteExisting);
            Assert.Equal(4, b.DatabaseRevisionNumber);

            // Null settings keep every database in the order of the content file.
            List<DatabaseImportExportSettings> all = DatabaseImportExportSettings.ReadContentFileAndSettings(folder, null, 1);
            Assert.Equal(new[] { "A", "B" }, all.Select(o => o.DatabaseName));
            Assert.True(all[0].FullExport);

            // The same read without whitespace between elements must give the same names and
            // folders.
            folder = Package("B", false);
            all = DatabaseImportExportSettings.ReadContentFileAndSettings(folder, null, 1);
            Assert.Equal(new[] { "A", "B" }, all.Select(o => o.DatabaseName));
            Assert.Equal(new[] { Path.Combine(folder, "A"), Path.Combine(folder, "B") }, all.Select(o => o.Folder));
            Assert.True(all[0].FullExport);
        }

        [Fact]
        public void ContentFileOutsideThePackageOrMissingIsRejected()
        {
            // Assert.Throws needs the exact type Exception. A folder leaving the package gives the
            // same message as a missing content file.
            Exception outside = Assert.Throws<Exception>(() => DatabaseImportExportSettings.ReadContentFileAndSettings(Package("../other"), null, 1));
            Assert.Equal("Failed to load xml content file.", outside.Message);
            Exception missing = Assert.Throws<Exception>(() => DatabaseImportExportSettings.ReadContentFileAndSettings(Mono.TempFolder(), null, 1));
            Assert.Equal("Failed to load xml content file.", missing.Message);
        }

        [Fact]
        public void ServerNameWithASpaceIsRejected()
        {
            // A space in the server name makes the net.tcp URI invalid. Connect reports this as a
            // plain Exception before any connection is attempted.
            Exception e = Assert.Throws<Exception>(() => ConnectionHelper.Connect("my server", null, 0, true, null, null, null, true));
            Assert.Equal("Unable to create connection to configuration server because the URI is not in the correct format", e.Message);
        }
    }
}
