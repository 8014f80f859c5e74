using System;
using System.IO;
using CalvoRia.Pgp;
using CalvoRia.Pgp.Mail;
using CalvoRia.Pgp.Net;
using MimeKit;
using Xunit;

namespace Security.Tests.PgpNet
{
    public class PgpMailAndLdapTests
    {
        /// <summary>PGPMailLib holds a PGPLib, whose trial check refuses every instance, so signing and
        /// encrypting a MimeKit message stops there.</summary>
        [Fact]
        public void MailSignAndEncryptIsRefusedByTheTrialCheck()
        {
            var ks = new KeyStore();
            ks.GenerateRsaKeyPair(1024, "Alice <alice@example.test>", "alice");
            var msg = new MimeMessage();
            msg.From.Add(new MailboxAddress("Alice", "alice@example.test"));
            msg.To.Add(new MailboxAddress("Alice", "alice@example.test"));
            msg.Body = new TextPart("plain") { Text = "Hello" };
            var data = new MemoryStream();
            msg.WriteTo(data);

            var ex = Assert.ThrowsAny<Exception>(() =>
                new PGPMailLib().SignAndEncrypt(data, ks, "alice@example.test", "alice", "alice@example.test"));
            Assert.Contains("evaluation period", ex.Message);
        }

        /// <summary>Needs slapd from 071_CalvoRiaPgpNet/ldap/start-slapd.sh (.ci/run starts it) on
        /// 127.0.0.1:LDAP_PORT (default 3890).</summary>
        [Fact]
        public void LdapClientSubmitsAKeyAndFetchesItByKeyIdHexIdAndUserId()
        {
            var port = int.Parse(Environment.GetEnvironmentVariable("LDAP_PORT") ?? "3890");
            var mail = "carol-" + Guid.NewGuid().ToString("N") + "@example.test";
            var key = new KeyStore().GenerateRsaKeyPair(1024, "Carol <" + mail + ">", "carol");
            var client = new LdapClient("127.0.0.1", port);

            Assert.True(client.SubmitKey(key));
            foreach (var found in new[] { client.GetKeyByKeyId(key.KeyId), client.GetKeyByKeyIdHex(key.KeyIdHex), client.GetKeyByUserId(mail) })
                Assert.Equal(key.KeyId, new KeyStore().ImportPublicKey(new MemoryStream(found)).KeyId);
            Assert.Empty(client.GetKeyByUserId("nobody-" + mail));
        }
    }
}
