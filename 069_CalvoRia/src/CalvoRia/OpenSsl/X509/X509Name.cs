using Org.BouncyCastle.Asn1;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CalvoRia.OpenSsl.X509
{
    /// <summary>
    /// Holds one value per subject or issuer attribute. The attributes are read and written as
    /// comma-separated "key=value" text and can be converted to and from the BouncyCastle name
    /// type. Fields that were never set stay null, and every writer treats null and empty the same
    /// way by leaving the attribute out.
    /// </summary>
    public class X509Name
    {
        private string countryCode;
        private string organization;
        private string organizationUnit;
        private string title;
        private string commonName;
        private string street;
        private string serialNumber;
        private string locality;
        private string state;
        private string surname;
        private string givenName;
        private string initials;
        private string name;
        private string description;
        private string generation;
        private string postalCode;
        private string dateOfBirth;
        private string placeOfBirth;
        private string gender;
        private string countryOfCitizenship;
        private string countryOfResidence;
        private string telephoneNumber;
        private string postalAddress;
        private string emailAddress;

        public X509Name() { }

        /// <summary>
        /// Parses comma-separated "key=value" text such as "C=DE,O=Acme,CN=host". Text with neither
        /// a comma nor an '=' is taken as a bare common name. A null argument throws at the first
        /// IndexOf call.
        /// </summary>
        public X509Name(String value)
        {
            // A plain word such as "host" has neither separator, so it becomes the common name
            // rather than being parsed as an attribute.
            if (value.IndexOf(',') == -1 && value.IndexOf('=') == -1)
            {
                this.CommonName = value;
            }
            else
            {
                // The text is split on every comma, so a comma inside a value also breaks it into
                // pieces. Those pieces are joined back together further down.
                String[] chunks = value.Split(',');
                // Remembers the most recent key, so that a piece without '=' can be added back
                // onto that key's value.
                String lastKey = String.Empty;

                foreach (String chunk in chunks)
                {
                    // Empty pieces come from a trailing comma or from two commas in a row, as in
                    // "CN=a,,O=b". They carry nothing and are skipped.
                    if (chunk == String.Empty)
                    {
                        continue;
                    }
                    if (chunk.Contains("="))
                    {
                        // Only the first two parts are used. Key and value are trimmed, so "CN =
                        // host " stores "host" under "CN".
                        String[] chunkParts = chunk.Split('=');
                        lastKey = chunkParts[0].Trim();
                        String value2 = chunkParts[1].Trim();

                        // Keys that SetAttribute does not know are dropped without error. If a key
                        // appears twice, the later value overwrites the earlier one.
                        this.SetAttribute(lastKey, value2);
                    }
                    else
                    {

                        // A piece without '=' is a continuation of the previous value, which was
                        // cut at a comma. For example, "O=Foo, Inc,CN=x" gives the pieces "O=Foo",
                        // " Inc" and "CN=x", so O becomes "Foo, Inc". The continuation piece is
                        // not trimmed, so its leading space is kept. If such a piece comes before
                        // any key, lastKey is still empty and the piece is lost, because neither
                        // accessor knows an empty key.
                        String oldValue = this.GetAttribute(lastKey);
                        // The comma removed by Split is put back between the old value and the
                        // piece. If nothing was stored yet, the old value is null and the result
                        // starts with a comma.
                        this.SetAttribute(lastKey, oldValue + "," + chunk);
                    }
                }
            }

        }

        /// <summary>
        /// Converts through the text form, so only the attributes that appear in that text survive
        /// the conversion.
        /// </summary>
        public static implicit operator X509Name(Properties p)
        {
            return new X509Name(p.ToString());
        }

        /// <summary>
        /// Converts through ToString, so null and empty attributes are not carried into the
        /// Properties object.
        /// </summary>
        public static implicit operator Properties(X509Name p)
        {
            return new Properties(p.ToString());
        }

        /// <summary>
        /// Maps a short key to its property. The keys match the names that ToString writes, so
        /// parsing that output restores the same attributes. Matching is case-sensitive: "cn" is
        /// not "CN". Unknown keys do nothing. Description and TelephoneNumber have no key here.
        /// </summary>
        internal void SetAttribute(String name, String value)
        {
            switch (name)
            {
                case "C":
                    CountryCode = value;
                    break;
                case "O":
                    Organization = value;
                    break;
                case "OU":
                    OrganizationUnit = value;
                    break;
                case "Title":
                    Title = value;
                    break;
                case "CN":
                    CommonName = value;
                    break;
                case "Street":
                    Street = value;
                    break;
                case "SerialNumber":
                    SerialNumber = value;
                    break;
                case "L":
                    Locality = value;
                    break;
                case "ST":
                    State = value;
                    break;
                case "Name":
                    Name = value;
                    break;
                case "Surname":
                    Surname = value;
                    break;
                case "GivenName":
                    GivenName = value;
                    break;
                case "Initials":
                    Initials = value;
                    break;
                case "Generation":
                    Generation = value;
                    break;
                case "PostalCode":
                    PostalCode = value;
                    break;
                case "DateOfBirth":
                    DateOfBirth = value;
                    break;
                case "PlaceOfBirth":
                    PlaceOfBirth = value;
                    break;
                case "Gender":
                    Gender = value;
                    break;
                case "CountryOfCitizenship":
                    CountryOfCitizenship = value;
                    break;
                case "CountryOfResidence":
                    CountryOfResidence = value;
                    break;
                case "PostalAddress":
                    PostalAddress = value;
                    break;
                case "EmailAddress":
                    EmailAddress = value;
                    break;

            }
        }

        /// <summary>
        /// Reverse of SetAttribute, using the same keys. An unknown key gives String.Empty, while a
        /// known key that was never set gives null.
        /// </summary>
        internal String GetAttribute(String name)
        {
            switch (name)
            {
                case "C":
                    return CountryCode;

                case "O":
                    return Organization;

                case "OU":
                    return OrganizationUnit;

                case "Title":
                    return Title;

                case "CN":
                    return CommonName;

                case "Street":
                    return Street;

                case "SerialNumber":
                    return SerialNumber;

                case "L":
                    return Locality;

                case "ST":
                    return State;

                case "Name":
                    return Name;

                case "Surname":
                    return Surname;

                case "GivenName":
                    return GivenName;

                case "Initials":
                    return Initials;

                case "Generation":
                    return Generation;

                case "PostalCode":
                    return PostalCode;

                case "DateOfBirth":
                    return DateOfBirth;

                case "PlaceOfBirth":
                    return PlaceOfBirth;

                case "Gender":
                    return Gender;

                case "CountryOfCitizenship":
                    return CountryOfCitizenship;

                case "CountryOfResidence":
                    return CountryOfResidence;

                case "PostalAddress":
                    return PostalAddress;

                case "EmailAddress":
                    return EmailAddress;
            }
            return String.Empty;
        }

        /// <summary>
        /// Converts an object of class Org.BouncyCastle.Asn1.X509.X509Name to CalvoRia.OpenSsl.X509.X509Name
        /// </summary>
        internal static X509Name FromBouncyCastle(Org.BouncyCastle.Asn1.X509.X509Name bcSubject)
        {
            // Each attribute takes only the first value that the BouncyCastle name holds for its
            // identifier. Attributes that are absent become String.Empty rather than null.
            X509Name name = new X509Name()
                {
                    CountryCode = getValue(bcSubject.GetValueList(Org.BouncyCastle.Asn1.X509.X509Name.C)),
                    Organization = getValue(bcSubject.GetValueList(Org.BouncyCastle.Asn1.X509.X509Name.O)),
                    OrganizationUnit = getValue(bcSubject.GetValueList(Org.BouncyCastle.Asn1.X509.X509Name.OU)),
                    Title = getValue(bcSubject.GetValueList(Org.BouncyCastle.Asn1.X509.X509Name.T)),
                    CommonName = getValue(bcSubject.GetValueList(Org.BouncyCastle.Asn1.X509.X509Name.CN)),
                    Street = getValue(bcSubject.GetValueList(Org.BouncyCastle.Asn1.X509.X509Name.Street)),
                    SerialNumber = getValue(bcSubject.GetValueList(Org.BouncyCastle.Asn1.X509.X509Name.SerialNumber)),
                    Locality = getValue(bcSubject.GetValueList(Org.BouncyCastle.Asn1.X509.X509Name.L)),
                    State = getValue(bcSubject.GetValueList(Org.BouncyCastle.Asn1.X509.X509Name.ST)),
                    Name = getValue(bcSubject.GetValueList(Org.BouncyCastle.Asn1.X509.X509Name.Name)),
                    Surname = getValue(bcSubject.GetValueList(Org.BouncyCastle.Asn1.X509.X509Name.Surname)),
                    GivenName = getValue(bcSubject.GetValueList(Org.BouncyCastle.Asn1.X509.X509Name.GivenName)),
                    Initials = getValue(bcSubject.GetValueList(Org.BouncyCastle.Asn1.X509.X509Name.Initials)),
                    Generation = getValue(bcSubject.GetValueList(Org.BouncyCastle.Asn1.X509.X509Name.Generation)),
                    PostalCode = getValue(bcSubject.GetValueList(Org.BouncyCastle.Asn1.X509.X509Name.PostalCode)),
                    DateOfBirth = getValue(bcSubject.GetValueList(Org.BouncyCastle.Asn1.X509.X509Name.DateOfBirth)),
                    PlaceOfBirth = getValue(bcSubject.GetValueList(Org.BouncyCastle.Asn1.X509.X509Name.PlaceOfBirth)),
                    Gender = getValue(bcSubject.GetValueList(Org.BouncyCastle.Asn1.X509.X509Name.Gender)),
                    CountryOfCitizenship = getValue(bcSubject.GetValueList(Org.BouncyCastle.Asn1.X509.X509Name.CountryOfCitizenship)),
                    CountryOfResidence = getValue(bcSubject.GetValueList(Org.BouncyCastle.Asn1.X509.X509Name.CountryOfResidence)),
                    PostalAddress = getValue(bcSubject.GetValueList(Org.BouncyCastle.Asn1.X509.X509Name.PostalAddress)),
                    EmailAddress = getValue(bcSubject.GetValueList(Org.BouncyCastle.Asn1.X509.X509Name.EmailAddress))
                };
            return name;
        }

        /// <summary>
        /// Converts an object of class CalvoRia.OpenSsl.X509.X509Name to Org.BouncyCastle.Asn1.X509.X509Name
        /// </summary>

        internal Org.BouncyCastle.Asn1.X509.X509Name ToBouncyCastle()
        {
            // Identifiers and values are kept in parallel lists. The value at each index belongs
            // to the identifier at the same index, so every Add to one list must be paired with an
            // Add to the other.
            IList<DerObjectIdentifier> keys = new List<DerObjectIdentifier>();
            IList<String> values = new List<String>();
            //add all non empty values
            if (!String.IsNullOrEmpty(CountryCode))
            {
                // Attributes are added in a fixed order, starting with C, then O, OU, and so on.
                // The encoded name follows this order, not the order of the text that was parsed.
                // If every attribute is empty, an empty name is built.
                keys.Add(Org.BouncyCastle.Asn1.X509.X509Name.C);
                values.Add(CountryCode);
            }
            if (!String.IsNullOrEmpty(Organization))
            {
                keys.Add(Org.BouncyCastle.Asn1.X509.X509Name.O);
                values.Add(Organization);
            }
            if (!String.IsNullOrEmpty(OrganizationUnit))
            {
                keys.Add(Org.BouncyCastle.Asn1.X509.X509Name.OU);
                values.Add(OrganizationUnit);
            }
            if (!String.IsNullOrEmpty(Title))
            {
                keys.Add(Org.BouncyCastle.Asn1.X509.X509Name.T);
                values.Add(Title);
            }
            if (!String.IsNullOrEmpty(CommonName))
            {
                keys.Add(Org.BouncyCastle.Asn1.X509.X509Name.CN);
                values.Add(CommonName);
            }
            if (!String.IsNullOrEmpty(Street))
            {
                keys.Add(Org.BouncyCastle.Asn1.X509.X509Name.Street);
                values.Add(Street);
            }
            if (!String.IsNullOrEmpty(SerialNumber))
            {
                keys.Add(Org.BouncyCastle.Asn1.X509.X509Name.SerialNumber);
                values.Add(SerialNumber);
            }
            if (!String.IsNullOrEmpty(Locality))
            {
                keys.Add(Org.BouncyCastle.Asn1.X509.X509Name.L);
                values.Add(Locality);
            }
            if (!String.IsNullOrEmpty(State))
            {
                keys.Add(Org.BouncyCastle.Asn1.X509.X509Name.ST);
                values.Add(State);
            }
            if (!String.IsNullOrEmpty(Name))
            {
                keys.Add(Org.BouncyCastle.Asn1.X509.X509Name.Name);
                values.Add(Name);
            }
            if (!String.IsNullOrEmpty(Surname))
            {
                keys.Add(Org.BouncyCastle.Asn1.X509.X509Name.Surname);
                values.Add(Surname);
            }
            if (!String.IsNullOrEmpty(GivenName))
            {
                keys.Add(Org.BouncyCastle.Asn1.X509.X509Name.GivenName);
                values.Add(GivenName);
            }
            if (!String.IsNullOrEmpty(Initials))
            {
                keys.Add(Org.BouncyCastle.Asn1.X509.X509Name.Initials);
                values.Add(Initials);
            }
            if (!String.IsNullOrEmpty(Generation))
            {
                keys.Add(Org.BouncyCastle.Asn1.X509.X509Name.Generation);
                values.Add(Generation);
            }
            if (!String.IsNullOrEmpty(PostalCode))
            {
                keys.Add(Org.BouncyCastle.Asn1.X509.X509Name.PostalCode);
                values.Add(PostalCode);
            }
            if (!String.IsNullOrEmpty(DateOfBirth))
            {
                keys.Add(Org.BouncyCastle.Asn1.X509.X509Name.DateOfBirth);
                values.Add(DateOfBirth);
            }
            if (!String.IsNullOrEmpty(PlaceOfBirth))
            {
                keys.Add(Org.BouncyCastle.Asn1.X509.X509Name.PlaceOfBirth);
                values.Add(PlaceOfBirth);
            }
            if (!String.IsNullOrEmpty(Gender))
            {
                keys.Add(Org.BouncyCastle.Asn1.X509.X509Name.Gender);
                values.Add(Gender);
            }
            if (!String.IsNullOrEmpty(CountryOfCitizenship))
            {
                keys.Add(Org.BouncyCastle.Asn1.X509.X509Name.CountryOfCitizenship);
                values.Add(CountryOfCitizenship);
            }
            if (!String.IsNullOrEmpty(CountryOfResidence))
            {
                keys.Add(Org.BouncyCastle.Asn1.X509.X509Name.CountryOfResidence);
                values.Add(CountryOfResidence);
            }
            if (!String.IsNullOrEmpty(PostalAddress))
            {
                keys.Add(Org.BouncyCastle.Asn1.X509.X509Name.PostalAddress);
                values.Add(PostalAddress);
            }
            if (!String.IsNullOrEmpty(EmailAddress))
            {
                keys.Add(Org.BouncyCastle.Asn1.X509.X509Name.EmailAddress);
                values.Add(EmailAddress);
            }
            // The two lists are expected to have the same length and to line up by position, as
            // described above.
            return new Org.BouncyCastle.Asn1.X509.X509Name(keys, values);
        }

        /// <summary>
        /// Writes "key=value" pairs in the same fixed order as ToBouncyCastle, skipping null and
        /// empty attributes. For example, an object with C "DE" and CN "host" gives "C=DE,CN=host".
        /// Values are written as they are, so a value containing a comma is split again and
        /// rejoined when parsed. Description and TelephoneNumber are not written.
        /// </summary>
        public override String ToString()
        {
            StringBuilder sb = new StringBuilder();

            if (!String.IsNullOrEmpty(CountryCode))
            {
                sb.Append("C=")
                          .Append(CountryCode)
                          .Append(',');
            }

            if (!String.IsNullOrEmpty(Organization))
            {
                sb.Append("O=")
                          .Append(Organization)
                          .Append(',');
            }

            if (!String.IsNullOrEmpty(OrganizationUnit))
            {
                sb.Append("OU=")
                          .Append(OrganizationUnit)
                          .Append(',');
            }

            if (!String.IsNullOrEmpty(Title))
            {
                sb.Append("Title=")
                          .Append(Title)
                          .Append(',');
            }

            if (!String.IsNullOrEmpty(CommonName))
            {
                sb.Append("CN=")
                          .Append(CommonName)
                          .Append(',');
            }
            if (!String.IsNullOrEmpty(Street))
            {
                sb.Append("Street=")
                          .Append(Street)
                          .Append(',');
            }
            if (!String.IsNullOrEmpty(SerialNumber))
            {
                sb.Append("SerialNumber=")
                          .Append(SerialNumber)
                          .Append(',');
            }
            if (!String.IsNullOrEmpty(Locality))
            {
                sb.Append("L=")
                          .Append(Locality)
                          .Append(',');
            }

            if (!String.IsNullOrEmpty(State))
            {
                sb.Append("ST=")
                          .Append(State)
                          .Append(',');
            }

            if (!String.IsNullOrEmpty(Name))
            {
                sb.Append("Name=")
                          .Append(Name)
                          .Append(',');
            }

            if (!String.IsNullOrEmpty(Surname))
            {
                sb.Append("Surname=")
                          .Append(Surname)
                          .Append(',');
            }

            if (!String.IsNullOrEmpty(GivenName))
            {
                sb.Append("GivenName=")
                          .Append(GivenName)
                          .Append(',');
            }
            if (!String.IsNullOrEmpty(Initials))
            {
                sb.Append("Initials=")
                          .Append(Initials)
                          .Append(',');
            }
            if (!String.IsNullOrEmpty(Generation))
            {
                sb.Append("Generation=")
                          .Append(Generation)
                          .Append(',');
            }
            if (!String.IsNullOrEmpty(PostalCode))
            {
                sb.Append("PostalCode=")
                          .Append(PostalCode)
                          .Append(',');
            }
            if (!String.IsNullOrEmpty(DateOfBirth))
            {
                sb.Append("DateOfBirth=")
                          .Append(DateOfBirth)
                          .Append(',');
            }

            if (!String.IsNullOrEmpty(PlaceOfBirth))
            {
                sb.Append("PlaceOfBirth=")
                          .Append(PlaceOfBirth)
                          .Append(',');
            }

            if (!String.IsNullOrEmpty(Gender))
            {
                sb.Append("Gender=")
                          .Append(Gender)
                          .Append(',');
            }

            if (!String.IsNullOrEmpty(CountryOfCitizenship))
            {
                sb.Append("CountryOfCitizenship=")
                          .Append(CountryOfCitizenship)
                          .Append(',');
            }

            if (!String.IsNullOrEmpty(CountryOfResidence))
            {
                sb.Append("CountryOfResidence=")
                          .Append(CountryOfResidence)
                          .Append(',');
            }

            if (!String.IsNullOrEmpty(PostalAddress))
            {
                sb.Append("PostalAddress=")
                          .Append(PostalAddress)
                          .Append(',');
            }

            if (!String.IsNullOrEmpty(EmailAddress))
            {
                sb.Append("EmailAddress=")
                          .Append(EmailAddress)
                          .Append(',');
            }

            // Every pair ends with a comma, so the last character is removed. The length check
            // keeps an object with no attributes from failing here; such an object gives an empty
            // string.
            if (sb.Length > 0)
            {
                sb.Remove(sb.Length - 1, 1);
            }
            return sb.ToString();
        }
        /// <summary>
        /// Returns the first entry of a BouncyCastle value list, or String.Empty
        /// when the list has no entries. Any further values for the same identifier are ignored.
        /// </summary>
        private static String getValue(IList<string> valueList)
        {
            if (valueList.Count > 0)
            {
                return valueList[0];
            }

            return String.Empty;
        }

        /** <summary>
         * Gets the country code.
         * </summary>
         *
         * <value>
         * The country code.
         * </value>
         *
         * <summary>
         * Sets the country code.
         * </summary>
         *
         * <param name="cc"> The cc. </param>
         */

        public String CountryCode
        {
            get { return this.countryCode; }
            set { this.countryCode = value; }
        }

        /** <summary>
         * Wrapper for CountryCode
         * </summary>
         *
         * <value>
         * The c.
         * </value>
         *
         * <summary>
         * Sets the c.
         * </summary>
         *
         * <param name="value"> The value. </param>
         *
         * <seealso cref="CountryCode"/>
         */

        public String CountryCodeAlias
        {
            // Reads and writes the same field as CountryCode, so setting either one changes both.
            get { return this.CountryCode; }
            set { this.CountryCode = value; }
        }

        /** <summary>
         * Gets the organization.
         * </summary>
         *
         * <value>
         * The organization.
         * </value>
         *
         * <summary>
         * Sets the organization.
         * </summary>
         *
         * <param name="org"> The org. </param>
         */

        public String Organization
        {
            get { return this.organization; }
            set { this.organization = value; }
        }

        /** <summary>
         * Wrapper for Organization.
         * </summary>
         *
         * <value>
         * The o.
         * </value>
         *
         * <summary>
         * Sets the o.
         * </summary>
         *
         * <param name="value"> The value. </param>
         *
         * <seealso cref="Organization"/>
         */

        public String OrganizationAlias
        {
            // Shares its storage with Organization.
            get { return this.Organization; }
            set { this.Organization = value; }
        }

        /** <summary>
         * Wrapper for OrganizationUnit
         * </summary>
         *
         * <value>
         * The ou.
         * </value>
         *
         * <summary>
         * Sets the ou.
         * </summary>
         *
         * <param name="value"> The value. </param>
         *
         * <seealso cref="OrganizationUnit"/>
         */

        public String OrganizationUnitAlias
        {
            // Shares its storage with OrganizationUnit.
            get { return this.OrganizationUnit; }
            set { this.OrganizationUnit = value; }
        }

        /** <summary>
         * Gets the organization unit.
         * </summary>
         *
         * <value>
         * The organization unit.
         * </value>
         *
         * <summary>
         * Sets the organization unit.
         * </summary>
         *
         * <param name="ou"> The organization unit to be set. </param>
         */

        public String OrganizationUnit
        {
            get { return this.organizationUnit; }
            set { this.organizationUnit = value; }
        }

        /** <summary>
         * Gets the title.
         * </summary>
         *
         * <value>
         * The title.
         * </value>
         *
         * <summary>
         * Sets the title.
         * </summary>
         *
         * <param name="title"> The title to be set. </param>
         */

        public String Title
        {
            get { return this.title; }
            set { this.title = value; }
        }

        /** <summary>
         * Wrapper for Title.
         * </summary>
         *
         * <value>
         * The t.
         * </value>
         *
         * <summary>
         * Sets the t.
         * </summary>
         *
         * <param name="value"> The value. </param>
         *
         * <seealso cref="Title"/>
         */

        public String TitleAlias
        {
            // Shares its storage with Title.
            get { return this.Title; }
            set { this.Title = value; }
        }

        /** <summary>
         * Gets the name of the common.
         * </summary>
         *
         * <value>
         * The name of the common.
         * </value>
         *
         * <summary>
         * Sets the name of the common.
         * </summary>
         *
         * <param name="cn"> The cn. </param>
         */

        public String CommonName
        {
            get { return this.commonName; }
            set { this.commonName = value; }
        }

        /** <summary>
         * Wrapper for CommonName
         * </summary>
         *
         * <value>
         * The cn.
         * </value>
         *
         * <summary>
         * Sets the cn.
         * </summary>
         *
         * <param name="value"> The value. </param>
         *
         * <seealso cref="CommonName"/>
         */

        public String CommonNameAlias
        {
            // Shares its storage with CommonName. This is the property that the constructor fills
            // when given a bare word.
            get { return this.CommonName; }
            set { this.CommonName = value; }
        }

        /** <summary>
         * Gets the street.
         * </summary>
         *
         * <value>
         * The street.
         * </value>
         *
         * <summary>
         * Sets the street.
         * </summary>
         *
         * <param name="street"> The street to be set. </param>
         */

        public String Street
        {
            get { return this.street; }
            set { this.street = value; }
        }

        /** <summary>
         * Gets the serial number.
         * </summary>
         *
         * <value>
         * The serial number.
         * </value>
         *
         * <summary>
         * Sets the serial number.
         * </summary>
         *
         * <param name="sn"> The serial number to be set. </param>
         */

        public String SerialNumber
        {
            get { return this.serialNumber; }
            set { this.serialNumber = value; }
        }

        /** <summary>
         * Gets the locality.
         * </summary>
         *
         * <value>
         * The locality.
         * </value>
         *
         * <summary>
         * Sets the locality.
         * </summary>
         *
         * <param name="locality"> The locality to be set. </param>
         */

        public String Locality
        {
            get { return this.locality; }
            set { this.locality = value; }
        }

        /** <summary>
         * Wrapper for Locality
         * </summary>
         *
         * <value>
         * The l.
         * </value>
         *
         * <summary>
         * Sets the l.
         * </summary>
         *
         * <param name="value"> The value. </param>
         *
         * <seealso cref="Locality"/>
         */

        public String LocalityAlias
        {
            // Shares its storage with Locality.
            get { return this.Locality; }
            set { this.Locality = value; }
        }

        /** <summary>
         * Gets the state.
         * </summary>
         *
         * <value>
         * The state.
         * </value>
         *
         * <summary>
         * Sets the state.
         * </summary>
         *
         * <param name="state"> The state to be set. </param>
         */

        public String State
        {
            get { return this.state; }
            set { this.state = value; }
        }

        /** <summary>
         * Wrapper for State
         * </summary>
         *
         * <value>
         * The st.
         * </value>
         *
         * <summary>
         * Sets the st.
         * </summary>
         *
         * <param name="value"> The value. </param>
         *
         * <seealso cref="State"/>
         */

        public String StateAlias
        {
            // Shares its storage with State.
            get { return this.State; }
            set { this.State = value; }
        }

        /** <summary>
         * Gets the surname.
         * </summary>
         *
         * <value>
         * The surname.
         * </value>
         *
         * <summary>
         * Sets the surname.
         * </summary>
         *
         * <param name="surname"> The surname to be set. </param>
         */

        public String Surname
        {
            get { return this.surname; }
            set { this.surname = value; }
        }

        /** <summary>
         * Gets the given name.
         * </summary>
         *
         * <value>
         * The name of the given.
         * </value>
         *
         * <summary>
         * Sets the name of the given.
         * </summary>
         *
         * <param name="givenName"> Name of the given. </param>
         */

        public String GivenName
        {
            get { return this.givenName; }
            set { this.givenName = value; }
        }

        /** <summary>
         * Gets the initials.
         * </summary>
         *
         * <value>
         * The initials.
         * </value>
         *
         * <summary>
         * Sets the initials.
         * </summary>
         *
         * <param name="initials"> The initials to be set. </param>
         */

        public String Initials
        {
            get { return this.initials; }
            set { this.initials = value; }
        }

        /** <summary>
         * Gets the name.
         * </summary>
         *
         * <value>
         * The name.
         * </value>
         *
         * <summary>
         * Sets the new name.
         * </summary>
         *
         * <param name="name"> The new name. </param>
         */

        public String Name
        {
            get { return this.name; }
            set { this.name = value; }
        }

        /** <summary>
         * Gets a short, descriptive text.
         * </summary>
         *
         * <value>
         * A short, descriptive text.
         * </value>
         *
         * <summary>
         * Sets the descriptive text.
         * </summary>
         *
         * <param name="description"> The descriptive. </param>
         */

        public String Description
        {
            // This value can be set and read, but no key parses it, ToString does not write it,
            // and it is not converted to or from the BouncyCastle name.
            get { return this.description; }
            set { this.description = value; }
        }

        /** <summary>
         * Gets the generation.
         * </summary>
         *
         * <value>
         * The generation.
         * </value>
         *
         * <summary>
         * Sets the generation.
         * </summary>
         *
         * <param name="generation"> The generation to be set. </param>
         */

        public String Generation
        {
            get { return this.generation; }
            set { this.generation = value; }
        }

        /** <summary>
         * Gets the postal code.
         * </summary>
         *
         * <value>
         * The postal code.
         * </value>
         *
         * <summary>
         * Sets the postal code.
         * </summary>
         *
         * <param name="postalCode"> The postal code to be set. </param>
         */

        public String PostalCode
        {
            get { return this.postalCode; }
            set { this.postalCode = value; }
        }

        /** <summary>
         * Gets the date of birth.
         * </summary>
         *
         * <value>
         * The date of birth.
         * </value>
         *
         * <summary>
         * Sets the date of birth.
         * </summary>
         *
         * <param name="dateOfBirth"> The date of birth to be set. </param>
         */

        public String DateOfBirth
        {
            get { return this.dateOfBirth; }
            set { this.dateOfBirth = value; }
        }

        /** <summary>
         * Gets the place of birth.
         * </summary>
         *
         * <value>
         * The place of birth.
         * </value>
         *
         * <summary>
         * Sets the birth place.
         * </summary>
         *
         * <param name="placeOfBirth"> The place of birth to be set. </param>
         */

        public String PlaceOfBirth
        {
            get { return this.placeOfBirth; }
            set { this.placeOfBirth = value; }
        }

        /** <summary>
         * Gets the gender.
         * </summary>
         *
         * <value>
         * The gender.
         * </value>
         *
         * <summary>
         * Sets the gender.
         * </summary>
         *
         * <param name="gender"> The gender to be set. </param>
         */

        public String Gender
        {
            get { return this.gender; }
            set { this.gender = value; }
        }

        /** <summary>
         * Gets the country of citizenship.
         * </summary>
         *
         * <value>
         * The country of citizenship.
         * </value>
         *
         * <summary>
         * Sets the country of citizenship.
         * </summary>
         *
         * <param name="countryOfCitizenship"> The country of citizenship to be set. </param>
         */

        public String CountryOfCitizenship
        {
            get { return this.countryOfCitizenship; }
            set { this.countryOfCitizenship = value; }
        }

        /** <summary>
         * Gets the country of residence.
         * </summary>
         *
         * <value>
         * The country of residence.
         * </value>
         *
         * <summary>
         * Sets the country of residence.
         * </summary>
         *
         * <param name="countryOfResidence">The country of residence to be set. </param>
         */

        public String CountryOfResidence
        {
            get { return this.countryOfResidence; }
            set { this.countryOfResidence = value; }
        }

        /** <summary>
         * Gets the  telephone number.
         * </summary>
         *
         * <value>
         * The telephone number.
         * </value>
         *
         * <summary>
         * Sets the telephone number.
         * </summary>
         *
         * <param name="telephoneNumber"> The telephone number to be set. </param>
         */

        public String TelephoneNumber
        {
            // This value can be set and read, but no key parses it, ToString does not write it,
            // and it is not converted to or from the BouncyCastle name.
            get { return this.telephoneNumber; }
            set { this.telephoneNumber = value; }
        }

        /** <summary>
         * Gets the postal address.
         * </summary>
         *
         * <value>
         * The postal address.
         * </value>
         *
         * <summary>
         * Sets the postal address.
         * </summary>
         *
         * <param name="postalAddress"> The postal address to be set. </param>
         */

        public String PostalAddress
        {
            get { return this.postalAddress; }
            set { this.postalAddress = value; }
        }

        /** <summary>
         * Gets the email address.
         * </summary>
         *
         * <value>
         * The email address.
         * </value>
         *
         * <summary>
         * Sets the email address.
         * </summary>
         *
         * <param name="emailAddress"> The email address to be set. </param>
         */

        public String EmailAddress
        {
            get { return this.emailAddress; }
            set { this.emailAddress = value; }
        }
    }
}
