/*
 * Kinds of alternative name; IpAddress 7 and UrlAddress 6 set explicit values.
 */
namespace CalvoRia.OpenSsl.X509
{
    public enum AlternativeNameType
    {
        OtherName,
        EmailAddress,
        DnsName,
        IpAddress = 7,
        UrlAddress = 6
    }
}
