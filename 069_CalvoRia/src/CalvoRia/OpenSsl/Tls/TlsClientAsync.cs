using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CalvoRia.OpenSsl.Tls
{
    /// <summary>
    /// This class provides client SSL/TLS functionality.
    /// 
    ///     Create new instance of the class
    ///     Create .NET TcpClient
    ///     Create SslStream based on the TcpClient
    ///     AuthenticateAsClient
    /// </summary>
    public class TlsClientAsync : TlsClient
    {
        public TlsClientAsync(TlsProtocol protocol = TlsProtocol.Tls1_3) : base(protocol)
        {
            
        }
        private string Client_Name;
        private List<string> Client_Messages = new List<string>();
        private string chachedMessage = string.Empty;
        /// <summary>
        /// Read buffer, default is 4094
        /// </summary>
        private static int BUFFER_SIZE = 4094;

        private static ManualResetEvent allDone = new ManualResetEvent(false);

        private static ManualResetEvent receiveDone = new ManualResetEvent(false);
        /// <summary>
        /// Establish Secure Socket Layer(SSL)/TLS connection with the server
        /// </summary>
        /// <param name="host">Server Host</param>
        /// <param name="port">Server Port</param>
        public async Task<string> ConnectAsync(String host = "localhost", Int32 port = 8888, bool SelfSigned = false)
        {
            this.Host = host;
            this.Port = port;

            this.allowSelfSigned = SelfSigned;

            Client = new TcpClient();
            await Client.ConnectAsync(Host, Port);

            if (!Client.Connected)
            {
                throw new IOException("Could not connect to remote endpoint!");
            }

            Ssl = new SslStream(Client.GetStream(), false,
                                new RemoteCertificateValidationCallback(IsValidCerterificate),
                                new LocalCertificateSelectionCallback(GetLocalCerterificate));

            try
            {
                // Host is the name the server certificate is checked against.
                await Ssl.AuthenticateAsClientAsync(Host);
            }
            catch (Exception e)
            {
                // The socket is closed before rethrowing, so a failed handshake leaves no open
                // connection.
                Client.Close();
                throw e;
            }
            return string.Empty;
        }

        /// <summary>
        /// Write data to the client stream
        /// </summary>
        /// <param name="data">String data to be written</param>
        public async Task WriteAsync(String data)
        {
                    if (!Client.Connected)
                    {
                        throw new IOException("Client not connected to remote endpoint!");
                    }

                    // The newline ends the message, which is what ReadAsync looks for. Characters
                    // outside ASCII do not survive this encoding.
                    byte[] buffer = Encoding.ASCII.GetBytes(data + "\n");

                    // If the stream is not authenticated and encrypted, nothing is sent and no
                    // error is raised.
                    if (Ssl.IsAuthenticated && Ssl.IsEncrypted)
                    {
                            await Ssl.WriteAsync(buffer, 0, buffer.Length);
                    }
        }

        /// <summary>
        /// Read data from the client stream 
        /// </summary>
        /// <returns>Received message from the Server endpoint</returns>
        public async Task<string> ReadAsync()
        {
            // Only the raw socket is checked, so this counts encrypted bytes not yet decoded. When
            // nothing has arrived it returns an empty string at once instead of waiting.
            if (Client.GetStream().DataAvailable)
            {
                if (!Ssl.CanRead || !Ssl.IsAuthenticated || !Ssl.IsEncrypted)
                {
                    // The order of these checks decides which exception is raised when several
                    // conditions fail.
                    if (!Ssl.CanRead)
                    {
                        throw new IOException("SSL stream is not readable");
                    }
                    else if (!Ssl.IsAuthenticated)
                    {
                        throw new AuthenticationException("SSL stream is not authenticated!");
                    }
                    else
                    {
                        throw new AuthenticationException("SSL stream is not encrypted!");
                    }
                }
                else
                {
                    Byte[] buffer = new Byte[BUFFER_SIZE];
                    int bytes;
                    string msg = null;

                    bytes = await Ssl.ReadAsync(buffer, 0, BUFFER_SIZE);

                    // Chunks are joined until a newline appears, so one line may span several
                    // reads. The result can include text after the newline.
                    while (bytes > 0) //while there is data left to be processed append it to the msg var
                    {
                        msg += Encoding.UTF8.GetString(buffer, 0, bytes);

                        if (msg.Contains("\n"))
                        {
                            return msg;
                        }

                        Array.Clear(buffer, 0, buffer.Length);

                        bytes = await Ssl.ReadAsync(buffer, 0, BUFFER_SIZE);
                    }

                    // Reached only when the server closes the stream. The text then has no
                    // newline, and it is null if the first read returned zero.
                    return msg;
                }
            }

            return string.Empty;
        }
    }
}
