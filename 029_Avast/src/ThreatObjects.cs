/*
 * Defines the XmlSerializer shape of the quarantine index that Program reads. aswObject is the
 * root element, holding two byte counters and the ChestEntry array. Each aswObjectChestEntry
 * carries one quarantined file's folder, name, detection name and timestamps. Both classes are
 * nested inside ThreatObjects, so callers refer to them through that outer type.
 */
using System;
using System.Xml.Serialization;
using System.ComponentModel;
namespace Avast
{
	/// <summary>
	/// Outer type only: it has no members of its own and groups the two serializer classes.
	/// </summary>
	public class ThreatObjects
	{
	[XmlTypeAttribute(AnonymousType=true)]
	[XmlRootAttribute(Namespace="", IsNullable=false)]
	[SerializableAttribute()]
	[DesignerCategoryAttribute("code")]
	public partial class aswObject
	{
		
		/// <summary>
		/// Byte-typed values are limited to 0 through 255. A larger number in the XML makes
		/// XmlSerializer throw, which Program catches as a failed threat check.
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
		/// XmlElement makes each ChestEntry child appear directly under the root element instead of
		/// inside a wrapper element.
		/// </summary>
		[XmlElementAttribute("ChestEntry")]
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
		
	/// <summary>
	/// One quarantined item. Property names serve as XML element names, since none of them is
	/// renamed by an attribute.
	/// </summary>
	[SerializableAttribute()]
	[DesignerCategoryAttribute("code")]
	[XmlTypeAttribute(AnonymousType = true)]
	public class aswObjectChestEntry
	{
		
		private byte chestIdField;
		
		private uint fileTimeField;
		
		private string origFileNameField;
		
		private string origFolderField;
		
		private object commentField;
		
		private string virusField;
		
		private string categoryField;
		
		private string restoreField;
		
		/// <summary>
		/// Seconds value that Program adds to its time base, both to filter entries to the last
		/// seven days and to set DetectionTime.
		/// </summary>
		private uint transferTimeField;
		
		private byte fileSizeField;
		
		private object virusesField;
		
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
		/// XmlIgnore keeps FileSize out of serialization, so after deserializing it stays at its
		/// default of 0 whatever the file holds.
		/// </summary>
		[XmlIgnoreAttribute()]
		public byte FileSize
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
		
	public object Viruses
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
	}
}

}
