/*
 * Wraps a TCP connection in an SslStream and exchanges CRLF-terminated UTF-8 text over it. The
 * constructor only sets the process-wide ServicePointManager protocol flags, and Connect must run
 * before Write, Read or ReadServerHello, which use the Client and Ssl fields it creates. During
 * the handshake the stream calls IsValidCerterificate, which notifies OnValidateCertificate
 * subscribers and then decides acceptance. It also calls GetLocalCerterificate, which offers the
 * Certificate property as a client certificate. A failure in Connect or Write disposes both
 * streams through Disconnect before rethrowing.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using CalvoRia.OpenSsl.X509;

namespace CalvoRia.OpenSsl.Tls
{
	public class TlsClient : IDisposable
	{
		private const SecurityProtocolType Tls13 = (SecurityProtocolType)12288;

		protected TcpClient Client;
		protected SslStream Ssl;

		private Certificate certificate;
		private ValidateCertificateHandler cert_validator;

		protected string Host = "tls-server.example";
		protected int Port = 8888;
		/// <summary>
		/// Only read by IsValidCerterificate, and Connect overwrites it with its own argument,
		/// which defaults to false.
		/// </summary>
		protected bool allowSelfSigned = true;

		protected string HelloMsg = string.Empty;

		public enum TlsProtocol
		{
			Tls1_0,
			Tls1_1,
			Tls1_2,
			Tls1_3
		}

		/// <summary>
		/// Each requested version first tries the widest flag set up to that version. On
		/// NotSupportedException it retries with the highest version dropped, down to Tls alone;
		/// for example, Tls1_2 on a runtime rejecting Tls12 ends with Tls11 | Tls. The setting is
		/// static, so it applies to the whole process and not just this instance.
		/// </summary>
		public TlsClient(TlsProtocol protocol = TlsProtocol.Tls1_3)
		{
#pragma warning disable CS0618 // Type or member is obsolete
            if (protocol.Equals(TlsProtocol.Tls1_3))
            {
                try
                {
					ServicePointManager.SecurityProtocol = Tls13 | SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls;
                }
                catch (NotSupportedException)
                {
                    try
                    {
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls;
                    }
                    catch (NotSupportedException)
                    {
                        try
                        {
                            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11| SecurityProtocolType.Tls;
                        }
                        catch (NotSupportedException)
                        {
                            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls;
                        }
                    }
                }
            }

			if (protocol.Equals(TlsProtocol.Tls1_2))
			{
				try
				{
					ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls;
				}
				catch (NotSupportedException)
				{
					try
					{
						ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls;
					}
					catch (NotSupportedException)
					{
						ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls;
					}
				}
			}

			if (protocol.Equals(TlsProtocol.Tls1_1))
			{
				try
				{
					ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls;
				}
				catch (NotSupportedException)
				{
					ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls;
				}
			}

			if (protocol.Equals(TlsProtocol.Tls1_0))
			{
				ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls;
			}
#pragma warning restore CS0618 // Type or member is obsolete
        }

		public string HelloMessage {
            get
            {
				return HelloMsg;
            }
		}

		public event ValidateCertificateHandler OnValidateCertificate
		{
			add
			{
				// The combined delegate is stored only if cert_validator still equals the copy it
				// was built from. Otherwise CompareExchange returns the newer value into valueCopy
				// and the loop rebuilds from it, so concurrent adds are not lost.
				ValidateCertificateHandler valueCopy = cert_validator;
				while (true)
				{
					var compareExchangeArg = valueCopy;
					var newValue = (ValidateCertificateHandler)Delegate.Combine(valueCopy, value);

					if (valueCopy == (valueCopy = System.Threading.Interlocked.CompareExchange(ref cert_validator, newValue, compareExchangeArg)))
					{
						break;
					}
				}
			}

			remove
			{
				// Same compare-and-swap retry as add, using Delegate.Remove; removing a handler
				// that is not subscribed leaves the list unchanged.
				ValidateCertificateHandler valueCopy = cert_validator;
				while (true)
				{
					var compareExchangeArg = valueCopy;
					var newValue = (ValidateCertificateHandler)Delegate.Remove(valueCopy, value);

					if (valueCopy == (valueCopy = System.Threading.Interlocked.CompareExchange(ref cert_validator, newValue, compareExchangeArg)))
					{
						break;
					}
				}
			}
		}

		public delegate void ValidateCertificateHandler(TlsClient client, CertificateEventArgs e);

		public Certificate Certificate
		{
			get { return certificate; }
			set { certificate = value; }
		}


		public class CertificateEventArgs : EventArgs
		{
			private X509Certificate certificate;
			private X509Chain chain;
			private SslPolicyErrors policyErrors;


			public CertificateEventArgs(X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
			{
				this.certificate = certificate;
				this.chain = chain;
				this.policyErrors = sslPolicyErrors;
			}

			public X509Certificate Certificate
			{
				get { return certificate; }
			}

			public X509Chain Chain
			{
				get { return chain; }
			}

			public SslPolicyErrors PolicyErrors
			{
				get { return policyErrors; }
			}
		}

		public SslStream RawStream
		{
			get {
				return Ssl;
			}
		}
		
		/// <summary>
		/// TcpClient's constructor connects synchronously, and the handshake then validates the
		/// server against host. Passing false to SslStream means disposing Ssl also closes the
		/// network stream. The return value is always an empty string.
		/// </summary>
		public string Connect(string host, int port, bool allowSelfSigned = false)
		{
			this.Port = port;
			this.Host = host;
            this.allowSelfSigned = allowSelfSigned;

			this.Client = new TcpClient(this.Host, this.Port);

			this.Ssl = new SslStream(
				Client.GetStream(),
				false,
				new RemoteCertificateValidationCallback(this.IsValidCerterificate),
				new LocalCertificateSelectionCallback(this.GetLocalCerterificate)
			);
			try
			{
                // use windows settings
				Ssl.AuthenticateAsClient(this.Host);
			}
			catch (Exception e)
			{
				Disconnect();
				throw e;
			}

            return string.Empty;
		}

		public string ReadServerHello()
        {
			// Caches the text so HelloMessage can return it later; HelloMessage is empty until
			// this runs.
			HelloMsg = Read();
			return HelloMsg;
		}

		public void Write(string s)
		{
			if (!Client.Connected)
			{
                throw new IOException("Client is not connected.");
			}

			try
			{
				// Every message ends with CRLF, the same terminator Read stops on.
				byte[] sendBytes = System.Text.Encoding.UTF8.GetBytes(s + "\r\n");
				this.Ssl.Write(sendBytes);
				Ssl.Flush();
			}
			catch (Exception e)
			{
				Disconnect();
				throw e;
			}
		}

		public string Read()
		{
			if (!Client.Connected)
			{
				throw new IOException("Client is not connected.");
			}

			// Reads chunks of up to 2048 bytes until the accumulated text contains CRLF or Read
			// returns 0 at end of stream. The CRLF and anything after it in the same chunk are
			// kept; for example, one chunk "OK\r\nNEXT" returns both parts. If the stream ends
			// first, the partial text is returned, and it may be empty.
			string chunks = string.Empty;

			try
			{
				byte[] buffer = new byte[2048];
				int bytesRead = -1;

				do
				{
					try {
						bytesRead = Ssl.Read(buffer, 0, buffer.Length);
						chunks += System.Text.Encoding.UTF8.GetString(buffer, 0, bytesRead);

						if (chunks.Contains("\r\n"))
						{
							break;
						}
					}
					catch (Exception e)
					{
						throw e;
					}
				} while (bytesRead != 0);
			}
			catch (Exception e)
			{
				throw e;
			}

			return chunks;
		}


		protected bool IsValidCerterificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
			// Subscribers are only notified and cannot change the result, which depends on
			// sslPolicyErrors and allowSelfSigned alone.
			if (cert_validator != null)
			{
				var e = new CertificateEventArgs(certificate, chain, sslPolicyErrors);
				cert_validator(this, e);
			}

			if (sslPolicyErrors == SslPolicyErrors.None)
			{
				return true;
			}

            // Only a pure chain error is tolerated. RemoteCertificateChainErrors combined with
            // RemoteCertificateNameMismatch or RemoteCertificateNotAvailable is rejected even when
            // allowSelfSigned is true.
            return allowSelfSigned && sslPolicyErrors == SslPolicyErrors.RemoteCertificateChainErrors;
		}

		protected X509Certificate GetLocalCerterificate(object sender, string targetHost, X509CertificateCollection localCertificates, X509Certificate remoteCertificate, string[] acceptableIssuers)
        {
			// Returning null means no client certificate is offered.
			if (certificate != null)
			{
				return certificate.ToX509Certificate();
			}

			return null;
		}

		public void Throw(Exception e)
        {
			throw e;
        }

        public virtual void Dispose()
        {
			Disconnect();
			Ssl = null;
			Client = null;
		}

		public virtual void Disconnect()
        {
			// The empty using blocks just dispose both objects, Client first and then Ssl; the as
			// casts let null fields pass, so this also runs before Connect.
			using (Ssl as IDisposable)
			using (Client as IDisposable) 
			{
				// do nothing else
			}
        }
    }
}
