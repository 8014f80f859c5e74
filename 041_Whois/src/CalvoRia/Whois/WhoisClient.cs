using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
namespace CalvoRia.Whois {

    /// <summary>
    /// Supports querying a Whois server.
    /// </summary>
    public class WhoisClient {
        private ClientSettings settings = ClientSettings.Instance();
        private int port;
        /// <summary>
        /// Static, so the build-age warning appears at most once per process, however many clients
        /// are created.
        /// </summary>
        private static bool warningShown;

        /// <summary>
        /// Initializes a new instance of the CalvoRia.Whois.WhoisClient class. The client
        /// will attempt to connect to port 43. 43 is the default whois port.
        /// </summary>
        public WhoisClient() {
            // Runs on every construction, but the static flag limits it to a single warning.
            CheckBuildAge();
            port = 43;
        }

        /// <summary>
        /// Initializes a new instance of the CalvoRia.Whois.WhoisClient class.
        /// </summary>
        /// <param name="whoisPort">The port the whois server is running on.</param>
        public WhoisClient(int whoisPort) {
            CheckBuildAge();
            port = whoisPort;
        }

        /// <summary>
        /// The assembly file's last write time stands in for the build time. For example, a file
        /// written 50 days ago is older than now minus 45 days, so the warning shows; one written
        /// 30 days ago does not.
        /// </summary>
        private static void CheckBuildAge() {
            DateTime buildTime = new FileInfo(Assembly.GetExecutingAssembly().Location)
                .LastWriteTime;
            if (!warningShown) {
                DateTime now = DateTime.Now;
                if (now.AddDays(-45).CompareTo(buildTime) > 0) {
                    string message =
                        StringDecoder.q(-1979054592);
                    // If the plain message box throws, the fallback uses ServiceNotification,
                    // which can still show a box when the process has no interactive desktop.
                    try {
                        Console.WriteLine(StringDecoder.q(-1979054411));
                        MessageBox.Show(message, StringDecoder.q(-1979054355));
                    } catch (Exception) {
                        MessageBox.Show(message, StringDecoder.q(-1979054355), MessageBoxButtons.OK, MessageBoxIcon.Asterisk,
                            MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
                    }
                    // Set only after a box was shown. If the fallback throws too, the exception
                    // escapes the constructor and the flag stays false, so the next client tries
                    // again.
                    warningShown = true;
                }
            }
        }

        /// <summary>
        /// Returns the Whois server for the given Domain Name.
        /// </summary>
        /// <param name="domainName">The domain name that the Whois server will be returned
        /// for.</param>
        /// <returns>The string representing the Whois server.</returns>
        public string GetDefaultWhoisServer(string domainName) {
            // The settings lookup comes first; the root registry is asked only when it returns
            // null.
            string server = settings.GetServer(domainName);
            if (server == null) {
                string tld = settings.GetTopLevelDomain(domainName);
                // The root registry is always queried on port 43, whatever port this client was
                // built with.
                string response = SendQuery(ClientSettings.IanaServer, 43, tld + StringDecoder.q(-1979054325));
                int index = response.IndexOf(StringDecoder.q(-1979054308));
                if (-1 != index) {
                    int start = index + StringDecoder.q(-1979054308).Length;
                    int end = response.IndexOf(StringDecoder.q(-1979054303),
                        index);
                    // start points just past the marker. With the marker at index 10 and length 7,
                    // start is 17; with end at 30, the text is taken from 18 for 13 characters and
                    // then trimmed.
                    server = response.Substring(start + 1, end - start).Trim();
                    // Stored under the top-level domain so later domains with the same ending skip
                    // the root query.
                    settings.SetServer(tld, server);
                    return server;
                }
            }
            // Null when the root response lacks the marker; Query then skips it like an empty
            // server name.
            return server;
        }

        /// <summary>
        /// Queries a Whois server for information on a given Domain Name.
        /// </summary>
        /// <param name="domainName">The Domain Name the information is being
        /// retrieved for.</param>
        /// <param name="whoisServer">The Whois server the information is being
        /// retrieved from.</param>
        /// <returns>The string representing the response from the Whois
        /// server</returns>
        public string Query(string domainName, string whoisServer) {
            string response = string.Empty;
            // A null or empty server name sends nothing and returns an empty string.
            if (!string.IsNullOrEmpty(whoisServer)) {
                response = SendQuery(whoisServer, port, domainName +
                                      StringDecoder.q(-1979054325));
                string lower = response.ToLower();
                if (-1 !=
                    lower.IndexOf(StringDecoder.q(-1979054295))) {
                    // When the first answer contains this marker, the query is repeated once with
                    // a prefix. The new response replaces the old one and is re-lowered for the
                    // referral check.
                    response = SendQuery(whoisServer,
                        port, StringDecoder.q(-1979054233) + domainName +
                           StringDecoder.q(-1979054325));
                    lower = response.ToLower();
                }
                if (-1 !=
                    lower.IndexOf(StringDecoder.q(-1979054225))) {
                    // Each search position falls back to 0 when the text is not found (-1). The
                    // referral marker is then searched for from the start of the response.
                    int position = lower.IndexOf(StringDecoder.q(-1979054213));
                    position = position > 0
                        ? position
                        : 0;
                    // Narrows the search to the part of the response that follows the domain's own
                    // entry, so an earlier referral line is not picked up.
                    position = lower.IndexOf(domainName.ToLower(), position);
                    position = position > 0
                        ? position
                        : 0;
                    int index = lower.IndexOf(
                        StringDecoder.q(-1979054225),
                        position);
                    if (-1 != index) {
                        int start = index +
                                 StringDecoder.q(-1979054225).Length;
                        int end = lower.IndexOf(StringDecoder.q(-1979054303), index);
                        // The server name is cut from the lowercased text, so the referral host is
                        // always in lower case.
                        whoisServer =
                            lower.Substring(start + 1, end - start).Trim();
                        // Referral queries always use port 43, not the port given to the
                        // constructor. The referred server's answer replaces the earlier response.
                        response = SendQuery(whoisServer,
                            43, domainName + StringDecoder.q(-1979054325));
                    }
                }
            }
            return response;
        }

        /// <summary>
        /// <para>Queries the IANA Root server for the authoritative Whois server for
        /// the given Domain Name.</para>
        /// <para>Queries the authoritative Whois server for the Domain Name.</para>
        /// </summary>
        /// <param name="domainName">The Domain Name the information is being
        /// retrieved for.</param>
        /// <returns>The string representing the response from the Whois
        /// server</returns>
        public string Query(string domainName) {
            string server = GetDefaultWhoisServer(domainName);
            return Query(domainName, server);
        }

        /// <summary>
        /// <para>Queries the IANA Root server for the authoritative Whois server for
        /// the given Domain Name.</para>
        /// <para>Queries the authoritative Whois server for the Domain Name.</para>
        /// </summary>
        /// <param name="domainName">The Domain Name the information is being
        /// retrieved for.</param>
        /// <returns>The string representing the response from the Whois
        /// server</returns>
        public string GetDomainInfo(string domainName) {
            string server = GetDefaultWhoisServer(domainName);
            return Query(domainName, server);
        }

        /// <summary>
        /// <para>Queries the whois server for information the given Domain Name.
        /// The whois server will return information that starts
        /// at the begining of matching text.  Meaning if you query for google.com
        /// and immediatley then query for google.com.au, the second query might
        /// return information for researching google.com only if the first query
        /// was cached by the whois server.</para>
        /// </summary>
        /// <param name="domainName">The Domain Name the information is being
        /// retrieved for.</param>
        /// <param name="whoisServer">The Whois server the information is being
        /// retrieved from.</param>
        /// <returns>The string representing the response from the Whois
        /// server</returns>
        public string GetDomainInfo(string domainName, string whoisServer) {
            return Query(domainName, whoisServer);
        }

        /// <summary>
        /// <para>Queries the whois server for information the given Domain Name.
        /// The whois server will return information that starts
        /// at the begining of matching text.  Meaning if you query for google.com
        /// and immediatley then query for google.com.au, the second query might
        /// return information for researching google.com only if the first query
        /// was cached by the whois server.</para>
        /// <para>Queries the IANA Root server for the authoritative Whois server for
        /// the given Domain Name.</para>
        /// <para>Queries the authoritative Whois server for the Domain Name.</para>       
        /// </summary>
        /// <param name="domainName">The Domain Name the information is being
        /// retrieved for.</param>
        /// <returns>The string representing the response from the Whois
        /// server</returns>
        public string GetDomainInfoOnce(string domainName) {
            string server = GetDefaultWhoisServer(domainName);
            return GetDomainInfoOnce(domainName, server);
        }

        /// <summary>
        /// <para>Queries the whois server for information the given Domain Name.
        /// The whois server will return information that starts
        /// at the begining of matching text.  Meaning if you query for google.com
        /// and immediatley then query for google.com.au, the second query might
        /// return information for researching google.com only if the first query
        /// was cached by the whois server.</para>
        /// <para>Queries the authoritative Whois server for the Domain Name.</para>
        /// </summary>
        /// <param name="domainName">The Domain Name the information is being
        /// retrieved for.</param>
        /// <param name="whoisServer">The Whois server the information is being
        /// retrieved from.</param>
        /// <returns>The string representing the response from the Whois
        /// server</returns>
        public string GetDomainInfoOnce(string domainName, string whoisServer) {
            string response = string.Empty;
            if (!string.IsNullOrEmpty(whoisServer)) {
                // Same single request as Query, without the prefixed retry or following a
                // referral.
                response = SendQuery(whoisServer, port, domainName + StringDecoder.q(-1979054325));
            }
            return response;
        }

        /// <summary>
        /// Opens a new connection per request. The request is sent as ASCII and the host name is
        /// resolved again by Connect.
        /// </summary>
        private string SendQuery(string host, int serverPort, string request) {
            System.Net.Sockets.TcpClient client = new System.Net.Sockets.TcpClient();
            System.Net.IPHostEntry hostEntry = System.Net.Dns.GetHostEntry(host);
            var address = hostEntry.AddressList[0];
            client.Connect(host, serverPort);
            Stream stream = client.GetStream();
            System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
            byte[] bytes = encoding.GetBytes(request);
            stream.Write(bytes, 0, bytes.Length);
            StreamReader reader = new StreamReader(stream);
            // ReadToEnd blocks until the server closes the connection, which is how the end of a
            // reply is detected. No timeout is set here.
            string result = reader.ReadToEnd();
            // Closed only on success; an exception from connecting or reading leaves the client to
            // be finalized.
            client.Close();
            return result;
        }
    }
}
