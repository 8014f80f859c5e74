using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CalvoRia.Pgp;

namespace CalvoRia.Sfx
{
    /// <summary> container for all sfx archive creation flags / options. </summary>
    public class SfxOptions
    {
        /// <summary>option, which specifies whether the files will be removed from the temporary 
        /// extract location after the program execution is completed</summary>
        internal Boolean RemoveUnpackedFilesAfterExecute = false;

        /// <summary>option, which specifies whether the extraction runs quietly</summary>
        internal Boolean Quiet = false;

        /// <summary>
        /// Ico file which is used to create the sfx archive
        /// </summary>
        public String IconFile = String.Empty;

        /// <summary>
        /// Extraction window title
        /// </summary>
        public String WindowTitle = String.Empty;

        /// <summary>
        /// Folder, which will be used to store the temporary compilation files
        /// </summary>
        public String SourceFolder = String.Empty;

        /// <summary>Executable product name value</summary>
        public String ProductName = String.Empty;

        /// <summary>Executable product version (service pack etc.)</summary>
        public String ProductVersion = "1.0";

        /// <summary>Executable description - the one displayed inside the Windows Explorer</summary>
        public String Description = String.Empty;

        /// <summary>Executable copyright sign</summary>
        public String Copyright = String.Empty;

        /// <summary>Executable file version value</summary>
        public String FileVersion = "1.0";

        /// <summary>default location where the final files will be extracted from sfx archive</summary>
        internal String DefaultExtractDirectory = String.Empty;

        /// <summary>command line which is executed right after the files are extracted 
        /// inside the default extraction location (DefaultExtractLocation)</summary>
        internal String PostExtractCommandLine = String.Empty;

        /// <summary>should files with the same names be overwritten during extraction</summary>
        internal int ExtractExistingFile = 1;

        public SfxOptions()
        {
        }
    }
}
