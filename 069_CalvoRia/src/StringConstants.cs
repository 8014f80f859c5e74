/// <summary>
/// Attribute keys of the "key=value" name text (as X509Name writes it) and the padding that
/// Bouncy Castle leaves after a decrypted string.
/// </summary>
internal static class StringConstants
{
    internal const string BOUNCY_CASTLE_STRING_PADDING = "\0";

    internal const string C = "C";
    internal const string O = "O";
    internal const string OU = "OU";
    internal const string T = "Title";
    internal const string CN = "CN";
    internal const string Street = "Street";
    internal const string SerialNumber = "SerialNumber";
    internal const string L = "L";
    internal const string ST = "ST";
    internal const string Name = "Name";
    internal const string Surname = "Surname";
    internal const string GivenName = "GivenName";
    internal const string Initials = "Initials";
    internal const string Generation = "Generation";
    internal const string PostalCode = "PostalCode";
    internal const string DateOfBirth = "DateOfBirth";
    internal const string PlaceOfBirth = "PlaceOfBirth";
    internal const string Gender = "Gender";
    internal const string CountryOfCitizenship = "CountryOfCitizenship";
    internal const string CountryOfResidence = "CountryOfResidence";
    internal const string PostalAddress = "PostalAddress";
    internal const string EmailAddress = "EmailAddress";
}
