/*
 * Defines the classes that XmlSerializer fills from the quarantine chest index.xml that Program
 * reads: aswObject maps the root element, which has no namespace, and aswObjectChestEntry maps
 * each ChestEntry element beneath it. Each child element name matches a public property name, and
 * the private fields only back those properties. Program uses OrigFolder, OrigFileName, Virus and
 * TransferTime of each entry; the other properties are filled but not read there, and FileSize is
 * never filled.
 */
using System;
using System.Xml.Serialization;

namespace AVG
{
    /// <summary>
    /// Serves only as a container: Program refers to the nested types as ThreatObjects.aswObject
    /// and ThreatObjects.aswObjectChestEntry.
    /// </summary>
    public class ThreatObjects
    {
        #region XML class creation
        /// <summary>
        /// XmlRoot with an empty namespace means the root element must be named aswObject with no
        /// namespace, or Deserialize throws.
        /// </summary>
        [System.SerializableAttribute()]
        [System.ComponentModel.DesignerCategoryAttribute("code")]
        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
        [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
        public class aswObject
        {

            /// <summary>
            /// Byte-typed fields accept only numbers from 0 to 255, so an index whose NewId, Size
            /// or ChestId is larger makes Deserialize throw.
            /// </summary>
            private byte newIdField;

            private byte sizeField;

            private aswObjectChestEntry[] chestEntryField;

            public byte NewId
            {
                get
                {
                    return this.newIdField;
                }
                set
                {
                    this.newIdField = value;
                }
            }

            public byte Size
            {
                get
                {
                    return this.sizeField;
                }
                set
                {
                    this.sizeField = value;
                }
            }

            /// <summary>
            /// XmlElement on the array means ChestEntry elements sit directly under the root with
            /// no wrapper element, each becoming one array item in document order.
            /// </summary>
            [System.Xml.Serialization.XmlElementAttribute("ChestEntry")]
            public aswObjectChestEntry[] ChestEntry
            {
                get
                {
                    return this.chestEntryField;
                }
                set
                {
                    this.chestEntryField = value;
                }
            }
        }

        [System.SerializableAttribute()]
        [System.ComponentModel.DesignerCategoryAttribute("code")]
        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
        public class aswObjectChestEntry
        {

            private byte chestIdField;

            /// <summary>
            /// FileTime is read from the index but not used by Program, which dates threats by
            /// TransferTime instead.
            /// </summary>
            private uint fileTimeField;

            /// <summary>
            /// Program joins OrigFolder and OrigFileName with a backslash to form the reported file
            /// path.
            /// </summary>
            private string origFileNameField;

            private string origFolderField;

            private object commentField;

            /// <summary>
            /// Virus becomes the reported threat name; Viruses and Category are separate elements
            /// that Program does not read.
            /// </summary>
            private string virusField;

            private string categoryField;

            private string restoreField;

            /// <summary>
            /// Seconds that Program adds to the TimeStamp.GetUnixTime base to get the detection
            /// time; as a uint it cannot hold a negative value.
            /// </summary>
            private uint transferTimeField;

            /// <summary>
            /// Unsigned 16-bit; FileSize is not read from the index (XmlIgnore), so an entry
            /// larger than 65535 does not stop Deserialize.
            /// </summary>
            private ushort fileSizeField;

            private string virusesField;

            private string iDPBlobField;

            public byte ChestId
            {
                get
                {
                    return this.chestIdField;
                }
                set
                {
                    this.chestIdField = value;
                }
            }

            public uint FileTime
            {
                get
                {
                    return this.fileTimeField;
                }
                set
                {
                    this.fileTimeField = value;
                }
            }

            public string OrigFileName
            {
                get
                {
                    return this.origFileNameField;
                }
                set
                {
                    this.origFileNameField = value;
                }
            }

            public string OrigFolder
            {
                get
                {
                    return this.origFolderField;
                }
                set
                {
                    this.origFolderField = value;
                }
            }

            public object Comment
            {
                get
                {
                    return this.commentField;
                }
                set
                {
                    this.commentField = value;
                }
            }

            public string Virus
            {
                get
                {
                    return this.virusField;
                }
                set
                {
                    this.virusField = value;
                }
            }

            public string Category
            {
                get
                {
                    return this.categoryField;
                }
                set
                {
                    this.categoryField = value;
                }
            }

            public string Restore
            {
                get
                {
                    return this.restoreField;
                }
                set
                {
                    this.restoreField = value;
                }
            }

            public uint TransferTime
            {
                get
                {
                    return this.transferTimeField;
                }
                set
                {
                    this.transferTimeField = value;
                }
            }

            /// <summary>
            /// XmlIgnore keeps the serializer from reading this element, so FileSize keeps its
            /// default of 0 after Deserialize.
            /// </summary>
            [XmlIgnoreAttribute()]
            public ushort FileSize
            {
                get
                {
                    return this.fileSizeField;
                }
                set
                {
                    this.fileSizeField = value;
                }
            }

            public string Viruses
            {
                get
                {
                    return this.virusesField;
                }
                set
                {
                    this.virusesField = value;
                }
            }

            public string IDPBlob
            {
                get
                {
                    return this.iDPBlobField;
                }
                set
                {
                    this.iDPBlobField = value;
                }
            }
        }
        #endregion
    }
}
