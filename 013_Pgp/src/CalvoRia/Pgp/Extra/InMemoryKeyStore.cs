using System.Linq;

using System.Security;
using System.Security.Cryptography;

using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509.Store;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.Utilities.IO;

using CalvoRia.Pgp;
using CalvoRia.Pgp.Exceptions;




namespace CalvoRia.Pgp.Extra {
  /// <summary>
  /// Represents a PGP key store that can contain keys from multiple sources (files, strings, memory arrays).
  /// </summary>
  public class InMemoryKeyStore : KeyStore
  {
      /// <summary>
      /// Initializes a new instance of the <see cref="InMemoryKeyStore" /> class.
      /// </summary>
    public InMemoryKeyStore() {
    }
  }
}
