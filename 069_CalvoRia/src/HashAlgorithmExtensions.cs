/// <summary>
/// Converts the CalvoRia.OpenSsl hash algorithm to the NCiphers enum purely by integer value, so a
/// member maps to whichever member shares its number.
/// </summary>
static class HashAlgorithmExtensions
{
	public static NCiphers.Hashing.HashAlgorithms ToHashAlgorithms(this CalvoRia.OpenSsl.HashAlgorithm hashAlgo)
	{
		return (NCiphers.Hashing.HashAlgorithms)(int)hashAlgo;
	}
}
