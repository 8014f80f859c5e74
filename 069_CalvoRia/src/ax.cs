/// <summary>
/// Stand-in for the obfuscator's licence class "ax", which ships in no file here. It holds no
/// licence and never passes: <see cref="CryptoHelpers.Activate"/> always refuses, as the expired
/// <see cref="CryptoHelpers.ExpiryDate"/> beside it says. Its hidden strings are not decoded.
/// </summary>
internal static class ax
{
    internal static Check qu()
    {
        return new Check();
    }

    internal static object qs()
    {
        return null;
    }

    internal static string qw(int id)
    {
        return StringResolver.ya(id);
    }

    internal sealed class Check
    {
        internal void dos(object product, string key, object[] args)
        {
            throw new CalvoRia.OpenSsl.OpenSslException("Licence check refused: this library has no valid licence (expiry date " + CryptoHelpers.ExpiryDate.ToString("yyyy-MM-dd") + ").");
        }
    }
}
