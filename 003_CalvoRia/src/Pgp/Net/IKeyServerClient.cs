using System;

namespace CalvoRia.Pgp.Net
{
    /// <summary>
    /// Represents a client for interacting with a key server over HTTP GET/POST.
    /// </summary>
    public interface IKeyServerClient : IDisposable
    {
        /// <summary>
        /// The timeout in seconds before a <see cref="System.Net.WebException"/> is thrown in case of no response from the key server.
        /// </summary>
        int Timeout { get; set; }

        /// <summary>
        /// If(true) the client will search for every key containing in its User ID field the userId provided when calling function
        /// with parameter <i>userId</i>. If(false) the client will search for exact matches to the userId parameter. E.g. There are 2 keys with User Ids:
        /// <ul>
        /// <li>"John(my personal) &lt;john@company.example&gt;"</li>
        /// <li>"John(company) &lt;john@company.example&gt;"</li>
        /// </ul>
        /// If <i>partialMatchUserIds</i> is set to(false) and the user i.e. calls <see cref="GetMultipleKeysByUserId(string)"/> with input parameter <b>"john@company.example"</b>
        /// only <b>The second key</b> will be returned by this function as only the exactly matching keys are returned. Otherwise the first one can be retrieved by calling
        /// <see cref="GetMultipleKeysByUserId(string)" /> with input "John(my personal) &lt;john@company.example&gt;".
        ///
        /// Note: This setting will affect all functions of this instance.
        /// </summary>
        bool PartialMatchUserIds { get; set; }

        /// <summary>
        /// Submits an OpenPGP key for validation and storage on the key server.
        /// </summary>
        /// <param name="keyBytes">The raw key data.</param>
        /// <returns>Whether the key was submitted.</returns>
        bool SubmitKey(Byte[] keyBytes);

        /// <summary>
        /// This function returns single key by its KeyID in hexadecimal form, e.g. 1F6B2E7473C60D00.
        /// If the function can't find the key an exception is thrown.
        /// </summary> 
        /// <param name="keyIdHex">The key ID in hexadecimal form.</param>
        /// <returns>The raw key data.</returns>
        /// <exception cref="System.MissingMemberException"></exception>
        byte[] GetKeyByKeyIdHex(String keyIdHex);

        /// <summary>
        /// Gets a key for a given User ID query
        /// </summary>
        /// <param name="userId">The User ID to search for.</param>
        /// <returns>The raw key data.</returns>
        byte[] GetKeyByUserId(String userId);

        /// <summary>
        /// This function returns single key by its KeyID as long. E.g. 0x1F6B2E7473C60D00. 
        /// If the function can't find the key an exception is thrown.
        /// </summary>
        /// <param name="keyId">The key ID.</param>
        /// <returns>The raw key data.</returns>
        /// <exception cref="MissingMemberException"></exception>
        byte[] GetKeyByKeyId(long keyId);

        /// <summary>
        /// Gets a single key by its hex ID
        /// </summary>
        /// <param name="keyHexId">The key ID in hexadecimal form.</param>
        /// <returns>The found key.</returns>
        KeyPairInformation GetSingleKeyByKeyIdHex(String keyHexId);

        /// <summary>
        /// Gets a single key by its User Id
        /// </summary>
        /// <param name="userId">The User ID to search for.</param>
        /// <returns>The found key.</returns>
        ///
        /// <exception cref="MissingMemberException"></exception>
        KeyPairInformation GetSingleKeyByUserId(String userId);

        /// <summary>
        /// Gets multipleKeys by a given User Id
        /// </summary>
        /// <param name="userId">The User ID to search for.</param>
        /// <returns>The found keys.</returns>
        KeyPairInformation[] GetMultipleKeysByUserId(String userId);

        /// <summary>
        /// Submits a key
        /// </summary>
        /// <param name="key">The key to submit.</param>
        /// <returns>Whether the key was submitted.</returns>
        bool SubmitKey(KeyPairInformation key);
    }
}
