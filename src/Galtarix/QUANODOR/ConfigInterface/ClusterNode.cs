/*
 * Describes one cluster machine, either a load balancer or a regular server, and carries it two
 * ways: as a WCF data contract and through the hand-written Save/Load XML pair. Identity rests on
 * the NodeIdentifier Guid alone. That Guid drives Equals and GetHashCode, and when compared with
 * MasterIdentifier it decides whether the node counts as master. The password is held only in the
 * in-memory form produced by Encrypter. Save converts it to the disk form and back, and Load does
 * the reverse. The two live proxies are runtime-only: they are not data members, and Save does not
 * write them.
 */
using System;
using System.Runtime.Serialization;

using System.Security.Permissions;

using System.Xml;
using System.Xml.Serialization;

using System.ServiceModel;
using System.ServiceModel.Channels;

using Galtarix.QUANODOR.Global;

namespace Galtarix.QUANODOR.ConfigInterface
{
    /// <summary>
    /// Object that describes a machine in the QUANODOR cluster
    /// Contains connection information about the machine.
    /// The machine could be both a LoadBalancer or a reguar server machine
    /// </summary>


    [DataContract]
    public class ClusterNode
    {
        /// <summary>
        /// Save writes this as the Version element; Load reads that element into a local and never
        /// assigns this field.
        /// </summary>
        private int m_Version = 1;
        [DataMember(Order = 1)]
        public string ServerName { get; set; }

        [DataMember(Order = 2)]
        public string InstanceName { get; set; }

        [DataMember(Order = 3)]
        public int Port { get; set; }

        [DataMember(Order = 6)]
        public bool UseSingleSignOn { set; get; }

        [DataMember(Order = 7)]
        public string Domain { get; set; }
        
        [DataMember(Order = 8)]
        public string UserName { get; set; }

        [DataMember(Order = 9)]
        public Byte[] Password { get; set; }

        [DataMember(Order = 10)]
        public string CorrespondingLoadBalancer { get; set; }

        [DataMember(Order = 11)]
        public Guid NodeIdentifier { get; set; }

        [DataMember(Order = 12)]
        public Guid MasterIdentifier { get; set; }

        [DataMember(Order = 13)]
        public Guid LoadBalancerIdentifier { get; set; }

        /// <summary>
        /// Save does not write this, CorrespondingLoadBalancer or ForceReplication. A node rebuilt
        /// through the default constructor and Load therefore keeps NOT_USED, null and false for
        /// them.
        /// </summary>
        [DataMember(Order = 14)]
        public eClusterNodeStatus ClusterNodeStatus { get; set; }

        [DataMember(Order = 15)]
        public bool ForceReplication { get; set; }

        /// <summary>
        /// Runtime connection handles. Without DataMember they are left out of the data contract,
        /// and Save skips them. Both constructors set ConfigProxy to null.
        /// </summary>
        public QUANODORConfigProxy ConfigProxy { get; set; }
        public QUANODORStreamingProxy StreamingProxy { get; set; }

        /// <summary>
        /// Shorter form that chains to the full constructor with status NOT_USED.
        /// </summary>
        public ClusterNode(string servername, string instanceName, int port, bool singleSignOn, string domain, string username, string password):
            this(servername, instanceName, port, singleSignOn, domain, username, password, eClusterNodeStatus.NOT_USED){}

        public ClusterNode(string servername, string instanceName, int port, bool singleSignOn, string domain, string username, string password, eClusterNodeStatus status)
        {
            ServerName = servername;
            InstanceName = instanceName;
            Port = port;
            UseSingleSignOn = singleSignOn;
            Domain = domain;
            UserName = username;
            ClusterNodeStatus = status;

            // Only the byte form returned by Encrypter is kept; the plain password string is not
            // stored on the node.
            Byte[] encryptedPW = Encrypter.GetEncryptableByteArrayFromString(ref password);
            Password = encryptedPW;

            CorrespondingLoadBalancer = string.Empty;
            // Each new node gets a fresh identifier. MasterIdentifier and LoadBalancerIdentifier
            // stay Guid.Empty until assigned, so IsMaster starts out false.
            NodeIdentifier = Guid.NewGuid();
            ConfigProxy = null;
        }

        /// <summary>
        /// Public Constructor needed to quality for deserialization
        /// </summary>
        public ClusterNode()
        {
            // The fresh identifier is only a placeholder when the node is then filled by Load,
            // which replaces it whenever a NodeIdentifier element is present.
            NodeIdentifier = Guid.NewGuid();
            ConfigProxy = null;
            ClusterNodeStatus = eClusterNodeStatus.NOT_USED;
        }

        public override string ToString()
        {
            // For example, a master on server A, instance X and port 22000 formats as MasterNode
            // A/X:22000.
            if (IsMaster())
                return string.Format("MasterNode {0}/{1}:{2}", ServerName, InstanceName, Port);
            else
                return string.Format("ClusterNode {0}/{1}:{2}", ServerName, InstanceName, Port);
        }

        /// <summary>
        /// equals method based on the NodeIdentifier Guid
        /// </summary>
        /// <param name="otherNode"></param>
        /// <returns></returns>
        public override bool Equals(object otherNode)
        {
            ClusterNode other = otherNode as ClusterNode;
            // Nodes with the same identifier are equal even if their server, port or credentials
            // differ. Null or any other type is never equal.
            return (other != null && this.NodeIdentifier == other.NodeIdentifier);
        }

        /// <summary>
        /// Must override GetHasCode() so bit shifting magic wont happen when a node is added to a node collection
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // The hash comes from NodeIdentifier, which has a public setter. The identifier must
            // therefore not change while the node sits in a hashed collection, or lookups will
            // miss it.
            return NodeIdentifier.GetHashCode();
        }

        public bool IsMaster()
        {
            // A node is master when the master identifier it holds names the node itself.
            return MasterIdentifier == NodeIdentifier;
        }

        #region Serializer Methods
#pragma warning disable 1591

        /// <summary>
        /// Write the contents of this object to a xml stream
        /// </summary>
        /// <param name="xmlWriter"></param>
        public void Save(ref XmlWriter writer)
        {
            // Writes one ClusterNode element with a child per field. The element names here must
            // match the case labels in Load exactly, including MaserIdentifier as spelled.
            writer.WriteStartElement("ClusterNode");

            writer.WriteStartElement("Version");
            writer.WriteValue(m_Version);
            writer.WriteEndElement();

            writer.WriteStartElement("Servername");
            writer.WriteValue(ServerName);
            writer.WriteEndElement();

            writer.WriteStartElement("InstanceName");
            writer.WriteValue(InstanceName);
            writer.WriteEndElement();

            writer.WriteStartElement("Port");
            writer.WriteValue(Port);
            writer.WriteEndElement();

            writer.WriteStartElement("NodeIdentifier");
            // Guids are written with ToString, the hyphenated hex form, which the Guid string
            // constructor in Load parses back.
            writer.WriteValue(NodeIdentifier.ToString());
            writer.WriteEndElement();

            writer.WriteStartElement("MaserIdentifier");
            writer.WriteValue(MasterIdentifier.ToString());
            writer.WriteEndElement();

            writer.WriteStartElement("LoadBalancerIdentifier");
            writer.WriteValue(LoadBalancerIdentifier.ToString());
            writer.WriteEndElement();

            writer.WriteStartElement("UseSingleSignOn");
            writer.WriteValue(UseSingleSignOn);
            writer.WriteEndElement();

            writer.WriteStartElement("Domain");
            writer.WriteValue(Domain);
            writer.WriteEndElement();

            writer.WriteStartElement("Username");
            writer.WriteValue(UserName);
            writer.WriteEndElement();

            writer.WriteStartElement("Password");
            // encryptableByteArray is the same array object as Password, so the in-place decrypt
            // and re-encrypt act on the stored password. The disk copy must be made between those
            // two calls.
            byte[] encryptableByteArray = Password;
            Encrypter.DecryptMemoryString(ref encryptableByteArray);
            byte[] encryptedPassword = Encrypter.EncryptDiskString(encryptableByteArray);
            Encrypter.EncryptMemoryString(ref encryptableByteArray);  // re-encrypte memory password storage
            // The disk-encrypted bytes are stored as Base64 text, which Load decodes before
            // DecryptDiskString.
            writer.WriteValue(Convert.ToBase64String(encryptedPassword));
            writer.WriteEndElement();
            
            writer.WriteEndElement();
        }

        /// <summary>
        /// Load and initialize this object from contents of a data stream
        /// </summary>
        /// <param name="reader"></param>
        public void Load(ref XmlReader reader)
        {
            int version = 0;
            bool quit = false;
            // The loop ends at the end of input or on a node named ClusterNode, whether start or
            // end tag, and leaves the reader there. Each ReadElementContent call already moves to
            // the next node, so only nodes that fall to default are followed by a Read. Unknown
            // elements fall to default and are skipped.
            bool consumed = false;
            while (!quit && (consumed || reader.Read()))
            {
                consumed = true;
                // Matching is by node name only, so known elements are picked up in any order and
                // missing ones leave their property unchanged.
                switch(reader.Name)
                {
                    case "Version":
                        version = reader.ReadElementContentAsInt();
                        break;
                    case "Servername":
                        ServerName = reader.ReadElementContentAsString();
                        break;
                    case "InstanceName":
                        InstanceName = reader.ReadElementContentAsString();
                        break;
                    case "Port":
                        Port = reader.ReadElementContentAsInt();
                        break;
                    case "NodeIdentifier":
                        string nodeIdentifierString = reader.ReadElementContentAsString();
                        // A malformed Guid string throws FormatException here; only the password
                        // branch catches its failures.
                        NodeIdentifier = new Guid(nodeIdentifierString);
                        break;
                    case "MaserIdentifier":
                        string masterIdentifierString = reader.ReadElementContentAsString();
                        MasterIdentifier = new Guid(masterIdentifierString);
                        break;
                    case "LoadBalancerIdentifier":
                        string loadBalancerIdentifierString = reader.ReadElementContentAsString();
                        LoadBalancerIdentifier = new Guid(loadBalancerIdentifierString);
                        break;
                    case "UseSingleSignOn":
                        UseSingleSignOn = reader.ReadElementContentAsBoolean();
                        break;
                    case "Domain":
                        Domain = reader.ReadElementContentAsString();
                        break;
                    case "Username":
                        UserName = reader.ReadElementContentAsString();
                        break;
                    case "Password":
                        try
                        {
                            // Any failure while reading, decoding or decrypting leaves Password as
                            // an empty array instead of ending the load.
                            string base64PasswordString = reader.ReadElementContentAsString();
                            byte[] securedPassword = Convert.FromBase64String(base64PasswordString);
                            byte[] memorySecuredPassword = Encrypter.DecryptDiskString(securedPassword);
                            // Turns the decrypted disk value into the in-memory form the rest of
                            // the class works with.
                            Encrypter.EncryptMemoryString(ref memorySecuredPassword);
                            this.Password = memorySecuredPassword;
                        }
                        catch
                        {
                            Password = new byte[0];
                        }
                        break;
                    case "ClusterNode":
                        // Normally reached on the closing ClusterNode tag after the children,
                        // which ends the load.
                        quit = true;
                        break;
                    default:
                        consumed = false;
                        break;
                }

            }
        }
        #endregion
    }
}
