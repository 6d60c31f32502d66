/*
 * Bootstrapper that runs msiexec to install or upgrade an MSI package stored in the same folder as
 * the executable. Main parses the switches, and /x or /xd copy that folder's files elsewhere and
 * exit. Otherwise Main reads setup.ini, asks Windows Installer for the product's state and
 * installed version, and builds an msiexec command line for an install or a reinstall. Before that
 * command runs, RemovePreviousFeatures looks up two features through component codes and, if one
 * is installed locally, runs a separate msiexec removal first. Main sets the static fields
 * directory, logFile and silent, and the helpers read them, so Main must run first.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;

namespace Setup
{
    class Program
    {

        /// <summary>
        /// Windows Installer state codes, the return type of the state queries; ADVERTISED and
        /// REMOVED share the value 1, and Main treats only LOCAL and DEFAULT as installed.
        /// </summary>
        enum INSTALLSTATE
        {
            INSTALLSTATE_NOTUSED = -7,  // component disabled
            INSTALLSTATE_BADCONFIG = -6,  // configuration data corrupt
            INSTALLSTATE_INCOMPLETE = -5,  // installation suspended or in progress
            INSTALLSTATE_SOURCEABSENT = -4,  // run from source, source is unavailable
            INSTALLSTATE_MOREDATA = -3,  // return buffer overflow
            INSTALLSTATE_INVALIDARG = -2,  // invalid function argument
            INSTALLSTATE_UNKNOWN = -1,  // unrecognized product or feature
            INSTALLSTATE_BROKEN = 0,  // broken
            INSTALLSTATE_ADVERTISED = 1,  // advertised feature
            INSTALLSTATE_REMOVED = 1,  // component being removed (action state, not settable)
            INSTALLSTATE_ABSENT = 2,  // uninstalled (or action state absent but clients remain)
            INSTALLSTATE_LOCAL = 3,  // installed on local drive
            INSTALLSTATE_SOURCE = 4,  // run from source, CD or net
            INSTALLSTATE_DEFAULT = 5, // use default, local or source
        }

        /// <summary>
        /// Folder of the running assembly, where the MSI files and setup.ini are read; it is also
        /// the source for extraction and msiexec's working directory.
        /// </summary>
        static string directory;
        /// <summary>
        /// Fixed path in the temp folder: StartMsiExec writes the command line here, and every
        /// msiexec call gets it through /l*v.
        /// </summary>
        static string logFile;
        /// <summary>
        /// Set by /q; when true, message boxes are skipped and the quiet msiexec switches are
        /// added.
        /// </summary>
        static bool silent;

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern INSTALLSTATE MsiQueryProductState(
                [MarshalAs(UnmanagedType.LPWStr)] string szProduct);

        /// <summary>
        /// pcchValue is an in/out character count; Main passes 32 and does not retry, so if the
        /// call fails for any reason the version comparison is skipped and the operation stays
        /// "/i".
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        static extern int MsiGetProductInfoEx(
              [MarshalAs(UnmanagedType.LPWStr)] string szProductCode,
              [MarshalAs(UnmanagedType.LPWStr)] string szUserSid,
              MSIINSTALLCONTEXT dwContext,
              [MarshalAs(UnmanagedType.LPWStr)] string szProperty,
              [MarshalAs(UnmanagedType.LPWStr)] StringBuilder lpValue,
              ref int pcchValue);

        const int ERROR_SUCCESS = 0;

        /// <summary>
        /// Bit flags: ALL is 1|2|4 = 7.
        /// </summary>
        enum MSIINSTALLCONTEXT
        {
            MSIINSTALLCONTEXT_FIRSTVISIBLE = 0,
            MSIINSTALLCONTEXT_NONE = 0,
            MSIINSTALLCONTEXT_USERMANAGED = 1,
            MSIINSTALLCONTEXT_USERUNMANAGED = 2,
            MSIINSTALLCONTEXT_MACHINE = 4,
            MSIINSTALLCONTEXT_ALL = (MSIINSTALLCONTEXT_USERMANAGED | MSIINSTALLCONTEXT_USERUNMANAGED | MSIINSTALLCONTEXT_MACHINE),
            MSIINSTALLCONTEXT_ALLUSERMANAGED = 8
        }

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        static extern int MsiOpenProduct(
             [MarshalAs(UnmanagedType.LPWStr)] string szProductCode,
             out IntPtr hProduct);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        static extern int MsiCloseHandle(IntPtr hAny);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        static extern int MsiGetFeatureState(
              IntPtr hInstall,
              [MarshalAs(UnmanagedType.LPWStr)] string szFeature,
              out INSTALLSTATE piInstalled,
              out INSTALLSTATE piAction);

        [DllImport("msi.dll", EntryPoint = "MsiEnumFeatures", CharSet = CharSet.Unicode)]
        static extern int MsiEnumFeatures(
             [MarshalAs(UnmanagedType.LPWStr)] string szProduct,
              uint iFeatureIndex,
              [MarshalAs(UnmanagedType.LPWStr)] StringBuilder lpFeatureBuf,
              [MarshalAs(UnmanagedType.LPWStr)] StringBuilder lpParentBuf);

        [DllImport("msi.dll", EntryPoint = "MsiConfigureFeature", CharSet = CharSet.Unicode)]
        static extern int MsiConfigureFeature(
             [MarshalAs(UnmanagedType.LPWStr)] string szProduct,
              [MarshalAs(UnmanagedType.LPWStr)] string szFeature,
              INSTALLSTATE eInstallState);

        [DllImport("msi.dll", EntryPoint = "MsiQueryFeatureState", CharSet = CharSet.Unicode)]
        static extern INSTALLSTATE MsiQueryFeatureState(
              [MarshalAs(UnmanagedType.LPWStr)] string szProduct,
              [MarshalAs(UnmanagedType.LPWStr)] string szFeature);

        /// <summary>
        /// Maps a component code to the code of the product that installed it, written into
        /// lpProductBuf, which needs room for 39 characters.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        static extern int MsiGetProductCode(string szComponent, [Out] StringBuilder lpProductBuf);

        /// <summary>
        /// Exit codes: 0 or msiexec's own code on success, 1 when the user cancels or /xd lacks a
        /// path, 2 when the same version is installed in silent mode or a newer version is
        /// installed.
        /// </summary>
        static int Main(string[] args)
        {
            directory = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            logFile = Path.Combine(Path.GetTempPath(), "PostSharp 2.1 Setup.log");

            StringBuilder userArguments = new StringBuilder();
            // After a lone "-", every remaining argument is passed to msiexec, wrapped in quotes
            // if it contains a space; e.g. {"/q","-","FOO=1","C:\a b"} gives FOO=1 "C:\a b".
            bool argumentsStarted = false;
            // With /raw the passthrough arguments become the whole msiexec command line, and
            // setup.ini and the version checks are skipped; the obsolete-feature removal still
            // runs.
            bool raw = false;

            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];

                if (argumentsStarted)
                {
                    if (userArguments.Length > 0)
                        userArguments.Append(' ');
                    if (arg.Contains(" "))
                    {
                        userArguments.Append('"');
                        userArguments.Append(arg);
                        userArguments.Append('"');
                    }
                    else
                    {
                        userArguments.Append(arg);
                    }
                }
                else
                {
                    // Unrecognised switches before "-" are ignored.
                    switch (arg.ToLowerInvariant())
                    {
                        case "/x":
                            // extract the package
                            string tempDirectory = Path.GetTempFileName();
                            CopyFiles(directory, tempDirectory);
                            Process.Start("explorer.exe", "/n /root,\"" + tempDirectory + "\"");
                            return 0;

                        case "/q":
                            // silent mode
                            silent = true;
                            break;

                        case "/raw":
                            raw = true;
                            break;

                        case "/xd":
                            // eXtract (extract package)

                            if (i == args.Length - 1)
                                return 1;

                            CopyFiles(directory, args[i + 1]);
                            return 0;

                        case "-":
                            argumentsStarted = true;
                            break;
                    }
                }
            }

            string msiExecArguments;

            if (raw)
            {
                msiExecArguments = userArguments.ToString();
            }
            else
            {            

                // A 4-byte IntPtr means a 32-bit process, which picks the x86 package; any other
                // size picks x64.
                string msiFile = Path.Combine(directory, IntPtr.Size == 4 ? "PostSharp-x86.msi" : "PostSharp-x64.msi");
                string operation = "/i";
                string additionalParameters = "";

                string[] setupInfo = File.ReadAllLines(Path.Combine(directory, "setup.ini"));
                string productCode = "{" + setupInfo[0].TrimStart('{').TrimEnd('}') + "}";
                Version newProductVersion = new Version(setupInfo[1]);
                Version newFriendlyVersion = new Version(setupInfo[2]);
                INSTALLSTATE productState = MsiQueryProductState(productCode);

                // Any other state, including ABSENT or UNKNOWN, takes the fresh-install branch.
                if (productState == INSTALLSTATE.INSTALLSTATE_DEFAULT || productState == INSTALLSTATE.INSTALLSTATE_LOCAL)
                {
                    // The product is already installed.

                    // Get the currently installed version

                    const int initialBufferSize = 32;

                    int bufferSize = initialBufferSize;
                    StringBuilder installedVersionString = new StringBuilder(initialBufferSize);
                    // Queries the machine-wide install (null user SID) for its VersionString
                    // property.
                    int ret = MsiGetProductInfoEx(productCode, null, MSIINSTALLCONTEXT.MSIINSTALLCONTEXT_MACHINE, "VersionString", installedVersionString, ref bufferSize);

                    if (ret == ERROR_SUCCESS)
                    {
                        Version installedVersion = new Version(installedVersionString.ToString());

                        // On an equal version, silent mode exits with 2; interactive mode falls
                        // through and runs "/i" again, without /qr.
                        if (installedVersion == newProductVersion)
                        {
                            if (silent)
                            {
                                return 2;
                            }
                        }
                        else if (installedVersion < newProductVersion)
                        {
                            if (!silent)
                            {
                                if (MessageBox.Show(
                                        string.Format("Do you want to upgrade PostSharp to version {0}?", newFriendlyVersion), "PostSharp 2.1 Setup Program",
                                        MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) != DialogResult.OK)
                                    return 1;
                            }

                            // msiexec /f reinstall options: v recaches from the new package, o
                            // replaces older or missing files, m and u rewrite machine and user
                            // registry entries, s recreates shortcuts.
                            operation = "/fvomus";
                        }
                        else if (installedVersion > newProductVersion)
                        {
                            if (!silent)
                            {
                                MessageBox.Show(
                                      string.Format("The current setup program is for PostSharp {0}, but the more recent version is already installed on your machine.", newFriendlyVersion), "PostSharp 2.1 Setup Program",
                                      MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                            }

                            return 2;
                        }
                    }
                }
                else
                {
                    // The product is not installed.
                    if (!silent)
                    {
                        if (MessageBox.Show(
                            string.Format("Do you want to install PostSharp {0}?", newFriendlyVersion), "PostSharp 2.1 Setup Program",
                            MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) != DialogResult.OK)
                            return 1;
                    }

                    // Reduced UI is added only for a new install.
                    additionalParameters += " /qr";
                }

                // E.g. operation "/i", package C:\s\PostSharp-x64.msi and " /qr" give /i
                // "C:\s\PostSharp-x64.msi" /qr; then /quiet if silent, the log switch and the
                // passthrough arguments are appended in that order.
                msiExecArguments = String.Format("{0} \"{1}\"{2}", operation, msiFile, additionalParameters);

                if (silent)
                    msiExecArguments += " /quiet";

                msiExecArguments += string.Format(" /l*v \"{0}\"", logFile);

                if (userArguments.Length > 0)
                    msiExecArguments += " " + userArguments.ToString();
            }

            int exitCode;

            // Remove previously installed features of different editions.
            if ((exitCode = RemovePreviousFeatures()) != 0)
            {
                return exitCode;
            }

            return StartMsiExec(msiExecArguments);
        }

        /// <summary>
        /// Runs the System32 msiexec directly (no shell), blocks until it exits and returns its
        /// exit code.
        /// </summary>
        private static int StartMsiExec( string arguments )
        {
            ProcessStartInfo processStartInfo = new ProcessStartInfo();
            processStartInfo.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe");
            processStartInfo.Arguments = arguments;
            
            processStartInfo.UseShellExecute = false;
            processStartInfo.WorkingDirectory = directory;

            // Log always.
            File.WriteAllText(logFile, string.Format("Starting: \"{0}\" {1}", processStartInfo.FileName, processStartInfo.Arguments));
            Process process = Process.Start(processStartInfo);
            process.WaitForExit();
            return process.ExitCode;
        }


        /// <summary>
        /// Copies only the top-level files, not subfolders; File.Copy does not overwrite, so a file
        /// already present in the target throws. The File.Delete first removes a plain file at the
        /// target path, such as the one from GetTempFileName.
        /// </summary>
        private static void CopyFiles(string sourceDirectory, string targetDirectory)
        {
            File.Delete(targetDirectory);
            Directory.CreateDirectory(targetDirectory);
            
            foreach (string file in Directory.GetFiles(sourceDirectory))
            {
                File.Copy(file, Path.Combine(targetDirectory, Path.GetFileName(file)));
            }
        }

        private static int RemovePreviousFeatures()
        {
            // Keys are component codes used to find the owning product; values are the feature
            // names to check and remove.
            Dictionary<string, string> obsoleteFeatures = new Dictionary<string, string>();
            obsoleteFeatures.Add("{B118E11E-52BB-43C6-9E88-0A0E5011AA13}", "VisualStudio2008Package");
            obsoleteFeatures.Add("{FFA1931B-9A2E-410F-BCEF-7A8B66517B4F}", "VisualStudio2010Vsix");

            // Reused on every lookup, so after the loop it holds the product code from the last
            // successful lookup, which is the one passed to the removal command.
            StringBuilder productCodeStringBuilder = new StringBuilder(39);
            string featuresToRemove = "";

            
            foreach (KeyValuePair<string,string> obsoleteFeature in obsoleteFeatures)
            {
                if (MsiGetProductCode(obsoleteFeature.Key, productCodeStringBuilder) != ERROR_SUCCESS)
                    continue;
                
                INSTALLSTATE installState = MsiQueryFeatureState(productCodeStringBuilder.ToString(), obsoleteFeature.Value);
              
                // Only features installed locally are removed; advertised, absent or other states
                // are left alone.
                if (installState == INSTALLSTATE.INSTALLSTATE_LOCAL)
                {
                    if (featuresToRemove != "")
                        featuresToRemove += ",";
                    // Builds the comma-separated list that REMOVE expects, e.g.
                    // "VisualStudio2008Package,VisualStudio2010Vsix".
                    featuresToRemove += obsoleteFeature.Value;
                }

            }

            if (featuresToRemove != "")
            {
                // A feature with the same name but for different edition must be uninstalled.
                if (!silent)
                {
                    if (MessageBox.Show(
                        "The Visual Studio Extension of PostSharp 2.0 must be uninstalled before PostSharp 2.1 can be installed. Do you want to uninstall it?", "PostSharp 2.1 Setup Program",
                        MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) != DialogResult.OK)
                        return 1;
                }

                // REMOVE= makes msiexec uninstall just the listed features of that product; /qn
                // shows no UI in silent mode, /qb a basic progress UI otherwise, logging to the
                // same file.
                string obsoleteArguments = string.Format("/i {0} REMOVE={1} /l*v \"{2}\" {3}", productCodeStringBuilder, featuresToRemove, logFile, silent ? "/qn" : "/qb");
                return StartMsiExec(obsoleteArguments);
            }
            else
            {
                // Nothing to remove, so 0 lets Main continue to the main install.
                return 0;
            }

        }
    }

   
}
