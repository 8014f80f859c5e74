/*
 * KeyStore subclass that adds only a public parameterless constructor.
 */
namespace CalvoRia.Pgp.Extra
{
    public class InMemoryKeyStore : KeyStore
    {
        public InMemoryKeyStore()
        {
        }
    }
}
