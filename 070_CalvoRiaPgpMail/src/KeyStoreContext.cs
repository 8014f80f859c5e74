using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MimeKit;
using MimeKit.Cryptography;
using Org.BouncyCastle.Bcpg.OpenPgp;

namespace CalvoRia.Pgp.Mail
{
    /// <summary>
    /// The OpenPGP context that MimeKit signs, encrypts and decrypts with: keys are looked up in a
    /// CalvoRia KeyStore (none when the store is null), and every private key is unlocked with
    /// KeyPassword.
    /// </summary>
    internal class KeyStoreContext : OpenPgpContext
    {
        public KeyStoreContext(KeyStore keyStore)
        {
            KStore = keyStore;
        }

        public KeyStore KStore { get; private set; }

        public string KeyPassword { get; set; }

        protected override string GetPasswordForKey(PgpSecretKey key)
        {
            return KeyPassword;
        }

        protected override PgpPublicKeyRing GetPublicKeyRing(long keyId, CancellationToken cancellationToken = default)
        {
            if (KStore == null || !KStore.ContainsPublicKey(keyId))
                return null;
            return new PgpPublicKeyRing(KStore.GetPublicKeyWithKeyId(keyId));
        }

        protected override Task<PgpPublicKeyRing> GetPublicKeyRingAsync(long keyId, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(GetPublicKeyRing(keyId, cancellationToken));
        }

        protected override PgpSecretKey GetSecretKey(long keyId, CancellationToken cancellationToken = default)
        {
            if (KStore == null || !KStore.ContainsPrivateKey(keyId))
                throw new PrivateKeyNotFoundException(keyId, "The private key could not be found.");
            return new PgpSecretKeyRing(KStore.GetSecretKeyWithKeyId(keyId)).GetSecretKey(keyId);
        }

        public override IList<PgpPublicKey> GetPublicKeys(IEnumerable<MailboxAddress> mailboxes, CancellationToken cancellationToken = default)
        {
            var keys = new List<PgpPublicKey>();
            foreach (var mailbox in mailboxes)
            {
                if (!CanEncrypt(mailbox, cancellationToken))
                    throw new PublicKeyNotFoundException(mailbox, "The public key could not be found.");
                keys.Add(new PgpPublicKeyRingBundle(KStore.GetPublicKeysWithUserId(mailbox.Address)).GetKeyRings()
                    .SelectMany(ring => ring.GetPublicKeys()).First(key => key.IsEncryptionKey));
            }
            return keys;
        }

        public override PgpSecretKey GetSigningKey(MailboxAddress mailbox, CancellationToken cancellationToken = default)
        {
            if (!CanSign(mailbox, cancellationToken))
                throw new PrivateKeyNotFoundException(mailbox, "The private key could not be found.");
            return new PgpSecretKeyRing(KStore.GetSecretKeysWithUserId(mailbox.Address)).GetSecretKey();
        }

        public override bool CanSign(MailboxAddress signer, CancellationToken cancellationToken = default)
        {
            return KStore != null && KStore.ContainsPrivateKey(signer.Address);
        }

        public override bool CanEncrypt(MailboxAddress mailbox, CancellationToken cancellationToken = default)
        {
            return KStore != null && KStore.ContainsPublicKey(mailbox.Address);
        }

        public override void Import(PgpPublicKeyRing keyring, CancellationToken cancellationToken = default)
        {
            KStore.ImportPublicKey(new MemoryStream(keyring.GetEncoded()));
        }

        public override void Import(PgpPublicKeyRingBundle bundle, CancellationToken cancellationToken = default)
        {
            KStore.ImportPublicKey(new MemoryStream(bundle.GetEncoded()));
        }

        public override void Import(PgpSecretKeyRing keyring, CancellationToken cancellationToken = default)
        {
            KStore.ImportPrivateKey(new MemoryStream(keyring.GetEncoded()));
        }

        public override void Import(PgpSecretKeyRingBundle bundle, CancellationToken cancellationToken = default)
        {
            KStore.ImportPrivateKey(new MemoryStream(bundle.GetEncoded()));
        }

        public override MimePart Export(IEnumerable<MailboxAddress> mailboxes, CancellationToken cancellationToken = default)
        {
            return Export(GetPublicKeys(mailboxes, cancellationToken), cancellationToken);
        }

        public override Task<MimePart> ExportAsync(IEnumerable<MailboxAddress> mailboxes, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(Export(mailboxes, cancellationToken));
        }

        public override void Export(IEnumerable<MailboxAddress> mailboxes, Stream stream, bool armor, CancellationToken cancellationToken = default)
        {
            Export(GetPublicKeys(mailboxes, cancellationToken), stream, armor, cancellationToken);
        }

        public override Task ExportAsync(IEnumerable<MailboxAddress> mailboxes, Stream stream, bool armor, CancellationToken cancellationToken = default)
        {
            Export(mailboxes, stream, armor, cancellationToken);
            return Task.CompletedTask;
        }
    }
}
