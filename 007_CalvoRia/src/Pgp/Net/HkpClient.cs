/*
 * Looks up and submits PGP public keys on an HKP keyserver over HTTP or HTTPS. Every request goes
 * through a WebClient subclass that puts the configured timeout on each request, sent to a base
 * URL that FormatUri rebuilds on each call from the server name, port and HTTPS flag. Lookups send
 * an op=get query to /pks/lookup, download the whole reply as text, then scan it line by line for
 * armored public key blocks. A lookup returns an empty byte array, never null, when no block
 * begins. Submission imports the given bytes into a KeyStore, exports the first key's public part
 * and posts it as form field keytext to /pks/add.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.IO;

namespace CalvoRia.Pgp.Net
{
    /// <summary>
    /// HKP (HTTP Keyserver Protocol) client in .Net
    ///
    /// It can be used to try in automatically retrieve Public PGP/GPG keys using their email.
    ///
    /// PGP/GPG protocols use (email) Ids.
    /// </summary>
    public class HkpClient
    {
        private static System.Net.Security.RemoteCertificateValidationCallback RemoteCertificateValidationHandler = null;
        internal string serverName = string.Empty;
        internal int port;
        internal bool useHttps;

        private string userAgent = "Mozilla/5.0";
        private bool partialMatch = true;
        /// <summary>
        /// Milliseconds. It is read when a client is created, so a change affects only later
        /// requests.
        /// </summary>
        private int timeoutMs = 1000 * 20; //20 seconds
        
        public HkpClient(string name)
            : this(name, false)
        {
        }
       
        /// <summary>
        /// Port stays 0, so the port comes from a scheme prefix in the name or is left out of the
        /// URL.
        /// </summary>
        public HkpClient(string name, bool useHttps)
        {
            this.serverName = name;
            this.useHttps = useHttps;
        }

        public HkpClient(string name, int port)
        {
            this.serverName = name;
            this.port = port;
        }

        public HkpClient(string name, int port, bool useHttps)
        {
            this.serverName = name;
            this.port = port;
            this.useHttps = useHttps;
        }

        /// <summary>
        /// "¨true" enables partial/incomplete user Ids; ¨false" enables ONLY exact match. By default it is TRUE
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

        public int Timeout
        {
            get { return timeoutMs; }
            set { timeoutMs = value; }
        }

        /**
         * Retrieves a Public Key using its 4-byte/8-nibble hex representation 
         * (short or long)
         * @param keyIdHex Hexadecimal representation of the Key Id
         */
        public byte[] GetKeyByKeyIdHex(string keyIdHex)
        {
            // The "0x" prefix makes the server treat the search term as a key id, for example
            // "1234ABCD" is sent as "0x1234ABCD".
            return findKeyById("0x" + keyIdHex);
        }

        /// <summary>
        /// retrieves a KEY by a User ID (email)
        /// </summary>
        /// <param name="userId">user ID (email address)</param>
        /// <returns>array of bytes representing the first PGP key that it finds for the specified email address</returns>
        public byte[] GetKeyByUserId(string userId)
        {
            return findKeyById(userId);
        }

        /// <summary>
        /// All blocks in the reply come back together as one byte array, cut after the last END
        /// marker.
        /// </summary>
        public byte[] GetKeysByUserId(string userId)
        {
            return findKeysById(userId);
        }

        /**
         * Retrieves a Public Key using its Key Id; all
         * 8 bytes/16 nibbles of its hex representation are searched
         * @param keyId the Key Id
         */
        public byte[] GetKeyByKeyId(long keyId)
        {
            // X16 pads to 16 uppercase hex digits, for example 0x1234 becomes "0000000000001234".
            string keyHex = keyId.ToString("X16");
            return GetKeyByKeyIdHex(keyHex);
        }

        /// <summary>
        /// Adds (submits) supplied key to memory of the keyserver and also propagates it on the network
        /// </summary>
        /// <param name="keyBytes"></param>
        public void SubmitKey(byte[] keyBytes)
        {
            KeyStore ring = new KeyStore();            
            // Only keys[0] is exported, so the input must hold at least one key.
            KeyPairInformation[] keys = ring.ImportKeyRing(new MemoryStream(keyBytes));

            MemoryStream outStream = new MemoryStream();
            ring.ExportPublicKey(outStream, keys[0].KeyId, true);

            using (WebClient wb = CreateWebClient())
            {                
                wb.Headers.Add("User-Agent", userAgent);
                NameValueCollection data = new NameValueCollection();

                // The exported bytes are decoded as ASCII before being sent as the form value.
                data["keytext"] = Encoding.ASCII.GetString(outStream.ToArray());

                // UploadValues posts the collection as a URL-encoded form.
                wb.UploadValues(FormatUri() + "/pks/add", data);
            }
        }

        #region internal methods
        private byte[] findKeyById(String id)
        {
            // This empty array is what callers get when no BEGIN line appears or no END line
            // follows it.
            byte[] publicKey = new byte[] { };

            bool found = false;

            string rawResult = string.Empty;

            using (WebClient wb = CreateWebClient())
            {
                // WebClient appends these as the query string, for example
                // ?op=get&search=0x1234ABCD.
                wb.QueryString.Add("op", "get");
                wb.QueryString.Add("search", id);

                // exact match only
                if (!partialMatch)
                {
                    wb.QueryString.Add("exact", "on");
                }

                // FormatUri runs before each request, so changes to the server settings take
                // effect on the next lookup.
                rawResult = wb.DownloadString(this.FormatUri() + "/pks/lookup");
            }

            string line = null;
            StringBuilder keyString = new StringBuilder();

            //call to web service succeeded
            StringReader serverReader = new StringReader(rawResult);

            // Skips lines until one equals the BEGIN marker exactly, so a marker with leading or
            // trailing spaces is not found.
            do
            {
                line = serverReader.ReadLine();
                if (line == null)
                {
                    // end of the stream reached
                    return publicKey;
                }
            } while (!line.Equals("-----BEGIN PGP PUBLIC KEY BLOCK-----"));

            keyString.Append(line).Append(Environment.NewLine);

            // Copies lines up to the first END marker only. If the reply ends first, found stays
            // false and the empty array is returned.
            while ((line = serverReader.ReadLine()) != null)
            {
                if (line.Equals("-----END PGP PUBLIC KEY BLOCK-----"))
                {
                    keyString.Append(line);

                    found = true;
                    break;
                }
                else
                {
                    keyString.Append(line).Append(Environment.NewLine);
                }
            }

            if (found)
            {
                publicKey = Encoding.ASCII.GetBytes(keyString.ToString());
            }

            return publicKey;
        }

        private string FormatUri()
        {
            // Uses local copies so the fields are never changed.
            bool useSSL = useHttps;
            int serverPort = port;
            string serverUrl = serverName;

            if (serverUrl.StartsWith("hkp://"))
            {
                serverUrl = serverUrl.Remove(0, "hkp://".Length);
                if (serverPort == 0)
                {
                    serverPort = 11371;
                }
            }
            else if (serverUrl.StartsWith("hkps://"))
            {
                serverUrl = serverUrl.Remove(0, "hkps://".Length);
                if (serverPort == 0)
                {
                    serverPort = 443;
                }

                useSSL = true;
            }
            else if (serverUrl.StartsWith("http://"))
            {
                serverUrl = serverUrl.Remove(0, "http://".Length);
                useSSL = false;
            }
            else if (serverUrl.StartsWith("https://"))
            {
                serverUrl = serverUrl.Remove(0, "https://".Length);
                useSSL = true;
            }

            if (useSSL)
            {
                // This sets a process-wide callback that affects every later HTTPS request in the
                // application, not just this client. It accepts a certificate only when there are
                // no policy errors.
                ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, policyErrors) =>
                {
                    return policyErrors == System.Net.Security.SslPolicyErrors.None;
                };
            }

            
            return (useSSL ? "https://" : "http://") + serverUrl + (serverPort > 0 ? (":" + serverPort) : string.Empty);
        }

        private byte[] findKeysById(string id)
        {
            byte[] publicKey = new byte[] { };

            bool found = false;

            string rawResult = string.Empty;

            using (WebClient wb = CreateWebClient())
            {
                wb.QueryString.Add("op", "get");
                wb.QueryString.Add("search", id);

                // exact match only
                if (!partialMatch)
                {
                    wb.QueryString.Add("exact", "on");
                }

                rawResult = wb.DownloadString(this.FormatUri() + "/pks/lookup");
                
            }

            string line = null;
            StringBuilder keyString = new StringBuilder();

            //call to web service succeeded
            StringReader serverReader = new StringReader(rawResult);

            do
            {
                line = serverReader.ReadLine();
                if (line == null)
                {
                    // end of the stream reached
                    return publicKey;
                }
            } while (!line.Equals("-----BEGIN PGP PUBLIC KEY BLOCK-----"));

            keyString.Append(line).Append(Environment.NewLine);

            // Set as soon as the BEGIN line is found. Unlike the single-key lookup, found never
            // depends on an END line.
            found = true;
            // Copies every remaining line, including any text after the last block. That text is
            // trimmed off below.
            while ((line = serverReader.ReadLine()) != null)
            {
                
                keyString.Append(line).Append(Environment.NewLine);                
            }

            // Here line is null, so Append adds nothing and only one extra newline is written.
            keyString.Append(line).Append(Environment.NewLine);

            if (found)
            {
                string extract = keyString.ToString();
                // Cuts at the last END marker, for example two blocks followed by trailing page
                // text keep both blocks and drop the text. With no END marker the whole text from
                // the first BEGIN is returned.
                if (extract.IndexOf("-----END PGP PUBLIC KEY BLOCK-----") != -1)
                {
                    publicKey = Encoding.ASCII.GetBytes(extract.Substring(0, extract.LastIndexOf("-----END PGP PUBLIC KEY BLOCK-----") + "-----END PGP PUBLIC KEY BLOCK-----".Length));
                }
                else
                {
                    publicKey = Encoding.ASCII.GetBytes(extract);
                }
                 
            }

            return publicKey;
        }

        /// <summary>
        /// Each request gets a new client, so query strings and headers never carry over between
        /// calls.
        /// </summary>
        private WebClient CreateWebClient()
        {
            return new MyWebClient(timeoutMs);
        }

        /// <summary>
        /// Overrides GetWebRequest so that every request this client makes uses the given timeout.
        /// </summary>
        class MyWebClient : WebClient
        {
            private int timeout  = 100;

            internal MyWebClient(int timeout)
            {
                this.timeout = timeout;
            }

            protected override WebRequest GetWebRequest(Uri uri)
            {
                WebRequest webRequest = base.GetWebRequest(uri);
                // WebRequest.Timeout is in milliseconds and governs synchronous calls such as
                // DownloadString and UploadValues.
                webRequest.Timeout = timeout;
                return webRequest;
            }
        }

        #endregion
    }
}
