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
}
