/*
 * Holds one subject alternative name as a type and a string value, and maps the type to the
 * context tag number used for it in an X.509 GeneralName.
 */
using System;
namespace CalvoRia.OpenSsl.X509
{
	public class AlternativeName
	{
		private AlternativeNameType type;
        private string value;

		public AlternativeName(AlternativeNameType type, string value)
		{
			SetType(type);
			SetValue(value);
		}

		public AlternativeNameType Type
		{
			get
			{
				return this.type;
			}
		}

		internal void SetType(AlternativeNameType type)
		{
			this.type = type;
		}

		public string Value
		{
			get
			{
				return value;
			}
		}

		internal void SetValue(string value)
		{
			this.value = value;
		}

		/// <summary>
		/// Only the four listed types get their own tag; any other AlternativeNameType value takes
		/// the default branch and returns 0, so two different unlisted types cannot be told apart
		/// by this code.
		/// </summary>
		internal int GetProtocolCode()
		{
			switch (Type)
			{
				case AlternativeNameType.DnsName:
					return 0x2; //  /* A DNS Name           [2] IA5String */
				case AlternativeNameType.EmailAddress:
					return 0x1; //  /* EMail ID             [1] IA5String */
				case AlternativeNameType.UrlAddress:
					return 0x6; //  /* Uniform Resource ID  [6] IA5String */
				case AlternativeNameType.IpAddress:
					return 0x7; //  /* An IP address        [7] OCTET STRING */
				default:
					return 0x0; //  /* Name                 [0] X.501 Name */
			}
		}
	}
}
