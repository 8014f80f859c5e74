namespace CalvoRia.Pgp.Net
{
    using System;
    using System.Collections.Specialized;
    using System.IO;
    using System.Net;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Net.Security;
    using CalvoRia.Pgp;

	public class HkpClient : IKeyServerClient
    {
        internal String serverName = String.Empty;
        internal int port = 0;
        internal bool useHttps = false;
        private String userAgent = "Mozilla/5.0";
        private bool partialMatch = true;
        private int timeoutMs = 20000;

        public bool PartialMatchUserIds
        {
            get { return this.partialMatch; }
            set { this.partialMatch = value; }
        }

        public int Timeout
        {
            get { return this.timeoutMs; }
            set { this.timeoutMs = value; }
        }

        /// <param name="name">The name of the HKP server</param>
        public HkpClient(string name)
            : this(name, false)
        {
        }

        /// <param name="name">The name of the HKP server</param>
        /// <param name="useHttps">Use https to contact the server</param>
        public HkpClient(String name, bool useHttps)
        {
            this.serverName = name;
            this.useHttps = useHttps;
        }

        /// <param name="name">The name of the HKP server</param>
        /// <param name="port">Port on the HKP server to request with</param>
        public HkpClient(String name, int port)
        {
            this.serverName = name;
            this.port = port;
        }

        /// <param name="name">The name of the HKP server</param>
        /// <param name="port">Port on the HKP server to request with</param>
        /// <param name="useHttps">Use https to connect with the key server</param>
        public HkpClient(String name, int port, bool useHttps)
        {
            this.serverName = name;
            this.port = port;
            this.useHttps = useHttps;
        }

        /// <param name="keyIdHex">Hex string of the requested key ID. CASE SENSITIVE</param>
        public byte[] GetKeyByKeyIdHex(String keyIdHex)
        {
            // The "0x" prefix makes the server treat the search as a key ID and not as user ID
            // text.
            return this.findKeyById("0x" + keyIdHex);
        }

        /// <param name="userId">The userid attached to the key</param>
        public byte[] GetKeyByUserId(String userId)
        {
            return this.findKeyById(userId);
        }

        /// <param name="userId">The userid attached to the key</param>
        public byte[] GetKeysByUserId(String userId)
        {
            return this.findKeysById(userId);
        }

        public byte[] GetKeyByKeyId(Int64 keyId)
        {
            // The full 64-bit key ID is sent as 16 hex digits. For example,
            // 0x1234ABCD5678EF90 becomes "1234ABCD5678EF90", and all of it is sent.
            return this.GetKeyByKeyIdHex(keyId.ToString("X16"));
        }

        
        public bool SubmitKey(byte[] keyBytes)
        {
            KeyStore keyStore = new KeyStore();
            // Only the first key imported from the bytes is exported and sent. If the import
            // yields no keys, indexing the result throws.
            KeyPairInformation[] keyInformation = keyStore.ImportKeyRing(new MemoryStream(keyBytes));

            MemoryStream keyStream = new MemoryStream();
            // The export is armored text because the server expects an ASCII "keytext" form field.
            // Keys are encoded for transfer: the key store's trust packets make a key server reject them.
            using (Stream armored = new Org.BouncyCastle.Bcpg.ArmoredOutputStream(keyStream))
                foreach (Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey k in keyInformation[0].PublicRing.GetPublicKeys()) k.Encode(armored, true);

            #pragma warning disable CS0618
            using (WebClient webClient = this.CreateWebClient())
            {
                webClient.Headers.Add("User-Agent", this.userAgent);
                System.Collections.Specialized.NameValueCollection parameters = new System.Collections.Specialized.NameValueCollection();
                parameters["keytext"] = Encoding.ASCII.GetString(keyStream.ToArray());
                // Posts the key as form data to the HKP /pks/add path. A server error reaches the
                // caller as an exception from UploadValues, so true is returned only when the
                // upload did not throw.
                webClient.UploadValues(this.FormatUri() + "/pks/add", parameters);
            }
            #pragma warning restore

            return true;
        }

        public bool SubmitKey(KeyPairInformation key)
        {
            return this.SubmitKey(key.ExportPublicKeyAsBytes());
        }

		/// <param name="id">hex string representation of keyid, or email address id</param>
        private byte[] findKeyById(string id)
        {
            byte[] publicKey = new byte[0];
            Boolean recording = false;
            string keyringdata = String.Empty;
            
            using (WebClient webClient = this.CreateWebClient())
            {
                webClient.QueryString.Add("op", "get");
                webClient.QueryString.Add("search", id);
                // When partial matching is off, "exact=on" asks the server for exact user ID
                // matches only.
                if (!this.partialMatch) { 
					webClient.QueryString.Add("exact", "on"); 
				}

                keyringdata = webClient.DownloadString(FormatUri() + "/pks/lookup");
            }
            
			string str = null;
		    StringBuilder pubRing = new StringBuilder();
            StringReader sreader = new StringReader(keyringdata);

            // Lines before the armor header are skipped. If the response has no header, the empty
            // array is returned.
            do
            {
				str = sreader.ReadLine();
				if (str == null) {
					return publicKey;
				}
            }
            while (!str.Equals("-----BEGIN PGP PUBLIC KEY BLOCK-----"));

            pubRing.Append(str).Append(Environment.NewLine);

            while ((str = sreader.ReadLine()) != null)
            {
                if (str.Equals("-----END PGP PUBLIC KEY BLOCK-----"))
                {
                    pubRing.Append(str);
                    recording = true;
                    break;
                }

                pubRing.Append(str).Append(Environment.NewLine);
            }

            // Bytes are returned only if the END line was reached, so a truncated block gives an
            // empty array. Only the first block in the response is kept.
            if (recording)
            {
                publicKey = Encoding.ASCII.GetBytes(pubRing.ToString());
            }

            return publicKey;
        }

        private string FormatUri()
        {

            Boolean https = this.useHttps;
            int prt = this.port;
            string name = this.serverName;

            if (name.StartsWith("hkp://"))
            {
                name = name.Remove(0, "hkp://".Length);
				if (prt == 0) {
					prt = 11371;
				}
            }
            else if (name.StartsWith("hkps://"))
            {
                name = name.Remove(0, "hkps://".Length);
				if (prt == 0) {
					prt = 443;
				}

                https = true;
            }
            else if (name.StartsWith("http://"))
            {
                name = name.Remove(0, "http://".Length);
                https = false;
            }
            else if (name.StartsWith("https://"))
            {
                name = name.Remove(0, "https://".Length);
                https = true;
            }

            string uriPrefex = https ? "https://" : "http://";
            return uriPrefex + name + (prt > 0 ? (":" + prt) : "");
        }

        /// <param name="id">hex string representation of keyid, or email address id</param>
        private byte[] findKeysById(string id)
        {
            byte[] publicKeyRingCollection = new byte[0];
            Boolean recording = false;
            string keyringdata = string.Empty;

            using (WebClient webClient = this.CreateWebClient())
            {
                webClient.QueryString.Add("op", "get");
                webClient.QueryString.Add("search", id);
                if (!partialMatch) { webClient.QueryString.Add("exact", "on"); }

                keyringdata = webClient.DownloadString(this.FormatUri() + "/pks/lookup");
            }

			string str = null;
			StringBuilder pubRing = new StringBuilder();
			StringReader sreader = new StringReader(keyringdata);

			do
			{
				str = sreader.ReadLine();
				if (str == null)
				{
					return publicKeyRingCollection;
				}
			}
			while (!str.Equals("-----BEGIN PGP PUBLIC KEY BLOCK-----"));

			pubRing.Append(str).Append(Environment.NewLine);
			recording = true;

			// Everything after the first BEGIN line is kept, so several key blocks in one response
			// stay together.
			while ((str = sreader.ReadLine()) != null)
			{
				pubRing.Append(str).Append(Environment.NewLine);
			} 
			
			pubRing.Append(str).Append(Environment.NewLine);

            if (recording)
            {
                String pubr = pubRing.ToString();

                if (pubr.IndexOf("-----END PGP PUBLIC KEY BLOCK-----") != -1)
                {
                    // The text is cut just after the last END marker, so the returned bytes
                    // include that final END line.
                    publicKeyRingCollection = Encoding.ASCII.GetBytes(pubr.Substring(0, pubr.LastIndexOf("-----END PGP PUBLIC KEY BLOCK-----") + "-----END PGP PUBLIC KEY BLOCK-----".Length));
                }
                else
                {
                    publicKeyRingCollection = Encoding.ASCII.GetBytes(pubr);
                }
            }

            return publicKeyRingCollection;
        }

		/// <summary>
		/// This class derives from WebClient and is used to provide a mechanism
		/// to decorate the HttpWebRequest and provide a timeout parameter.
		/// </summary>
		private class MyWebClient : WebClient
		{
			private int timeout = 100;

			internal MyWebClient(int timeout) 
			{
				this.timeout = timeout;
			}

			/// <summary>
			/// Override of the WebClient virtual method that creates the WebRequest
			/// </summary>
			/// <param name="uri">The URI of the site we want to connect to</param>
			/// <returns>WebRequest</returns>
			protected override WebRequest GetWebRequest(Uri uri)
			{
				WebRequest webRequest = base.GetWebRequest(uri);
				// Applies the client's Timeout in milliseconds to each request, which a plain
				// WebClient cannot set.
				webRequest.Timeout = timeout;
				return webRequest;
			}
		}

		private WebClient CreateWebClient()
		{
			// A new client is made per call, so changes to Timeout apply to the next request.
			return new MyWebClient(this.timeoutMs);
		}
    }
}
