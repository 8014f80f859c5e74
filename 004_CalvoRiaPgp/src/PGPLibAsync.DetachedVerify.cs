/*
 * Offers awaitable forms of detached-signature verification: each method checks its arguments for
 * null, then runs the matching synchronous PGPLib verify method on a thread-pool thread and
 * returns its SignatureCheckResult. Being async, these methods store an ArgumentNullException in
 * the returned Task, so it is rethrown on await rather than at the call.
 */
namespace CalvoRia.Pgp
{
    using System;
    using System.IO;
    using System.Threading.Tasks;

	public partial class PGPLibAsync : PGPLib
	{

       public async Task<SignatureCheckResult> DetachedVerifyFileAsync(String dataFile, String detachedSignatureFile, KeyStore keyStore)
       {
           // Checks run data, key store, then signature, so when several are null the exception
           // names the first in that order.
           if (dataFile == null)
               throw new ArgumentNullException("dataFile");
           if (keyStore == null)
               throw new ArgumentNullException("keyStore");
           if (detachedSignatureFile == null)
               throw new ArgumentNullException("detachedSignatureFile");

           // The files are read on another thread, so the calling thread stays free while
           // verification runs.
           var result = await Task.Run(() => DetachedVerifyFile(dataFile, detachedSignatureFile, keyStore));

           return result;
       }

       
       public async Task<SignatureCheckResult> DetachedVerifyStreamAsync(Stream dataStream, Stream detachedSignatureStream, KeyStore keyStore)
       {
           if (dataStream == null)
               throw new ArgumentNullException("dataStream");
           if (keyStore == null)
               throw new ArgumentNullException("keyStore");
           if (detachedSignatureStream == null)
               throw new ArgumentNullException("detachedSignatureStream");

           // The streams are read on another thread, so the caller must not use them until the
           // task completes.
           var result = await Task.Run(() => DetachedVerifyStream(dataStream, detachedSignatureStream, keyStore));

           return result;
       }

       
       /// <summary>
       /// Here the public key arrives as a raw stream instead of a key store, and the Stream
       /// overload of DetachedVerifyStream is chosen.
       /// </summary>
       public async Task<SignatureCheckResult> DetachedVerifyStreamAsync(Stream dataStream, Stream detachedSignatureStream, Stream publicKeyStream)
       {
           if (dataStream == null)
               throw new ArgumentNullException("dataStream");
           if (publicKeyStream == null)
               throw new ArgumentNullException("publicKeyStream");
           if (detachedSignatureStream == null)
               throw new ArgumentNullException("detachedSignatureStream");

           var result = await Task.Run(() => DetachedVerifyStream(dataStream, detachedSignatureStream, publicKeyStream));

           return result;
       }
    }
}
