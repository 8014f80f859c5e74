using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
internal sealed class ClientSettings
{
    private ClientSettings() {
    }

    /// <summary>
    /// These static fields are decoded from the string table once, when the class is first
    /// initialized.
    /// </summary>
    public static string DefaultRegistrar = StringDecoder.q(-1979055093);
    public static string IanaServer = StringDecoder.q(-1979051991);
    public static string DefaultEncoding = StringDecoder.q(-1979054081);
    /// <summary>
    /// Untyped list that keeps its entries ordered by key.
    /// </summary>
    private static SortedList servers = new SortedList();
    private static ClientSettings instance = null;

    /// <summary>
    /// Returns the one instance, created on first use.
    /// </summary>
    public static ClientSettings Instance() {
        if (instance == null) {
            instance = new ClientSettings();
        }
        return instance;
    }

    /// <summary>
    /// Returns the top-level domain of a domain name: the text after its last dot.
    /// </summary>
    public string GetTopLevelDomain(string domain) {
        return domain.Substring(domain.LastIndexOf('.') + 1);
    }

    /// <summary>
    /// Returns the whois server kept for the domain's top-level domain, or null when none is kept.
    /// </summary>
    public string GetServer(string domain) {
        return (string) servers[GetTopLevelDomain(domain)];
    }

    /// <summary>
    /// Keeps the whois server found for a top-level domain.
    /// </summary>
    public void SetServer(string tld, string server) {
        servers[tld] = server;
    }
}
