/*
 * Carries the outcome of a chain check: the certification path and its root, both set by internal
 * code.
 */
using System.Collections.Generic;
using System.Linq;

namespace CalvoRia.OpenSsl.X509
{
    public class CertificateVerificationResult
    { 
        internal  List<Certificate> certificationPath;
        private Certificate _root;

        public CertificateVerificationResult()
        {
        
        }

        public Certificate[] CertificationPath
        {
            get
            {
                // Returns a new array each call, so callers cannot change the internal list.
                return certificationPath.ToArray();
            }
        }
        public Certificate Root
        {
            get
            {
                return _root;
            }
        }

        internal void SetRoot(Certificate root)
        {
            _root = root;
        }


    } 

}
