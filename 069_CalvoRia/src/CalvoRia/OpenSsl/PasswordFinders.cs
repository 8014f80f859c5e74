using Org.BouncyCastle.OpenSsl;

namespace CalvoRia.OpenSsl
{
    /// <summary>
    /// Gives the PEM reader the password of an encrypted private key.
    /// </summary>
    internal static class PasswordFinders
    {
        internal static IPasswordFinder Create(string password)
        {
            return new Finder(password);
        }

        private sealed class Finder : IPasswordFinder
        {
            private readonly string password;

            internal Finder(string password)
            {
                this.password = password;
            }

            public char[] GetPassword()
            {
                return password.ToCharArray();
            }
        }
    }
}
