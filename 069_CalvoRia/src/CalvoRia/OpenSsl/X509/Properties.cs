/*
 * Holds the attribute values of an X.509 distinguished name as separate strings and converts
 * between three forms: a comma-separated key=value string, a BouncyCastle X509Name, and this
 * object. The string constructor splits its input and passes each pair to SetAttribute, while
 * FromX509Name copies the first value of each supported attribute type. ToX509Name and ToString
 * both emit the non-empty attributes in one fixed order, from Country through EmailAddress, so the
 * order of the input never carries over. ToString and SetAttribute use the same StringConstants
 * keys, so ToString output can be parsed back by the string constructor when no value contains ','
 * or '='.
 */
namespace CalvoRia.OpenSsl.X509
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Text;

    using Org.BouncyCastle.Asn1;
    using Org.BouncyCastle.Asn1.X509;
    using Org.BouncyCastle.Utilities;
    using Org.BouncyCastle.Utilities.Collections;
    using Org.BouncyCastle.Security.Certificates;
    using Org.BouncyCastle.Asn1.Nist;

    /// <summary>
    /// A mutable holder with one value per attribute, so any multi-valued attribute is reduced to a
    /// single string on the way in. Null and empty string both mean "absent" to every conversion
    /// method.
    /// </summary>
    public class Properties
    {
        #region fields

        /// <summary>
        /// Plain backing stores for the properties below. They start as null when the default
        /// constructor is used, and as string.Empty for absent attributes after FromX509Name.
        /// </summary>
        private string _c;
        private string _o;
        private string _ou;
        private string _t;
        private string _cn;
        private string _street;
        private string _serialNumber;
        private string _l;
        private string _st;
        
        private string _surname;
        private string _givenName;
        private string _initials;
        private string _name;
        private string _generation;
        private string _postalCode;
        private string _dateOfBirth;
        private string _placeOfBirth;
        private string _gender;
        private string _countryOfCitizenship;
        private string _countryOfResidence;
        private string _telephoneNumber;
        private string _postalAddress;
        private string _emailAddress;
        #endregion
    
        /// <summary>
        /// Leaves every attribute null, so ToString returns "" and ToX509Name builds a name with no
        /// attributes until properties are set.
        /// </summary>
        public Properties ()
        {
        }

        /// <summary>
        /// Parses a distinguished-name string such as "k1=v1, k2=v2", using the StringConstants
        /// keys. The value must not be null, because IndexOf is called on it directly.
        /// </summary>
        public Properties (string value)
        {
            // Text with neither ',' nor '=' is taken as a bare common name and is stored
            // untrimmed. For example, "myhost" sets CommonName to "myhost", while "CN=myhost"
            // contains '=' and goes through the parsing below. An empty string also lands here and
            // sets CommonName to "", which later counts as absent.
            if (value.IndexOf (',') == -1 && value.IndexOf ('=') == -1)
            {
                this.CommonName = value;
                return;
            }

            // Commas are not escaped, so a value cannot contain one. For example, "k1=a, k2=b"
            // yields the fields "k1=a" and " k2=b", and the Trim calls below remove the leading
            // space.
            string[] fields = value.Split (',');
            foreach (string field in fields)
            {
                // A trailing or doubled comma produces an empty field, which is skipped here. A
                // field made only of spaces is not empty and goes on to the split below.
                if (field == string.Empty)
                	continue;

                // Every remaining field must contain '=', because piece[1] is read without a
                // length check, and a field like "abc" makes that read throw
                // IndexOutOfRangeException. A field such as "k=v=w" splits into three pieces, and
                // only "v" is kept as the value.
                string[] piece = field.Split ('=');

                string propName = piece [0].Trim ();
                string propValue = piece [1].Trim ();

                // If the same key appears twice, the later pair wins: "k=a,k=b" leaves the value
                // "b". Keys that match no StringConstants entry are dropped without error.
                this.SetAttribute (propName, propValue);
            }
        }

        /// <summary>
        /// Reads each of the 22 supported attribute types from the BouncyCastle name through
        /// GetValueList and keeps only the first value of each. This differs from the string
        /// constructor, where the last duplicate wins.
        /// </summary>
        internal static Properties FromX509Name (Org.BouncyCastle.Asn1.X509.X509Name x509Name)
        {
            // Attributes missing from x509Name become string.Empty through getFirst, never null.
            // ToX509Name and ToString skip them, so converting back does not add empty attributes.
            return new Properties
            {
                Country = getFirst (x509Name.GetValueList (Org.BouncyCastle.Asn1.X509.X509Name.C)),
                Organization = getFirst (x509Name.GetValueList (Org.BouncyCastle.Asn1.X509.X509Name.O)),
                OrganizationalUnit = getFirst (x509Name.GetValueList (Org.BouncyCastle.Asn1.X509.X509Name.OU)),
                Title = getFirst (x509Name.GetValueList (Org.BouncyCastle.Asn1.X509.X509Name.T)),
                CommonName = getFirst (x509Name.GetValueList (Org.BouncyCastle.Asn1.X509.X509Name.CN)),
                Street = getFirst (x509Name.GetValueList (Org.BouncyCastle.Asn1.X509.X509Name.Street)),
                SerialNumber = getFirst (x509Name.GetValueList (Org.BouncyCastle.Asn1.X509.X509Name.SerialNumber)),

                Locality = getFirst (x509Name.GetValueList (Org.BouncyCastle.Asn1.X509.X509Name.L)),
                StateOrProvince = getFirst (x509Name.GetValueList (Org.BouncyCastle.Asn1.X509.X509Name.ST)),
                Name = getFirst (x509Name.GetValueList (Org.BouncyCastle.Asn1.X509.X509Name.Name)),
                Surname = getFirst (x509Name.GetValueList (Org.BouncyCastle.Asn1.X509.X509Name.Surname)),
                GivenName = getFirst (x509Name.GetValueList (Org.BouncyCastle.Asn1.X509.X509Name.GivenName)),
                Initials = getFirst (x509Name.GetValueList (Org.BouncyCastle.Asn1.X509.X509Name.Initials)),
                Generation = getFirst (x509Name.GetValueList (Org.BouncyCastle.Asn1.X509.X509Name.Generation)),
                PostalCode = getFirst (x509Name.GetValueList (Org.BouncyCastle.Asn1.X509.X509Name.PostalCode)),
                DateOfBirth = getFirst (x509Name.GetValueList (Org.BouncyCastle.Asn1.X509.X509Name.DateOfBirth)),
                PlaceOfBirth = getFirst (x509Name.GetValueList (Org.BouncyCastle.Asn1.X509.X509Name.PlaceOfBirth)),
                Gender = getFirst (x509Name.GetValueList (Org.BouncyCastle.Asn1.X509.X509Name.Gender)),

                CountryOfCitizenship = getFirst (x509Name.GetValueList (Org.BouncyCastle.Asn1.X509.X509Name.CountryOfCitizenship)),
                CountryOfResidence = getFirst (x509Name.GetValueList (Org.BouncyCastle.Asn1.X509.X509Name.CountryOfResidence)),
                PostalAddress = getFirst (x509Name.GetValueList (Org.BouncyCastle.Asn1.X509.X509Name.PostalAddress)),
                EmailAddress = getFirst (x509Name.GetValueList (Org.BouncyCastle.Asn1.X509.X509Name.EmailAddress))
            };
        }

        /// <summary>
        /// Rebuilds a BouncyCastle X509Name from the non-empty properties. Emission follows the
        /// fixed order below, whatever the order of the name this object was read from.
        /// </summary>
        internal Org.BouncyCastle.Asn1.X509.X509Name ToX509Name ()
        {
            // Two parallel lists, which the X509Name constructor pairs by index. Every branch
            // below must add to both lists together. Otherwise each value after a mismatch would
            // attach to the wrong attribute type.
            IList<DerObjectIdentifier> propertiesOrder = new List<DerObjectIdentifier> ();
            IList<string> attributes = new List<string> ();

            // IsNullOrEmpty treats only null and "" as absent, so a value of only spaces is still
            // emitted as an attribute.
            if (!string.IsNullOrEmpty (this.Country))
            {
                propertiesOrder.Add (Org.BouncyCastle.Asn1.X509.X509Name.C);
                attributes.Add (Country);
            }
            if (!string.IsNullOrEmpty (this.Organization))
            {
                propertiesOrder.Add (Org.BouncyCastle.Asn1.X509.X509Name.O);
                attributes.Add (Organization);
            }
            if (!string.IsNullOrEmpty (this.OrganizationalUnit))
            {
                propertiesOrder.Add (Org.BouncyCastle.Asn1.X509.X509Name.OU);
                attributes.Add (OrganizationalUnit);
            }
            if (!string.IsNullOrEmpty (this.Title))
            {
                propertiesOrder.Add (Org.BouncyCastle.Asn1.X509.X509Name.T);
                attributes.Add (Title);
            }
            if (!string.IsNullOrEmpty (this.CommonName))
            {
                propertiesOrder.Add (Org.BouncyCastle.Asn1.X509.X509Name.CN);
                attributes.Add (CommonName);
            }
            if (!string.IsNullOrEmpty (this.Street))
            {
                propertiesOrder.Add (Org.BouncyCastle.Asn1.X509.X509Name.Street);
                attributes.Add (Street);
            }
            if (!string.IsNullOrEmpty (this.SerialNumber))
            {
                propertiesOrder.Add (Org.BouncyCastle.Asn1.X509.X509Name.SerialNumber);
                attributes.Add (SerialNumber);
            }
            if (!string.IsNullOrEmpty (this.Locality))
            {
                propertiesOrder.Add (Org.BouncyCastle.Asn1.X509.X509Name.L);
                attributes.Add (Locality);
            }
            if (!string.IsNullOrEmpty (this.StateOrProvince))
            {
                propertiesOrder.Add (Org.BouncyCastle.Asn1.X509.X509Name.ST);
                attributes.Add (StateOrProvince);
            }
            if (!string.IsNullOrEmpty (this.Name))
            {
                propertiesOrder.Add (Org.BouncyCastle.Asn1.X509.X509Name.Name);
                attributes.Add (Name);
            }
            if (!string.IsNullOrEmpty (this.Surname))
            {
                propertiesOrder.Add (Org.BouncyCastle.Asn1.X509.X509Name.Surname);
                attributes.Add (Surname);
            }
            if (!string.IsNullOrEmpty (this.GivenName))
            {
                propertiesOrder.Add (Org.BouncyCastle.Asn1.X509.X509Name.GivenName);
                attributes.Add (GivenName);
            }
            if (!string.IsNullOrEmpty (this.Initials))
            {
                propertiesOrder.Add (Org.BouncyCastle.Asn1.X509.X509Name.Initials);
                attributes.Add (Initials);
            }
            if (!string.IsNullOrEmpty (this.Generation))
            {
                propertiesOrder.Add (Org.BouncyCastle.Asn1.X509.X509Name.Generation);
                attributes.Add (Generation);
            }
            if (!string.IsNullOrEmpty (this.PostalCode))
            {
                propertiesOrder.Add (Org.BouncyCastle.Asn1.X509.X509Name.PostalCode);
                attributes.Add (PostalCode);
            }
            if (!string.IsNullOrEmpty (this.DateOfBirth))
            {
                propertiesOrder.Add (Org.BouncyCastle.Asn1.X509.X509Name.DateOfBirth);
                attributes.Add (DateOfBirth);
            }
            if (!string.IsNullOrEmpty (this.PlaceOfBirth))
            {
                propertiesOrder.Add (Org.BouncyCastle.Asn1.X509.X509Name.PlaceOfBirth);
                attributes.Add (PlaceOfBirth);
            }
            if (!string.IsNullOrEmpty (this.Gender))
            {
                propertiesOrder.Add (Org.BouncyCastle.Asn1.X509.X509Name.Gender);
                attributes.Add (Gender);
            }
            if (!string.IsNullOrEmpty (this.CountryOfCitizenship))
            {
                propertiesOrder.Add (Org.BouncyCastle.Asn1.X509.X509Name.CountryOfCitizenship);
                attributes.Add (CountryOfCitizenship);
            }
            if (!string.IsNullOrEmpty (this.CountryOfResidence))
            {
                propertiesOrder.Add (Org.BouncyCastle.Asn1.X509.X509Name.CountryOfResidence);
                attributes.Add (CountryOfResidence);
            }
            if (!string.IsNullOrEmpty (this.PostalAddress))
            {
                propertiesOrder.Add (Org.BouncyCastle.Asn1.X509.X509Name.PostalAddress);
                attributes.Add (PostalAddress);
            }
            if (!string.IsNullOrEmpty (this.EmailAddress))
            {
                propertiesOrder.Add (Org.BouncyCastle.Asn1.X509.X509Name.EmailAddress);
                attributes.Add (EmailAddress);
            }

            // When no property is set, both lists are empty and the resulting name carries no
            // attributes.
            return new Org.BouncyCastle.Asn1.X509.X509Name (propertiesOrder, attributes);
        }

        /// <summary>
        /// Produces "key=value" pairs joined by commas in the same fixed order as ToX509Name, using
        /// the StringConstants keys that SetAttribute accepts. Values are appended as they stand,
        /// without escaping.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            // Each non-empty attribute appends its pair followed by a comma, so the text always
            // ends with one extra comma that is removed below.
            if (!(string.IsNullOrEmpty(this.Country)))
            {
                sb.Append(StringConstants.C + "=").Append(this.Country).Append(',');
            }
            if (!(string.IsNullOrEmpty(this.Organization)))
            {
                sb.Append(StringConstants.O + "=").Append(this.Organization).Append(',');
            }
            if (!(string.IsNullOrEmpty(this.OrganizationalUnit)))
            {
                sb.Append(StringConstants.OU + "=").Append(this.OrganizationalUnit).Append(',');
            }
            if (!(string.IsNullOrEmpty(this.Title)))
            {
                sb.Append(StringConstants.T + "=").Append(this.Title).Append(',');
            }
            if (!(string.IsNullOrEmpty(this.CommonName)))
            {
                sb.Append(StringConstants.CN + "=").Append(this.CommonName).Append(',');
            }
            if (!(string.IsNullOrEmpty(this.Street)))
            {
                sb.Append(StringConstants.Street + "=").Append(this.Street).Append(',');
            }
            if (!(string.IsNullOrEmpty(this.SerialNumber)))
            {
                sb.Append(StringConstants.SerialNumber + "=").Append(this.SerialNumber).Append(',');
            }
            if (!(string.IsNullOrEmpty(this.Locality)))
            {
                sb.Append(StringConstants.L + "=").Append(this.Locality).Append(',');
            }
            if (!(string.IsNullOrEmpty(this.StateOrProvince)))
            {
                sb.Append(StringConstants.ST + "=").Append(this.StateOrProvince).Append(',');
            }
            if (!(string.IsNullOrEmpty(this.Name)))
            {
                sb.Append(StringConstants.Name + "=").Append(this.Name).Append(',');
            }
            if (!(string.IsNullOrEmpty(this.Surname)))
            {
                sb.Append(StringConstants.Surname + "=").Append(this.Surname).Append(',');
            }
            if (!(string.IsNullOrEmpty(this.GivenName)))
            {
                sb.Append(StringConstants.GivenName + "=").Append(this.GivenName).Append(',');
            }
            if (!(string.IsNullOrEmpty(this.Initials)))
            {
                sb.Append(StringConstants.Initials + "=").Append(this.Initials).Append(',');
            }
            if (!(string.IsNullOrEmpty(this.Generation)))
            {
                sb.Append(StringConstants.Generation + "=").Append(this.Generation).Append(',');
            }
            if (!(string.IsNullOrEmpty(this.PostalCode)))
            {
                sb.Append(StringConstants.PostalCode + "=").Append(this.PostalCode).Append(',');
            }
            if (!(string.IsNullOrEmpty(this.DateOfBirth)))
            {
                sb.Append(StringConstants.DateOfBirth + "=").Append(this.DateOfBirth).Append(',');
            }
            if (!(string.IsNullOrEmpty(this.PlaceOfBirth)))
            {
                sb.Append(StringConstants.PlaceOfBirth + "=").Append(this.PlaceOfBirth).Append(',');
            }
            if (!(string.IsNullOrEmpty(this.Gender)))
            {
                sb.Append(StringConstants.Gender + "=").Append(this.Gender).Append(',');
            }
            if (!(string.IsNullOrEmpty(this.CountryOfCitizenship)))
            {
                sb.Append(StringConstants.CountryOfCitizenship + "=").Append(this.CountryOfCitizenship).Append(',');
            }
            if (!(string.IsNullOrEmpty(this.CountryOfResidence)))
            {
                sb.Append(StringConstants.CountryOfResidence + "=").Append(this.CountryOfResidence).Append(',');
            }
            if (!(string.IsNullOrEmpty(this.PostalAddress)))
            {
                sb.Append(StringConstants.PostalAddress + "=").Append(this.PostalAddress).Append(',');
            }
            if (!(string.IsNullOrEmpty(this.EmailAddress)))
            {
                sb.Append(StringConstants.EmailAddress + "=").Append(this.EmailAddress).Append(',');
            }
            // Drops the final comma. With two attributes set, the builder holds "k1=v1,k2=v2," and
            // ends as "k1=v1,k2=v2". The length check matters when nothing is set, because
            // Remove(-1, 1) on an empty builder would throw ArgumentOutOfRangeException; the
            // method returns "" instead.
            if (sb.Length > 0)
            {
                sb.Remove(sb.Length - 1, 1);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Routes one parsed key to its property. It is used by the string constructor after
        /// trimming and accepts the same StringConstants keys that ToString writes.
        /// </summary>
        internal void SetAttribute(string name, string value)
    	{
            // A C# switch on strings compares ordinally and case-sensitively, so a key must match
            // a StringConstants entry exactly. With no default branch, an unknown key changes
            // nothing.
            switch (name)
            {
                case StringConstants.C:
                    this.Country = value;
                    break;
                case StringConstants.O:
                    this.Organization = value;
                    break;
                case StringConstants.OU:
                    this.OrganizationalUnit = value;
                    break;
                case StringConstants.T:
                    this.Title = value;
                    break;
                case StringConstants.CN:
                    this.CommonName = value;
                    break;
                case StringConstants.Street:
                    this.Street = value;
                    break;
                case StringConstants.SerialNumber:
                    this.SerialNumber = value;
                    break;
                case StringConstants.L:
                    this.Locality = value;
                    break;
                case StringConstants.ST:
                    this.StateOrProvince = value;
                    break;
                case StringConstants.Name:
                    this.Name = value;
                    break;
                case StringConstants.Surname:
                    this.Surname = value;
                    break;
                case StringConstants.GivenName:
                    this.GivenName = value;
                    break;
                case StringConstants.Initials:
                    this.Initials = value;
                    break;
                case StringConstants.Generation:
                    this.Generation = value;
                    break;
                case StringConstants.PostalCode:
                    this.PostalCode = value;
                    break;
                case StringConstants.DateOfBirth:
                    this.DateOfBirth = value;
                    break;
                case StringConstants.PlaceOfBirth:
                    this.PlaceOfBirth = value;
                    break;
                case StringConstants.Gender:
                    this.Gender = value;
                    break;
                case StringConstants.CountryOfCitizenship:
                    this.CountryOfCitizenship = value;
                    break;
                case StringConstants.CountryOfResidence:
                    this.CountryOfResidence = value;
                    break;
                case StringConstants.PostalAddress:
                    this.PostalAddress = value;
                    break;
                case StringConstants.EmailAddress:
                    this.EmailAddress = value;
                    break;
            }
        }

        /// <summary>
        /// Returns the first element of a value list, or string.Empty when the list is empty.
        /// </summary>
        private static string getFirst (IList<string> collection)
        {
            if (collection.Count > 0)
            {
                return collection [0];
            }
            // Returning string.Empty rather than null for an empty list still lets ToX509Name and
            // ToString treat the attribute as absent, since both test with IsNullOrEmpty.
            return string.Empty;
        }

        #region properties

        /// <summary>
        /// The accessors neither trim nor validate. A value set here with surrounding spaces or
        /// embedded commas reaches ToString and ToX509Name unchanged.
        /// </summary>
        public string Country
        {
            get { return this._c; }
            set { this._c = value; }
        }

        public string Organization
        {
            get { return this._o; }
            set { this._o = value; }
        }

        public string OrganizationalUnit
        {
            get { return this._ou; }
            set { this._ou = value; }
        }

        public string Title
        {
            get { return this._t; }
            set { this._t = value; }
        }

        public string CommonName
        {
            get { return this._cn; }
            set { this._cn = value; }
        }

        public string Street
        {
            get { return this._street; }
            set { this._street = value; }
        }

        public string SerialNumber
        {
            get { return this._serialNumber; }
            set { this._serialNumber = value; }
        }
        
        public String Locality
        {
            get { return this._l; }
            set { this._l = value; }
        }

        public string StateOrProvince
        {
            get { return this._st; }
            set { this._st = value; }
        }


        public string Surname
        {
            get { return this._surname; }
            set { this._surname = value; }
        }

        public string GivenName
        {
            get { return this._givenName; }
            set { this._givenName = value; }
        }

        public string Initials
        {
            get { return this._initials; }
            set { this._initials = value; }
        }

        /// <summary>
        /// Name is emitted after StateOrProvince and before Surname in both conversions, the same
        /// position FromX509Name reads it in.
        /// </summary>
        public string Name
        {
            get { return this._name; }
            set { this._name = value; }
        }

        public string Generation
        {
            get { return this._generation; }
            set { this._generation = value; }
        }

        public string PostalCode
        {
            get { return this._postalCode; }
            set { this._postalCode = value; }
        }

        public string DateOfBirth
        {
            get { return this._dateOfBirth; }
            set { this._dateOfBirth = value; }
        }

        public string PlaceOfBirth
        {
            get { return this._placeOfBirth; }
            set { this._placeOfBirth = value; }
        }

        public string Gender
        {
            get { return this._gender; }
            set { this._gender = value; }
        }

        public string CountryOfCitizenship
        {
            get { return this._countryOfCitizenship; }
            set { this._countryOfCitizenship = value; }
        }

        public string CountryOfResidence
        {
            get { return this._countryOfResidence; }
            set { this._countryOfResidence = value; }
        }

        public string TelephoneNumber
        {
            get { return this._telephoneNumber; }
            set { this._telephoneNumber = value; }
        }

        public string PostalAddress {
            get { return this._postalAddress; }
            set { this._postalAddress = value; }
        }

        /// <summary>
        /// EmailAddress is the last attribute in the fixed emission order of ToX509Name and
        /// ToString.
        /// </summary>
        public string EmailAddress
        {
            get { return this._emailAddress; }
            set { this._emailAddress = value; }
        }
        #endregion
    }
}
