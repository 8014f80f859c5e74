using System;
using System.DirectoryServices.Protocols;
using System.IO;
using System.DirectoryServices;
using CalvoRia.Pgp;
using SearchScope = System.DirectoryServices.SearchScope;

    namespace CalvoRia.Pgp.Net 
	{

            /// <summary>
            /// The client for submitting and retrieving keys from OpenPGP keyservers supporting the LDAP protocol.
            /// </summary>
            /// <remarks>See: OpenPGP HTTP Keyserver Protocol draft: http://www.ietf.org/internet-drafts/draft-shaw-openpgp-hkp-00.txt 
            /// for more information about the protocol specifications. And LDIF [RFC 2849] for information about the LDIF format of the submitted
            /// keystrings.
            /// </remarks>
            public class LdapClient : IKeyServerClient
            {

                /// <summary>
                /// A null username selects anonymous authentication in GetConnection.
                /// </summary>
                private string username;

                private string password;

                /// <summary>
                /// Gets or Sets whether partial matching be used on keyservers connection.
                /// </summary>
                public bool PartialMatchUserIds
                {
                    get 
                    {
                        return partialMatch;
                    }
                    set 
                    {
                        partialMatch = value;
                    }
                }

                /// <summary>
                /// Gets or sets the timeout for the connection on the keyserver.
                /// </summary>
                public int Timeout
                {
                    get
                    {
                        return timeoutMs;
                    }
                    set 
                    {
                        timeoutMs = value;
                    }
                }

                private string host = "";

                /// <summary>
                /// 389 is the standard LDAP port.
                /// </summary>
                private int port = 389;

                /// <summary>
                /// A helper for buildng KeyPairInformation instances from public key byte array.
                /// </summary>
                private CalvoRia.Pgp.KeyStore ks = new CalvoRia.Pgp.KeyStore();

                private bool partialMatch = true;

                /// <summary>
                /// 20000 ms is 20 seconds.
                /// </summary>
                private int timeoutMs = 20000;

                /// <summary>
                /// Creates a new instance of this client and connects to the specified host with default port 389. Uses Anonymous authentication.
                /// </summary>
                /// <param name="host">The keyserver's host name.</param>
                public LdapClient(string host)
                {
                    this.host = host;
                }

                /// <summary>
                /// Creates a new instance of this client and connects to the specified host and port. Uses Anonymous authentication.
                /// </summary>
                /// <param name="host">The keyserver's host name.</param>
                /// <param name="port">The keyserver's port.</param>
                public LdapClient(string host, int port)
                {
                    this.host = host;
                    this.port = port;
                }

                /// <summary>
                /// Creates a new instance of this client and connects to the specified host and port using the specified authentication information.
                /// </summary>
                /// <param name="host">The keyserver's host name.</param>
                /// <param name="port">The keyserver's port.</param>
                /// <param name="username">The username.</param>
                /// <param name="password">The user's password.</param>
                public LdapClient(string host, int port, string username, string password)
                {
                    this.host = host;
                    this.port = port;
                    this.username = username;
                    this.password = password;
                }

                /// <summary>
                /// Creates and initializes a modification instance for a attribute in a referenced object on the directory server 
                /// using string value.
                /// </summary>
                /// <param name="name">The name of the DirectoryAttributeModification</param>
                /// <param name="value">The value of the DirectoryAttributeModification</param>
                private DirectoryAttributeModification CreateModificationAttr(string name, string value)
                {
                    DirectoryAttributeModification mod = new DirectoryAttributeModification();
                    mod.Operation = DirectoryAttributeOperation.Replace;
                    mod.Name = name;
                    mod.Add(value);
                    return mod;
                }

                /// <summary>
                /// Creates and initializes a modification instance for a attribute in a referenced object on the directory server
                /// using byte array value.
                /// </summary>
                /// <param name="name">The name of the DirectoryAttributeModification</param>
                /// <param name="value">The value of the DirectoryAttributeModification</param>
                private DirectoryAttributeModification CreateModificationAttr(string name, byte[] value)
                {
                    DirectoryAttributeModification mod = new DirectoryAttributeModification();
                    mod.Operation = DirectoryAttributeOperation.Replace;
                    mod.Name = name;
                    mod.Add(value);
                    return mod;
                }

                /// <summary>
                /// Submits a public key to the remote keyserver.
                /// </summary>
                /// <param name="key">The KeyPairInformation, containing the key data, to be submitted.</param>
                /// <returns>A boolean value indicating whether the submission was successful.</returns>
                [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
                public bool SubmitKey(KeyPairInformation key)
                {
                    return SubmitKey(key.ExportPublicKeyAsBytes());
                }

                /// <summary>
                /// Submits a public key to the remote keyserver.
                /// </summary>
                /// <param name="keyBytes">The byte array of the key.</param>
                /// <returns>A boolean value indicating whether the submission was successful.</returns>
                [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
                public bool SubmitKey(byte[] keyBytes)
                {
                    try
                    {

                        string keysDN = GetKeysDN();
                        DirectoryEntry entry = GetConnection(keysDN);

                        // The helper store is cleared first so the import yields only the key that
                        // was just submitted and not one left over from an earlier call.
                        ks.Purge();
                        KeyPairInformation keyInfo = ks.ImportPublicKey(new MemoryStream(keyBytes));
                        // Key ids are stored as 16 uppercase hex digits with leading zeros, so
                        // lookups and the DN match the stored text exactly. For example, 0x1A2B
                        // becomes "0000000000001A2B".
                        string keyId = keyInfo.KeyId.ToString("X").ToUpper().PadLeft(16, '0');

                        // The search starts at the key area, so only entries under that DN are
                        // checked for the cert id.
                        DirectorySearcher ctrl = new DirectorySearcher(entry);
                        ctrl.Filter = "(pgpCertID=" + keyId + ")";
                        ctrl.SizeLimit = int.MaxValue;
                        ctrl.PropertiesToLoad.Add("pgpCertID");

                        // An existing entry is changed through a protocol-level modify request.
                        // Otherwise a new child entry is created under the key area. Only the
                        // pgpCertID attribute is loaded because the search only tests for
                        // existence.
                        if (ctrl.FindOne() != null)
                        {
                            LdapConnection con = new LdapConnection(host + ":" + port);

                            ModifyRequest req = new ModifyRequest();
                            req.Modifications.Add(CreateModificationAttr("pgpCertID", keyId));
                            req.Modifications.Add(CreateModificationAttr("pgpKeyID", keyInfo.KeyIdHex));
                            req.Modifications.Add(CreateModificationAttr("pgpKeyType", keyInfo.Algorithm));
                            // The key size is zero-padded to five digits, so 2048 becomes "02048".
                            req.Modifications.Add(CreateModificationAttr("pgpKeySize", Convert.ToString(keyInfo.KeySize).PadLeft(5, '0')));
                            // Times are written as 14 digits (year, month, day, hour, minute,
                            // second) followed by "Z".
                            req.Modifications.Add(CreateModificationAttr("pgpKeyCreateTime", keyInfo.CreationTime.ToString("yyyyMMddHHmmss") + "Z"));
                            // DateTime.MaxValue stands for a key without expiry. In that case the
                            // expire attribute is left out.
                            if (keyInfo.ExpirationTime < DateTime.MaxValue)
                            {
                                string expirationTime = keyInfo.ExpirationTime.ToString("yyyyMMddHHmmss") + "Z";
                                req.Modifications.Add(CreateModificationAttr("pgpKeyExpireTime", expirationTime));
                            }
                            req.Modifications.Add(CreateModificationAttr("pgpDisabled", "0"));
                            req.Modifications.Add(CreateModificationAttr("pgpRevoked", keyInfo.Revoked ? "1" : "0"));
                            req.Modifications.Add(CreateModificationAttr("pgpUserID", keyInfo.UserId));
                            req.Modifications.Add(CreateModificationAttr("pgpSignerID", keyId));
                            // Only the first public subkey is recorded. A key with no subkeys gets
                            // no pgpSubKeyID.
                            if (keyInfo.PublicSubKeys.Length > 0)
                            {
                                req.Modifications.Add(CreateModificationAttr("pgpSubKeyID", keyInfo.PublicSubKeys[0].KeyID.ToString("X").ToUpper().PadLeft(16, '0')));
                            }
                            req.Modifications.Add(CreateModificationAttr("objectClass", "pgpKeyInfo"));
                            req.Modifications.Add(CreateModificationAttr("pgpKey", keyBytes));

                            // The target DN has the same form as the RDN used when the entry is
                            // created, so a modify reaches the entry an earlier add produced.
                            string dn = "pgpCertID=" + keyId + "," + keysDN;

                            req.DistinguishedName = @dn;

                            // The request is sent with LDAP version 3 on a fresh connection to
                            // host:port, binding anonymously only when no username was given.
                            con.SessionOptions.ProtocolVersion = 3;
                            if (username == null)
                            {
                                con.AuthType = AuthType.Anonymous;
                            }
                            else
                            {
                                con.Credential = new System.Net.NetworkCredential(username, password);
                            }
                            DirectoryResponse resp = con.SendRequest(req);
                            // A non-success result code becomes false instead of an exception.
                            return (resp.ResultCode == ResultCode.Success);
                        }
                        else
                        {
                            // The new entry is named by its 16-digit cert id and uses the
                            // pgpKeyInfo object class.
                            DirectoryEntry newKey = entry.Children.Add(string.Format("pgpCertID={0}", keyId), "pgpKeyInfo");
                            newKey.Properties["pgpCertID"].Add(keyId);
                            newKey.Properties["pgpKeyID"].Add(keyInfo.KeyIdHex);
                            newKey.Properties["pgpKeyType"].Add(keyInfo.Algorithm);
                            newKey.Properties["pgpKeySize"].Add(Convert.ToString(keyInfo.KeySize).PadLeft(5, '0'));
                            string creationTime = keyInfo.CreationTime.ToString("yyyyMMddHHmmss") + "Z";
                            newKey.Properties["pgpKeyCreateTime"].Add(creationTime);
                            if (keyInfo.ExpirationTime < DateTime.MaxValue)
                            {
                                string expirationTime = keyInfo.ExpirationTime.ToString("yyyyMMddHHmmss") + "Z";
                                newKey.Properties["pgpKeyExpireTime"].Add(expirationTime);
                            }
                            newKey.Properties["pgpDisabled"].Add("0");
                            newKey.Properties["pgpRevoked"].Add(keyInfo.Revoked ? "1" : "0");
                            // On the add path the user id gets a trailing NUL character appended.
                            // The modify path stores it without one.
                            newKey.Properties["pgpUserID"].Add(keyInfo.UserId + "\0");
                            newKey.Properties["pgpSignerID"].Add(keyId);
                            if (keyInfo.PublicSubKeys.Length > 0)
                            {
                                newKey.Properties["pgpSubKeyID"].Add(keyInfo.PublicSubKeys[0].KeyID.ToString("X").ToUpper().PadLeft(16, '0'));
                            }
                            newKey.Properties["objectClass"].Add("pgpKeyInfo");
                            // The key is stored armored, as the lookups return it (DirectoryEntry under
                            // Mono writes text values only).
                            newKey.Properties["pgpKey"].Add(keyInfo.ExportPublicKeyAsString());
                            // Nothing is written to the directory until this call.
                            newKey.CommitChanges();
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Every failure, including import errors, reaches the caller as
                        // LdapKeyServerException with the original message and the cause as inner
                        // exception.
                        throw new LdapKeyServerException(ex.Message, ex);
                    }
                }

                /// <summary>
                /// Gets a public key from the LDAP by a long key identifier.
                /// </summary>
                /// <param name="keyId">The 64-bit key identifier.</param>
                /// <returns>An armored public key as byte array or an empty byte array if no key with this identifier was found.</returns>
                public byte[] GetKeyByKeyId(long keyId)
                {
                    // Only the last 8 hex digits, the short id, are searched. For example,
                    // 0x1122334455667788 becomes "55667788". Ids with fewer than 8 digits are
                    // passed unpadded, so 0xABC is searched as "ABC". A negative value formats as
                    // 16 two's-complement digits and is cut the same way.
                    string hexId = keyId.ToString("X").ToUpper();
                    if (hexId.Length < 8)
                    {
                        return GetKeyByKeyHexId(hexId);
                    }
                    else
                    {
                        return GetKeyByKeyHexId(hexId.Substring(hexId.Length - 8));
                    }
                }

                /// <summary>
                /// Gets a public key from the LDAP by a hex key identifier.
                /// </summary>
                /// <param name="keyHexId">The hex key identifier.</param>
                /// <returns>An armored public key as byte array or an empty byte array if no key with this identifier was found.</returns>
                public byte[] GetKeyByKeyIdHex(string keyHexId)
                {
                    return GetKeyByKeyHexId(keyHexId);
                }

                /// <summary>
                /// Gets a public key from the LDAP by a hex key identifier.
                /// </summary>
                /// <param name="keyHexId">The hex key identifier.</param>
                /// <returns>An armored public key as byte array or an empty byte array if no key with this identifier was found.</returns>
                [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
                public byte[] GetKeyByKeyHexId(string keyHexId)
                {
                    try
                    {

                        string keysDN = GetKeysDN();
                        DirectoryEntry entry = GetConnection(keysDN);

                        DirectorySearcher ctrl = new DirectorySearcher(entry);
                        // The id is escaped so characters such as '*' or '(' are matched literally
                        // and cannot change the filter.
                        ctrl.Filter = "(pgpKeyID=" + EscapeFilterValue(keyHexId) + ")";
                        ctrl.SizeLimit = int.MaxValue;
                        ctrl.SearchScope = SearchScope.Subtree;
                        ctrl.PropertiesToLoad.Add("pgpKey");

                        SearchResultCollection srcoll = ctrl.FindAll();
                        // Only the first match is returned, even when several entries carry the
                        // id. An empty array means no match.
                        foreach (SearchResult rs in srcoll)
                        {
                            // The pgpKey value may come back as raw bytes or as text, depending on
                            // how the server returns it.
                            byte[] keyBytes = ConvertKeyDataToBytes(rs.Properties["pgpKey"][0]);
                            return keyBytes;
                        }
                        return new byte[0];
                    }
                    catch (Exception ex)
                    {
                        throw new LdapKeyServerException(ex.Message, ex);
                    }
                }

                /// <summary>
                /// Raw bytes are returned as they are and strings are converted with ASCII. Any
                /// other value type throws.
                /// </summary>
                private byte[] ConvertKeyDataToBytes(object key)
                {
                    if (key is byte[])
                    {
                        return (byte[])key;
                    }
                    else if (key is string)
                    {
                        return System.Text.Encoding.ASCII.GetBytes((string)key);
                    }
                    throw new DirectoryServicesCOMException(string.Format("Unknown key object retrieved: {0}", key.ToString()));
                }

                /// <summary>
                /// Gets a public key from the LDAP by a User id (eg. email address).
                /// </summary>
                /// <param name="userId">The user id.</param>
                /// <returns>An armored public key as byte array or an empty byte array if no key with this identifier was found.</returns>
                [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
                public byte[] GetKeyByUserId(string userId)
                {
                    try
                    {

                        string keysDN = GetKeysDN();
                        DirectoryEntry entry = GetConnection(keysDN);

                        DirectorySearcher ctrl = new DirectorySearcher(entry);
                        if (partialMatch)
                        {
                            // The wildcards are added after escaping, so a '*' inside userId is
                            // matched literally and only the surrounding ones act as wildcards.
                            ctrl.Filter = "(pgpUserID=*" + EscapeFilterValue(userId) + "*)";
                        }
                        else
                        {
                            ctrl.Filter = "(pgpUserID=" + EscapeFilterValue(userId) + ")";
                        }
                        ctrl.SizeLimit = int.MaxValue;
                        ctrl.SearchScope = SearchScope.Subtree;
                        ctrl.PropertiesToLoad.Add("pgpKey");

                        SearchResultCollection srcoll = ctrl.FindAll();
                        foreach (SearchResult rs in srcoll)
                        {
                            // The first entry found wins. With partial matching, that may be any
                            // key whose user id contains the text.
                            byte[] keyBytes = ConvertKeyDataToBytes(rs.Properties["pgpKey"][0]);
                            return keyBytes;
                        }
                        return new byte[0];
                    }
                    catch (Exception ex)
                    {
                        throw new LdapKeyServerException(ex.Message, ex);
                    }
                }

                /// <summary>
                /// Escapes the characters that have a special meaning in an LDAP search filter value.
                /// </summary>
                /// <param name="value">The raw value.</param>
                /// <returns>The escaped value.</returns>
                private static string EscapeFilterValue(string value)
                {
                    // Null and empty input are returned unchanged.
                    if (string.IsNullOrEmpty(value))
                    {
                        return value;
                    }
                    System.Text.StringBuilder sb = new System.Text.StringBuilder(value.Length);
                    foreach (char ch in value)
                    {
                        switch (ch)
                        {
                            // Each special character is replaced by a backslash and its two-digit
                            // hex code, so "a*b" becomes "a\2ab".
                            case '\\': sb.Append("\\5c"); break;
                            case '*': sb.Append("\\2a"); break;
                            case '(': sb.Append("\\28"); break;
                            case ')': sb.Append("\\29"); break;
                            case '\0': sb.Append("\\00"); break;
                            default: sb.Append(ch); break;
                        }
                    }
                    return sb.ToString();
                }

                /// <summary>
                /// Returns a ldap://host:port/namingContext query.
                /// </summary>
                private DirectoryEntry GetConnection()
                {
                    // An empty path addresses the server root, which GetKeysDN reads as the root
                    // DSE.
                    return GetConnection(string.Empty);
                }

                /// <summary>
                /// Creates an LDAP connection to the specified host, port, username and password.
                /// </summary>
                /// <param name="query">The base query.</param>
                /// <returns>Directory Entry initialized with all the information.</returns>
                private DirectoryEntry GetConnection(string query)
                {
                    if (!string.IsNullOrEmpty(query) && !query.ToUpper().Contains("LDAP://"))
                    {
                        query = "/" + query;
                    }
                    string servername = query.ToUpper().Contains("LDAP://") ? query : "LDAP://" + host + ":" + port + query;
                    DirectoryEntry dirEntry = null;
                    // The connection is anonymous only when no username was given. An empty-string
                    // username still uses the credential constructor.
                    if (username == null)
                    {
                        dirEntry = new DirectoryEntry(servername);
                        dirEntry.AuthenticationType = AuthenticationTypes.Anonymous;
                    }
                    else
                    {
                        dirEntry = new DirectoryEntry(servername, username, password);
                    }
                    return dirEntry;
                }

                /// <summary>
                /// Gets the base distinguished name for the keys part of the directory using the root DSE object.
                /// </summary>
                [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope")]
                private string GetKeysDN()
                {
                    try
                    {

                        DirectoryEntry rootDSE = GetConnection();
                        DirectorySearcher ctrl = new DirectorySearcher(rootDSE);
                        // Base scope reads only the root entry itself, which lists the server's
                        // naming contexts.
                        ctrl.SearchScope = SearchScope.Base;
                        ctrl.PropertiesToLoad.Add("namingContexts");

                        SearchResult rs = ctrl.FindOne();

                        // The first naming context is taken as the one holding the server info
                        // entry.
                        string defaultNamingContext = rs.Properties["namingContexts"][0].ToString();

                        SearchResult res;
                        // The server info entry is looked up first under the naming context. If
                        // that raises a COMException, it is looked up again at the bare
                        // "cn=pgpServerInfo" path.
                        try
                        {
                            DirectoryEntry e = GetConnection(@"cn=pgpServerInfo," + defaultNamingContext);
                            DirectorySearcher c = new DirectorySearcher(e);
                            c.Filter = "(objectClass=*)";
                            c.SearchScope = SearchScope.Subtree;
                            c.PropertiesToLoad.Add("pgpBaseKeySpaceDN");

                            res = c.FindOne();
                        }
                        catch (System.Runtime.InteropServices.COMException)
                        {
                            DirectoryEntry e = GetConnection(@"cn=pgpServerInfo");
                            DirectorySearcher c = new DirectorySearcher(e);
                            c.Filter = "(objectClass=*)";
                            c.SearchScope = SearchScope.Subtree;
                            c.PropertiesToLoad.Add("pgpBaseKeySpaceDN");

                            res = c.FindOne();
                        }

                        // FindOne returns null when nothing matches. The index then fails, and
                        // that failure is wrapped like any other.
                        string keysDN = res.Properties["pgpBaseKeySpaceDN"][0].ToString();
                        // When the attribute arrives as a byte array, ToString yields only the
                        // type name, so the bytes are decoded as ASCII instead.
                        if ("System.Byte[]".Equals(keysDN))
                        {
                            keysDN = System.Text.Encoding.ASCII.GetString((byte[])res.Properties["pgpBaseKeySpaceDN"][0]);
                        }
                        return keysDN;
                    }
                    catch (Exception ex)
                    {
                        throw new LdapKeyServerException(ex.Message, ex);
                    }
                }
            }

            /// <summary>
            /// The exception thrown by the LdapClient.
            /// </summary>
            public class LdapKeyServerException : DirectoryServicesCOMException
            {
                /// <summary>
                /// Constructs a new instance of the LdapKeyServerException class with a specified error message and a reference to the inner exception that
                /// is the cause of this exception.
                /// </summary>
                /// <param name="message">A string that describes the error.</param>
                /// <param name="underlying">The exception that is the cause for this exception. If null, then no inner exception is specified.</param>
                public LdapKeyServerException(string message, Exception underlying) : base(message, underlying)
                {
                }
            }
    }
