/*
 * Verifies one S/MIME message file; the verification result is not inspected.
 */
using CalvoRia.OpenSsl.Cms;

namespace ConsoleExamplesCS.Smime
{
    class SignVerifySmimeFile
    {
        public static void Main(string[] args)
        {
            OpenSslSmime os = new OpenSslSmime();
            os.VerifyFile(@"C:\TEMP\SSE\signed_pss.eml");

        }
    }
}
