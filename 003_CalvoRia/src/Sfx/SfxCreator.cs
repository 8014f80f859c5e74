using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.CodeDom.Compiler;
using CalvoRia.Pgp;
using System.Reflection;

namespace CalvoRia.Sfx
{
    /// <summary>
    /// Sfx archive creator (executables which can decrypt files)
    /// 
    /// Creates an sfx decryptor archive which has all- the functionality of
    /// the OpenPGP .NET library but doesn't need it to be installed on the PC.
    /// The generated sfx archive is standalone.
    /// 
    /// note: This class uses the .NET Framework 2.0 CodeDom library and .NET 
    /// framework 2.0 have to be installed on the computer.
    /// 
    /// </summary>
    public class SfxCreator
    {
        #region CodeDom options
        /// <summary>
        /// Specifies the targeted DotNet Framework of the generated extracor application.
        /// 
        /// Default is <code>SfxCreator.DotNetFramework.SELECT_FROM_EXECUTING_PROGRAM</code>
        /// so the extractor application will be compiled using exactly the same .NET Framework
        /// as the application itself.
        /// </summary>
        public DotNetFramework TargetDotNetFramework;


        /// <summary>
        /// The library version *in the CodeDom sfx exe header* (not the complete library version [@libraryVersion])
        /// </summary>
        private String LibraryVersion = "1.6";

        /// <summary>
        /// SfxCreator constructor.
        /// </summary>

        public SfxCreator()
        {
        }

        /// <summary>
        /// Create C# codeprovider.
        /// </summary>
        /// <returns>codeProvider</returns>
        private Microsoft.CSharp.CSharpCodeProvider createCSharpCodeProvider()
        {
            // The dictionary stays empty for SELECT_FROM_EXECUTING_PROGRAM, because the switch has
            // no case for it; only an explicit version adds a CompilerVersion entry.
            Dictionary<String, String> providerOptions = new Dictionary<String, String>();

            switch (TargetDotNetFramework)
            {
                case DotNetFramework.VERSION_2_0:
                    providerOptions.Add("CompilerVersion", "v2.0");
                    break;
                case DotNetFramework.VERSION_3_0:
                    providerOptions.Add("CompilerVersion", "v3.0");
                    break;
                case DotNetFramework.VERSION_3_5:
                    providerOptions.Add("CompilerVersion", "v3.5");
                    break;
                case DotNetFramework.VERSION_4_0:
                    providerOptions.Add("CompilerVersion", "v4.0");
                    break;
            }

            // No entry means no version was requested, so the provider is built without options
            // and compiles with the running framework's compiler.
            if (providerOptions.Count == 0)
            {
                // parameterless constructor args will be of the Executing Framework
                return new Microsoft.CSharp.CSharpCodeProvider();
            }
            else
            {
                return new Microsoft.CSharp.CSharpCodeProvider(providerOptions);
            }
        }
        #endregion //CodeDom options
        #region SFX source file (fixed name)
        /// <summary>
        /// Matched with EndsWith against manifest resource names, so any namespace prefix in front
        /// of this name still matches.
        /// </summary>
        private const String SFX_SOURCE = "SfxSrc.pgp";
        /// <summary>
        /// The name is fixed, so every call without a SourceFolder extracts into this folder under
        /// the temp path and deletes it afterwards.
        /// </summary>
        private const String SRC_DIR_NAME = "CalvoRiaTmpSrc";
        /// <summary>
        /// Decrypts the embedded extractor sources only; it is unrelated to the caller's
        /// encryptionPassword, which protects the payload.
        /// </summary>
        private const String password = "<sfx-source-password>";
        #endregion
        #region properties
        /// <summary>
        /// SELECT_FROM_EXECUTING_PROGRAM must stay first: as value 0 it is what an uninitialised
        /// TargetDotNetFramework field holds.
        /// </summary>
        public enum DotNetFramework
        {
            SELECT_FROM_EXECUTING_PROGRAM,   // this is the default
            VERSION_2_0,
            VERSION_3_0,
            VERSION_3_5,
            VERSION_4_0
        }

        /// <summary>
        /// Enables the verbose during compile time
        /// </summary>
        private Boolean Verbose = false;
        #endregion
        #region PGP Implementation

        /// <summary>
        /// create a sfx executable from the provided input file using the options specified in @options
        /// and use the provided password to encrypt it
        /// </summary>
        /// <param name="inputFile">input file to create sfx executable from</param>
        /// <param name="password">password to encrypt inputfile to built executable</param>
        /// <param name="outputExeFile">created output executable sfx archive</param>
        public void EnryptFileToExe(String inputFile, String encryptionPassword, String outputExeFile)
        {
            EnryptFileToExe(new FileInfo(inputFile), encryptionPassword, new FileInfo(outputExeFile));
        }

        /// <summary>
        /// create a sfx executable from the provided input file using the options specified in @options
        /// and use the provided password to encrypt it
        /// </summary>
        /// <param name="inputFile">input file to create sfx executable from</param>
        /// <param name="password">password to encrypt inputfile to built executable</param>
        /// <param name="outputExeFile">created output executable sfx archive</param>
        public void EnryptFileToExe(FileInfo inputFile, String encryptionPassword, FileInfo outputExeFile)
        {
            EnryptFileToExe(inputFile, encryptionPassword, new SfxOptions(), outputExeFile);
        }

        /// <summary>
        /// create a sfx executable from the provided input file using the options specified in @options
        /// and use the provided password to encrypt it
        /// </summary>
        /// <param name="inputFile">input file to create sfx executable from</param>
        /// <param name="options">options to create sfx executable from the input file</param>
        /// <param name="password">password to encrypt inputfile to built executable</param>
        /// <param name="outputExeFile">created output executable sfx archive</param>
        public void EnryptFileToExe(String inputFile, String encryptionPassword,
            SfxOptions options, String outputExeFile)
        {
            EnryptFileToExe(new FileInfo(inputFile), encryptionPassword, options, new FileInfo(outputExeFile));
        }

        /// <summary>
        /// create a sfx executable from the provided input file using the options specified in @options
        /// and use the provided password to encrypt it
        /// </summary>
        /// <param name="inputFile">input file to create sfx executable from</param>
        /// <param name="options">options to create sfx executable from the input file</param>
        /// <param name="password">password to encrypt input file to built executable</param>
        /// <param name="outputExeFile">created output executable sfx archive</param>
        public void EnryptFileToExe(FileInfo inputFile, String encryptionPassword,
            SfxOptions options, FileInfo outputExeFile)
        {
            // This compression and cipher apply to the payload that is embedded into the generated
            // executable.
            PGPLib pgp = new PGPLib();
            pgp.Compression = CompressionAlgorithm.BZIP2;
            pgp.Cypher = CypherAlgorithm.CAST5;

            String tmpDir = Path.GetTempPath();
            // For example, input "report.doc" becomes "report.doc.pgp" in the temp path; this file
            // is later added as the executable's embedded resource.
            String tmpPgpFile = Path.Combine(tmpDir, inputFile.Name + ".pgp");

            // This runs before the try block, so the cleanup in finally only applies once the
            // sources are in place.
            String sourceDir = extractSources(pgp, options, tmpDir);

            try
            {
                // encrypt the original file
                pgp.EncryptFilePBE(inputFile.FullName, encryptionPassword, tmpPgpFile, false, false);

                // compile those source files into an sfx archive
                Compile(tmpPgpFile, sourceDir, options, outputExeFile.FullName);
            }
            finally
            {
                // A failure to delete is swallowed so that it cannot hide an exception thrown by
                // encryption or compilation.
                try
                {
                    // clear
                    File.Delete(tmpPgpFile);
                }
                catch (Exception)
                {
                    // already removed, ignore
                }

                // if we created our own source dir, remove it
                if (String.IsNullOrEmpty(options.SourceFolder))
                {
                    // Only the folder this class extracted is removed, recursively; a
                    // caller-supplied SourceFolder is left untouched.
                    Directory.Delete(sourceDir, true);
                }
            }
        }

        /// <summary>
        /// Decrypt the source files from the embedded resource into the provided temporary folder 
        /// and return the source folder (the folder where the source files will be extracted to).
        /// </summary>
        /// <param name="options">sfx archive creation options.</param>
        /// <param name="tmpFolder">temporary folder where to create the source folder if options.SourceFolder is not specified.</param>
        /// <returns>folder where the files has been extracted</returns>
        private String extractSources(PGPLib pgp, SfxOptions options, String tmpFolder)
        {
            // A caller-supplied folder is used as it is and must already exist; nothing is
            // extracted into it.
            String sourceDir = options.SourceFolder;

            if (!String.IsNullOrEmpty(sourceDir))
            {
                if (Directory.Exists(sourceDir))
                {
                    return sourceDir;
                }
                else
                {
                    throw new FileNotFoundException(String.Format("Folder not found {0}", sourceDir));
                }
            }
            else
            {              
                sourceDir = Path.Combine(tmpFolder, SRC_DIR_NAME);
                Directory.CreateDirectory(sourceDir);

                Assembly myAssembly = Assembly.GetExecutingAssembly();
                if (myAssembly == null)
                {
                    throw new Exception("GetExecutingAssembly returns null.");
                }

                string[] names = myAssembly.GetManifestResourceNames();
                if (names == null)
                {
                    throw new Exception("GetManifestResourceNames returns null.");
                }

                Stream namedStream = null;
                foreach (string name in names)
                {
                    // The first matching name that yields a non-null stream wins. If no name
                    // matches, namedStream stays null.
                    if (name.EndsWith(SFX_SOURCE))
                    {
                        namedStream = myAssembly.GetManifestResourceStream(name);
                        if(namedStream != null)
                            break;
                    }
                }

                // Uses the built-in source password, not the caller's encryption password.
                pgp.DecryptPBETo(namedStream, password, sourceDir);

                return sourceDir;
            }
        }

        /// <summary>
        /// create a sfx executable from the provided input folder using the options specified in @options
        /// and use the provided password to encrypt it
        /// </summary>
        /// <param name="inputFolder">input folder to create sfx executable from</param>
        /// <param name="password">password to encrypt input folder to built executable</param>
        /// <param name="outputExeFile">created output executable sfx archive</param>
        public void EnryptFolderToExe(String inputFolder, String encryptionPassword, String outputExeFile)
        {
            // The folder overloads delegate to the file overloads with the same arguments.
            EnryptFileToExe(new FileInfo(inputFolder), encryptionPassword, new FileInfo(outputExeFile));
        }

        /// <summary>
        /// create a sfx executable from the provided input folder using the options specified in @options
        /// and use the provided password to encrypt it
        /// </summary>
        /// <param name="inputFolder">input folder to create sfx executable from</param>
        /// <param name="password">password to encrypt input folder to built executable</param>
        /// <param name="outputExeFile">created output executable sfx archive</param>
        public void EnryptFolderToExe(FileInfo inputFolder, String encryptionPassword, FileInfo outputExeFile)
        {
            EnryptFileToExe(inputFolder, encryptionPassword, new SfxOptions(), outputExeFile);
        }

        /// <summary>
        /// create a sfx executable from the provided input folder using the options specified in @options
        /// and use the provided password to encrypt it
        /// </summary>
        /// <param name="inputFolder">input folder to create sfx executable from</param>
        /// <param name="options">options to create sfx executable fronm the input folder</param>
        /// <param name="password">password to encrypt folder to built executable</param>
        /// <param name="outputExeFile">created output executable sfx archive</param>
        public void EnryptFolderToExe(String inputFolder, String encryptionPassword,
            SfxOptions options, String outputExeFile)
        {
            EnryptFileToExe(new FileInfo(inputFolder), encryptionPassword, options, new FileInfo(outputExeFile));
        }

        /// <summary>
        /// create a sfx executable from the provided input folder using the options specified in @options
        /// and use the provided password to encrypt it
        /// </summary>
        /// <param name="inputFolder">input folder to create sfx executable from</param>
        /// <param name="options">options to create sfx executable from the input folder</param>
        /// <param name="password">password to encrypt output folder to built executable</param>
        /// <param name="outputExeFile">created output executable sfx archive</param>
        public void EnryptFolderToExe(FileInfo inputFolder, String encryptionPassword,
            SfxOptions options, FileInfo outputExeFile)
        {
            EnryptFileToExe(inputFolder, encryptionPassword, options, outputExeFile);
        }

        #endregion //PGP Implementation
        #region compile

        /// <summary>
        /// compile the specified sources with the embedded resource into
        /// the provided output destination.
        /// </summary>
        /// <param name="embeddedResourceFile">embedded resource</param>
        /// <param name="sourceDir">source folder</param>
        /// <param name="options">compilation options</param>
        /// <param name="outputExe">output file</param>
        private void Compile(String embeddedResourceFile, String sourceDir,
            SfxOptions options, String outputExe)
        {
            Microsoft.CSharp.CSharpCodeProvider codeProvider = createCSharpCodeProvider();

            CompilerParameters parameters = new CompilerParameters();
            // The generated extractor is a Windows Forms program, so its sources are compiled
            // against exactly these three assemblies.
            parameters.ReferencedAssemblies.Add("System.dll");
            parameters.ReferencedAssemblies.Add("System.Windows.Forms.dll");
            parameters.ReferencedAssemblies.Add("System.Drawing.dll");
            // The executable is written to OutputAssembly on disk instead of being loaded into
            // this process.
            parameters.GenerateInMemory = false;
            parameters.GenerateExecutable = true;
            parameters.IncludeDebugInformation = false;
            parameters.CompilerOptions = "";

            StringBuilder codeCsStartupOnly = new StringBuilder();
            String outputFolder = Path.GetTempPath();

            if (!String.IsNullOrEmpty(options.IconFile))
            {
                // Quotes are stripped from the icon path so that it can be wrapped in quotes on
                // the compiler command line.
                parameters.CompilerOptions += String.Format("/win32icon:\"{0}\"", options.IconFile.Replace("\"", ""));
            }

            parameters.OutputAssembly = outputExe;
            // The leading space separates this option from a preceding /win32icon option.
            parameters.CompilerOptions += " /target:winexe";
            // The encrypted temp file becomes a manifest resource of the generated executable.
            parameters.EmbeddedResources.Add(embeddedResourceFile);

            // The build timestamp only ends up in the generated source text.
            codeCsStartupOnly.Append("// --------------------------------------------\n//\n")
                .Append("// This SFX source file was generated by CalvoRia OpenPGP Library for .NET ")
                .Append(DateTime.Now.ToString("yyyy MMMM dd  HH:mm:ss")).Append("\n//\n// --------------------------------------------\n\n\n");

            codeCsStartupOnly.Append("using System;\n");
            codeCsStartupOnly.Append("using System.Windows.Forms;\n");
            if (!String.IsNullOrEmpty(options.Description))
            {
                // Double quotes are removed from every option value placed inside a string
                // literal, so the attribute stays valid C#. For example, My "big" app becomes My
                // big app.
                codeCsStartupOnly.Append("[assembly: System.Reflection.AssemblyTitle(\"" + options.Description.Replace("\"", "") + "\")]\n");
            }
            else
            {
                codeCsStartupOnly.Append("[assembly: System.Reflection.AssemblyTitle(\"CalvoRia SFX Archive\")]\n");
            }

            if (!String.IsNullOrEmpty(options.ProductVersion))
            {
                codeCsStartupOnly.Append("[assembly: System.Reflection.AssemblyInformationalVersion(\"" + options.ProductVersion.Replace("\"", "") + "\")]\n");
            }

            if (!String.IsNullOrEmpty(options.ProductName))
            {
                codeCsStartupOnly.Append("[assembly: System.Reflection.AssemblyProduct(\"").Append(options.ProductName.Replace("\"", "")).Append("\")]\n");
            }
            else
            {
                codeCsStartupOnly.Append("[assembly: System.Reflection.AssemblyProduct(\"OpenPGP Library for .NET\")]\n");
            }
            String copyright = "Copyright CalvoRia (calvoria.com)";
            if (!String.IsNullOrEmpty(options.Copyright))
            {
                copyright = options.Copyright.Replace("\"", "");
            }
            // AssemblyVersion always comes from the fixed LibraryVersion ("1.6"), never from an
            // option.
            codeCsStartupOnly.Append("[assembly: System.Reflection.AssemblyCopyright(\"" + copyright + "\")]\n")
                .Append(String.Format("[assembly: System.Reflection.AssemblyVersion(\"{0}\")]\n", LibraryVersion.ToString()));


            // Only null skips this attribute. The default FileVersion is "1.0".
            if (options.FileVersion != null)
            {
                codeCsStartupOnly.Append(String.Format("[assembly: System.Reflection.AssemblyFileVersion(\"{0}\")]\n", options.FileVersion.ToString()));
            }

            codeCsStartupOnly.Append("\n\n\n");
            // Entry point of the generated program; SfxExtract.FormMain has to be defined by the
            // extracted sources.
            codeCsStartupOnly.Append("    class Program" + Environment.NewLine);
            codeCsStartupOnly.Append("    {" + Environment.NewLine);
            codeCsStartupOnly.Append("        [STAThread]" + Environment.NewLine);
            codeCsStartupOnly.Append("        static void Main()" + Environment.NewLine);
            codeCsStartupOnly.Append("        {" + Environment.NewLine);
            codeCsStartupOnly.Append("            Application.EnableVisualStyles();" + Environment.NewLine);
            codeCsStartupOnly.Append("            Application.SetCompatibleTextRenderingDefault(false);" + Environment.NewLine);
            codeCsStartupOnly.Append("            Application.Run(new SfxExtract.FormMain());" + Environment.NewLine);
            codeCsStartupOnly.Append("        }" + Environment.NewLine);
            codeCsStartupOnly.Append("    }" + Environment.NewLine);

            String escapedDefExtractDir = options.DefaultExtractDirectory;
            if (escapedDefExtractDir != null)
            {
                // The value is placed inside a regular string literal, so backslashes are doubled:
                // C:\Out becomes C:\\Out. Quotes are dropped.
                escapedDefExtractDir = escapedDefExtractDir.Replace("\"", "").Replace("\\", "\\\\");
            }

            String escapedPostUnpackCmdLine = options.PostExtractCommandLine;
            if (escapedPostUnpackCmdLine != null)
            {
                // Backslashes must be doubled before quotes are escaped. Otherwise the backslash
                // added for each quote would itself be doubled and end the literal. For example,
                // C:\x "a" becomes C:\\x \"a\".
                escapedPostUnpackCmdLine = escapedPostUnpackCmdLine.Replace("\\", "\\\\").Replace("\"", "\\\"");
            }

            // Only the top level is scanned. If it holds no files, the files of the first
            // subfolder are used instead; with no subfolder either, the [0] index throws.
            String[] sourceFiles = Directory.GetFiles(sourceDir);
            // if no source files where found at the root of the provided folder
            if (sourceFiles.Length == 0)
            {
                // find the first subfolder
                sourceFiles = Directory.GetFiles(Directory.GetDirectories(sourceDir)[0]);
            }

            ArrayList sources = new ArrayList();
            // The generated startup source is always the first entry in the compiled sources.
            sources.Add(codeCsStartupOnly.ToString());
            // iterate through the Source files
            foreach (String sourceFile in sourceFiles)
            {
                // Only .cs files are compiled; any other file in the folder is ignored.
                if (sourceFile.EndsWith(".cs"))
                {
                    StringBuilder source = new StringBuilder();
                    // Directory.GetFiles returns paths that already include sourceDir;
                    // Path.Combine returns a rooted second argument unchanged.
                    using (Stream fileStream = File.OpenRead(Path.Combine(sourceDir, sourceFile)))
                    {
                        // Check that the resource name was valid.
                        if (fileStream == null)
                        {
                            throw new Exception(String.Format("missing resource '{0}'", sourceFile));
                        }

                        using (StreamReader reader = new StreamReader(fileStream))
                        {
                            while (reader.Peek() >= 0)
                            {
                                String line = reader.ReadLine();

                                // Replacement works line by line. With an empty WindowTitle the
                                // default title text is left in the source.
                                if (!String.IsNullOrEmpty(options.WindowTitle))
                                {
                                    line = line.Replace("OpenPGP Self Decrypting archive", options.WindowTitle);
                                }
                                // When the value is null, the placeholder stays in the generated
                                // source as it is.
                                if (escapedDefExtractDir != null)
                                {
                                    line = line.Replace("@@EXTRACTLOCATION", escapedDefExtractDir);
                                }
                                // These three placeholders are always replaced. Booleans print as
                                // "True"/"False" and the int as digits; for example, the defaults
                                // give "False", "False" and "1".
                                line = line.Replace("@@REMOVE_AFTER_EXECUTE", options.RemoveUnpackedFilesAfterExecute.ToString()).Replace("@@QUIET", options.Quiet.ToString())
                                    .Replace("@@EXTRACT_EXISTING_FILE", options.ExtractExistingFile.ToString());

                                if (escapedPostUnpackCmdLine != null)
                                {
                                    line = line.Replace("@@POST_UNPACK_CMD_LINE", escapedPostUnpackCmdLine);
                                }
                                // Lines are rejoined with "\n", whatever line endings the source
                                // file used.
                                source.Append(line).Append("\n");
                            }
                        }
                        source.Append("\n\n");
                    }
                    sources.Add(source.ToString());
                }
            }

            String[] csSrc = (String[])sources.ToArray(typeof(String));
            // The startup source and all extractor sources are compiled together into one
            // assembly.
            CompilerResults results = codeProvider.CompileAssemblyFromSource(parameters, csSrc);
            if (results == null)
            {
                throw new Exception("Cannot compile the extraction logic!");
            }

            if (Verbose)
            {
                // print all flushed console output lines
                foreach (String line in results.Output)
                {
                    System.Console.WriteLine(line);
                }
            }

            // The collection holds warnings as well as errors. Both are only written to the
            // console; no exception is raised for them.
            if (results.Errors.Count != 0)
            {
                foreach (CompilerError error in results.Errors)
                {
                    System.Console.WriteLine(String.Format("//   {0}({1},{2}): {3} {4}: {5}\n//\n",
                    error.FileName, error.Line, error.Column, error.IsWarning ? "Warning" : "error", error.ErrorNumber, error.ErrorText));
                }
            }
        }

        #endregion compile
    }
}
