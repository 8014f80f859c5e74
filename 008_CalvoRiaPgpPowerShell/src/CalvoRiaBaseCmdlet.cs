/*
 * Base class for the module's cmdlets. It turns PowerShell paths into provider file paths and
 * rejects any path outside the FileSystem provider. Derived cmdlets set the protected wildcard
 * flag in their Path setter. They then call ConvertFilePaths for input, key, keystore and output
 * paths, and a non-filesystem path writes an error record and ends the pipeline with a terminating
 * error. HashFromString maps the Hash parameter text onto the library's HashAlgorithm enum, and
 * two helpers wrap file and directory details in PSObjects.
 */
using System;
using System.IO;
using System.Management.Automation;
using CalvoRia.Pgp;
using System.Collections.Generic;
using System.Resources;

namespace CalvoRia.Pgp.PowerShell
{
    public class CalvoRiaBaseCmdlet : PSCmdlet
    {
        internal const StringComparison INVARIANT_CULTURE = StringComparison.InvariantCultureIgnoreCase;
        /// <summary>
        /// Only the derived cmdlets' Path setters set this to true, and nothing here resets it.
        /// LiteralPath leaves it false, so the one-argument ConvertFilePaths resolves every path of
        /// that cmdlet, keys included, in the same mode.
        /// </summary>
        protected bool _shouldExpandWildcards;

        protected List<string> ConvertFilePaths(string path)
        {
            return ConvertFilePaths(path, _shouldExpandWildcards);
        }

        /// <summary>
        /// The parameter shadows the field, so callers can force literal resolution, as the cmdlets
        /// do for output files that may not exist yet.
        /// </summary>
        protected List<string> ConvertFilePaths(string path, bool _shouldExpandWildcards)
        {
            ProviderInfo provider;
            PSDriveInfo drive;
            List<string> converted = new List<string>();
            if (_shouldExpandWildcards)
            {
                // Wildcard resolution can return several paths; for example, "*.txt" matching
                // three files gives a list of three. The pattern must match existing items.
                converted.AddRange(GetResolvedProviderPathFromPSPath(path, out provider));
            }
            else
            {
                // Literal resolution returns exactly one path and does not require the item to
                // exist.
                converted.Add(SessionState.Path.GetUnresolvedProviderPathFromPSPath(path, out provider, out drive));
            }

            // The provider check runs after resolution, so a resolution failure surfaces first.
            if (!IsFileSystemPath(provider, path))
            {
                ThrowErrorInvalidParameter(path, "Only filesystem paths are accepted");
            }
            return converted;
        }

        protected PSObject GetFileCustomObject(FileInfo file)
        {
            WriteVerbose("GetFileCustomObject " + file);
            PSObject obj = new PSObject();

            obj.Properties.Add(new PSNoteProperty("Size", file.Length));
            obj.Properties.Add(new PSNoteProperty("Name", file.Name));
            obj.Properties.Add(new PSNoteProperty("Extension", file.Extension));
            return obj;
        }

        protected PSObject GetDirectoryCustomObject(DirectoryInfo dir)
        {
            WriteVerbose("GetDirectoryCustomObject " + dir);
            PSObject obj = new PSObject();

            // GetFiles and GetDirectories without a search option count only direct children, not
            // nested ones.
            int files = dir.GetFiles().Length;
            int subdirs = dir.GetDirectories().Length;

            obj.Properties.Add(new PSNoteProperty("Files", files));
            obj.Properties.Add(new PSNoteProperty("Subdirectories", subdirs));
            obj.Properties.Add(new PSNoteProperty("Name", dir.Name));

            return obj;

        }

        protected bool IsFileSystemPath(ProviderInfo provider, string path)
        {
            bool isFileSystemPath = true;
            // The check compares the provider's implementing type, so any drive backed by the
            // FileSystem provider passes whatever its name.
            if (provider.ImplementingType != typeof(Microsoft.PowerShell.Commands.FileSystemProvider))
            {
                ArgumentException ioEx = new ArgumentException(path + " does not resolve to a path on the FileSystem provider.");
                ErrorRecord error = new ErrorRecord(ioEx, "InvalidProvider", ErrorCategory.InvalidArgument, path);
                base.WriteError(error);
                isFileSystemPath = false;
            }
            return isFileSystemPath;
        }

        protected void ThrowErrorInvalidParameter(string param, string Message)
        {
            ArgumentException ioEx = new ArgumentException(Message);
            ErrorRecord error = new ErrorRecord(ioEx, "Invalid Parameter", ErrorCategory.InvalidArgument, param);
            base.WriteError(error);
            // ThrowTerminatingError stops the cmdlet, so callers of ConvertFilePaths never receive
            // a list for a rejected path.
            ThrowTerminatingError(error);
        }

		#region Convertors
		/// <summary>
		/// Convert string to HashAlgorithm enumerated type
		/// </summary>
		/// <param name="hashingAlgorithmType"></param>
		/// <returns></returns>
		public HashAlgorithm HashFromString(string hashingAlgorithmType)
        {
            // Matching ignores case, so "sha256" and "SHA256" both give HashAlgorithm.SHA256. Any
            // text not listed, including null, falls through to the ArgumentException.
            if ("SHA256".Equals(hashingAlgorithmType, StringComparison.InvariantCultureIgnoreCase))
                return HashAlgorithm.SHA256;
            if ("SHA384".Equals(hashingAlgorithmType, StringComparison.InvariantCultureIgnoreCase))
                return HashAlgorithm.SHA384;
            if ("SHA512".Equals(hashingAlgorithmType, StringComparison.InvariantCultureIgnoreCase))
                return HashAlgorithm.SHA512;
            if ("SHA224".Equals(hashingAlgorithmType, StringComparison.InvariantCultureIgnoreCase))
                return HashAlgorithm.SHA224;
            if ("SHA1".Equals(hashingAlgorithmType, StringComparison.InvariantCultureIgnoreCase))
                return HashAlgorithm.SHA1;
            if ("MD5".Equals(hashingAlgorithmType, StringComparison.InvariantCultureIgnoreCase))
                return HashAlgorithm.MD5;
            if ("RIPEMD160".Equals(hashingAlgorithmType, StringComparison.InvariantCultureIgnoreCase))
                return HashAlgorithm.RIPEMD160;
            if ("MD2".Equals(hashingAlgorithmType, StringComparison.InvariantCultureIgnoreCase))
                return HashAlgorithm.MD5;

            throw new ArgumentException("Wrong value for parameter hashingAlgorithm : "
                + hashingAlgorithmType + ". Must be one of SHA256, SHA384, SHA512, SHA224, SHA1, MD5, RIPEMD160, MD2");
        }
		#endregion
	 }
}
