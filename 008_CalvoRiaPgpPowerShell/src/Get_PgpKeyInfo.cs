/*
 * Reads one PGP key file and writes a single property of it to the pipeline, chosen by the Info
 * parameter. Path and LiteralPath fill the same field, and only Path also sets the base class's
 * wildcard flag before ConvertFilePaths resolves the name. The first resolved file is loaded once
 * into a KeyPairInformation, and a switch on the parsed InfoType decides what is written. Id lists
 * and user ids leave as one array object, while preferred ciphers, hashes and compressions leave
 * as one pipeline object each.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Collections.Generic;
using System.Management.Automation;
using System.Security.Cryptography;
using System.Security;



using CalvoRia.Pgp;
using CalvoRia.Pgp.PowerShell;
using System.Security.Cryptography.X509Certificates;

namespace CalvoRia.Pgp.PowerShell
{
    /// <summary>
    /// Get PGP key information
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "PgpKeyInfo"), Description("Extracts the contents of a PGP signed or clear text signed file")]
    public class Get_PgpKeyInfo : CalvoRiaBaseCmdlet
    {

        /// <summary>
        /// Backing field for both LiteralPath and Path; whichever parameter set binds fills it.
        /// </summary>
        private string _path;

        [Alias("PSPath")]
        [ValidateNotNullOrEmpty]
        [Parameter(Position = 0, Mandatory = true, ValueFromPipeline = false, ValueFromPipelineByPropertyName = true, ParameterSetName = "LiteralPath")]
        public string LiteralPath
        {
            get { return _path; }
            set { _path = value; }
        }

        [ValidateNotNullOrEmpty]
        [Parameter(Position = 0, Mandatory = true, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "Path")]
        public string Path
        {
            get { return _path; }
            // This flag is set here and not in LiteralPath, so -Path expands wildcards while
            // -LiteralPath takes the name as written.
            set { _shouldExpandWildcards = true; _path = value; }
        }

        /// <summary>
        /// Defaults to UserId, so running without -Info writes the primary user id.
        /// </summary>
        private InfoType infoType = InfoType.UserId;

        [Parameter(Position = 1, Mandatory = false, ValueFromPipeline = false, ValueFromPipelineByPropertyName = true)]
        [ValidateSet("KeyIdsRaw", "MasterKeyIdRaw", "KeyIdRaw", "KeyId", "MasterKeyId", "KeyIdLong", "MasterKeyIdLong", "KeyIds", "KeyIdsLong",
      "UserId", "PrimaryUserId", "UserIds", "Algo", "Expiration", "Ciphers", "Hashes", "Compressions", "IsPrivateKey")]
        public string Info { 
            get { return infoType.ToString(); } 
            // Enum.Parse ignores case here, like ValidateSet, so each name in ValidateSet must
            // match an InfoType member or binding throws.
            set { infoType = (InfoType) Enum.Parse(typeof(InfoType), value, true); }
        }

        protected override void ProcessRecord()
        {

            // Only the first resolved path is read, so if a wildcard matches several files the
            // rest are ignored, and an empty list throws at the index below.
            List<String> input = ConvertFilePaths(_path);

            KeyPairInformation info = new PGPKeyPair(input[0]);

            switch (infoType) {
                case InfoType.KeyIdsRaw : {
                      // The master key id goes at index 0 and the subkey ids follow in order, so a
                      // key with two subkeys gives three elements: master, first subkey, second
                      // subkey.
                      long[] result = new long[1 + info.PublicSubKeys.Length];
                    int i = 0;
                    result[0] = info.KeyId;
                    for (i = 0; i < info.PublicSubKeys.Length; i++) {
                        result[i+1] = info.PublicSubKeys[i].KeyID;
                    }
                    // WriteObject without enumerateCollection writes the whole array as one pipeline
                    // object, not one object per id.
                    WriteObject(result);
                    break;
                }
                // Both names write the same master key id as a number; the KeyId and KeyIdLong
                // cases below write it as hex strings instead.
                case InfoType.MasterKeyIdRaw :
                case InfoType.KeyIdRaw: {
                    WriteObject(info.KeyId);
                    break;
                }
                case InfoType.KeyId :
                case InfoType.MasterKeyId: {
                    WriteObject(info.KeyIdHex);
                    break;
                }
                case InfoType.KeyIdLong :
                case InfoType.MasterKeyIdLong : {
                    WriteObject(info.KeyIdLongHex);
                    break;
                }
                // Same layout as KeyIdsRaw, master first and then subkeys, but with short hex
                // strings; KeyIdsLong uses the long hex form.
                case InfoType.KeyIds : {
                    string[] result = new string[1 + info.PublicSubKeys.Length];
                    int i = 0;
                    result[0] = info.KeyIdHex;
                    for (i = 0; i < info.PublicSubKeys.Length; i++) {
                        result[i+1] = info.PublicSubKeys[i].KeyIDHex;
                    }
                    WriteObject(result);
                    break;
                }
                
                case InfoType.KeyIdsLong: {
                    string[] result = new string[1 + info.PublicSubKeys.Length];
                    int i = 0;
                    result[0] = info.KeyIdLongHex;
                    for (i = 0; i < info.PublicSubKeys.Length; i++) {
                        result[i+1] = info.PublicSubKeys[i].KeyIDLongHex;
                    }
                    WriteObject(result);
                    break;
                }
                case InfoType.UserId:
                case InfoType.PrimaryUserId: {
                    WriteObject(info.UserId);
                    break;
                }
                case InfoType.UserIds: {
                    // Copies the user ids into a new array of the same length, so a key with no
                    // user ids still writes one empty array.
                    string[] ids = new string[info.UserIds.Length];
                    for (int i = 0; i < info.UserIds.Length; i++)
                    {
                        ids[i] = info.UserIds[i];
                    }
                    WriteObject(ids);
                    break;
                }
                case InfoType.Algo : {
                    WriteObject(info.Algorithm);
                    break;
                }
                case InfoType.Expiration : {
                    WriteObject(info.ExpirationTime);
                    break;
                }
                // Each preferred cipher is written as its own pipeline object, so an empty
                // preference list writes nothing; Hashes and Compressions behave the same way.
                case InfoType.Ciphers : {
                    foreach (var cipher in info.PreferredCyphers)
                    {
                        WriteObject(cipher);
                    }
                    break;
                }
                case InfoType.Hashes : {
                    foreach (var hash in info.PreferredHashes)
                    {
                        WriteObject(hash);
                    }
                    break;
                    
                }
                case InfoType.Compressions : {
                    foreach (var hash in info.PreferredCompressions)
                    {
                        WriteObject(hash);
                    }
                    break;
                }
                case InfoType.IsPrivateKey : {
                    WriteObject(info.HasPrivateKey);
                    break;
                }
                // Every InfoType member has a case above, so this branch writes nothing and is
                // reached only by a value outside the enum.
                default : break;
            }
        
        }
    }

     /// <summary>
     /// Members are matched by name through Enum.Parse, not by number, so their order can change
     /// but a renamed member must be renamed in the ValidateSet list too.
     /// </summary>
     internal enum InfoType {
        KeyIdsRaw,
        MasterKeyIdRaw,
        KeyIdRaw,
        KeyId,
        MasterKeyId,
        KeyIdLong,
        MasterKeyIdLong,
        KeyIds,
        KeyIdsLong,
        UserId,
        PrimaryUserId,
        UserIds,
        Algo,
        Expiration,
        Ciphers,
        Hashes,
        Compressions,
        IsPrivateKey
    }

}
