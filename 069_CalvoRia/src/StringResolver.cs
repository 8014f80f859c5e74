/// <summary>
/// The lookups of the library's hidden strings under their two names (ya, Resolve). The project's
/// resolver (013_Pgp/src/StringResolver.cs) reads an encrypted string table that ships with no
/// build here and needs a decoder that is not written; these strings are not decoded: a lookup
/// gives the id as text, never plain text. What then cannot work is named in the README.
/// </summary>
internal static class StringResolver
{
    internal static string ya(int id)
    {
        return id.ToString();
    }

    internal static string Resolve(int id)
    {
        return ya(id);
    }
}
