using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using Xunit;

namespace Setup.Tests
{
    // Runs the built Setup.exe under Mono as a user does, from a copy of the package folder,
    // with its own TMPDIR and MSI_PRODUCTS file, and the stand-ins of stubs/ first on PATH.
    [SupportedOSPlatform("linux")]
    public class SetupTests : IDisposable
    {
        /// <summary>
        /// Written at the start of a products line with a version to simulate an installed copy of
        /// the product.
        /// </summary>
        const string ProductCode = "{A90A7E15-47C5-4F21-8F41-A7374CC86C87}";
        /// <summary>
        /// Feature entries follow the version on a products line, and REMOVE gets the part before
        /// the colon, as in VisualStudio2010Vsix.
        /// </summary>
        const string Vsix = "VisualStudio2010Vsix:{FFA1931B-9A2E-410F-BCEF-7A8B66517B4F}";
        const string Vs2008 = "VisualStudio2008Package:{B118E11E-52BB-43C6-9E88-0A0E5011AA13}";
        const string OtherProduct = "{11111111-2222-3333-4444-555555555555}";

        /// <summary>
        /// Resolved once for the class, while temp below is created per instance, so tests never
        /// share files.
        /// </summary>
        static readonly string root = FindRoot();
        readonly string temp = Directory.CreateTempSubdirectory("setup-tests").FullName;
        readonly string package;
        readonly string tmpDir;
        readonly string logFile;

        public SetupTests()
        {
            package = Directory.CreateDirectory(Path.Combine(temp, "package")).FullName;
            tmpDir = Directory.CreateDirectory(Path.Combine(temp, "tmp")).FullName;
            // The log path Setup is expected to pass after /l*v, so Setup must take its log
            // location from TMPDIR.
            logFile = Path.Combine(tmpDir, "PostSharp 2.1 Setup.log");
            // Setup must already be built in Debug for net48, or the copy throws before any test
            // runs.
            string build = Path.Combine(root, "src", "Ecosystem", "Setup", "bin", "Debug", "net48");
            foreach (string name in new[] { "Setup.exe", "setup.ini" })
                File.Copy(Path.Combine(build, name), Path.Combine(package, name));
        }

        public void Dispose()
        {
            Directory.Delete(temp, true);
        }

        static string FindRoot()
        {
            string directory = AppContext.BaseDirectory;
            // Walks up from the test binaries until a folder holding stubs is found, which is
            // taken as the repository root.
            while (!Directory.Exists(Path.Combine(directory, "stubs")))
                directory = Path.GetDirectoryName(directory);
            return directory;
        }

        // Runs Setup.exe; a msiexec.exe that a test writes into temp/bin comes before the stand-in.
        (int ExitCode, string[] Output) Run(string products, params string[] args)
        {
            // The working directory is the package copy, so Setup sees the same files wherever the
            // test runner starts it.
            ProcessStartInfo start = new ProcessStartInfo("mono") { RedirectStandardOutput = true, WorkingDirectory = package };
            start.ArgumentList.Add(Path.Combine(package, "Setup.exe"));
            foreach (string arg in args)
                start.ArgumentList.Add(arg);

            string stubs = Path.Combine(root, "stubs");
            string productsFile = Path.Combine(temp, "products");
            // Rewritten on every call, so a second Run in one test sees only its own products; an
            // empty string means nothing installed.
            File.WriteAllText(productsFile, products);
            // temp/bin comes first so a test's own msiexec.exe overrides the stub of the same
            // name.
            start.Environment["PATH"] = Path.Combine(temp, "bin") + ":" + stubs + ":" + start.Environment["PATH"];
            start.Environment["LD_LIBRARY_PATH"] = stubs;
            start.Environment["TMPDIR"] = tmpDir;
            start.Environment["MSI_PRODUCTS"] = productsFile;

            using (Process process = Process.Start(start))
            {
                // Reading all output before WaitForExit keeps a full pipe from blocking the child.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // RemoveEmptyEntries drops the empty piece after the final newline, so an empty
                // output gives an empty array.
                return (process.ExitCode, output.Split('\n', StringSplitOptions.RemoveEmptyEntries));
            }
        }

        string[] Install()
        {
            // Seven arguments, which is why other tests slice output at 7.
            return new[] { "msiexec", "/i", Path.Combine(package, "PostSharp-x64.msi"), "/qr", "/quiet", "/l*v", logFile };
        }

        [Fact]
        public void ExtractToFolder()
        {
            string target = Path.Combine(temp, "extracted");

            Assert.Equal(0, Run("", "/xd", target).ExitCode);
            Assert.True(File.Exists(Path.Combine(target, "Setup.exe")));
            Assert.True(File.Exists(Path.Combine(target, "setup.ini")));

            // Without a target folder, /xd fails with exit code 1.
            Assert.Equal(1, Run("", "/xd").ExitCode);
        }

        [Fact]
        public void ExtractAndOpenInExplorer()
        {
            (int exitCode, string[] output) = Run("", "/x");

            Assert.Equal(0, exitCode);
            // /x prints the folder it extracted to, which must lie under TMPDIR.
            Assert.StartsWith(tmpDir, output[0]);
            Assert.True(File.Exists(Path.Combine(output[0], "Setup.exe")));
            Assert.True(File.Exists(Path.Combine(output[0], "setup.ini")));
        }

        [Fact]
        public void InstallsWhenNothingIsInstalled()
        {
            (int exitCode, string[] output) = Run("", "/q");

            Assert.Equal(0, exitCode);
            Assert.Equal(Install(), output);
            Assert.StartsWith("Starting:", File.ReadAllText(logFile));
        }

        [Fact]
        public void UpgradesAnOlderVersion()
        {
            (int exitCode, string[] output) = Run(ProductCode + " 2.0.0.0", "/q");

            Assert.Equal(0, exitCode);
            // An upgrade reinstalls with /fvomus and drops /qr.
            Assert.Equal(new[] { "msiexec", "/fvomus", Path.Combine(package, "PostSharp-x64.msi"), "/quiet", "/l*v", logFile }, output);
        }

        [Theory]
        [InlineData("2.1.0.0")]
        [InlineData("3.0.0.0")]
        public void DoesNothingWhenTheSameOrANewerVersionIsInstalled(string version)
        {
            (int exitCode, string[] output) = Run(ProductCode + " " + version, "/q");

            // Exit code 2 with no output means msiexec was never started.
            Assert.Equal(2, exitCode);
            Assert.Empty(output);
        }

        [Fact]
        public void RemovesThePostSharp20VisualStudioFeatureFirst()
        {
            (int exitCode, string[] output) = Run(OtherProduct + " 2.0.5.0 " + Vsix, "/q");

            Assert.Equal(0, exitCode);
            // The removal of the 2.0 feature runs before the install, as seven lines followed by
            // the install's seven.
            Assert.Equal(new[] { "msiexec", "/i", OtherProduct, "REMOVE=VisualStudio2010Vsix", "/l*v", logFile, "/qn" }, output[..7]);
            Assert.Equal(Install(), output[7..]);
        }

        [Fact]
        public void EndsWithTheExitCodeOfAFailingMsiExec()
        {
            string failing = Path.Combine(Directory.CreateDirectory(Path.Combine(temp, "bin")).FullName, "msiexec.exe");
            // This script echoes all arguments on one line, so each call yields one output line,
            // then exits with 67.
            File.WriteAllText(failing, "#!/bin/sh\necho msiexec \"$@\"\nexit 67\n");
            // Without the execute bit the script cannot be started.
            File.SetUnixFileMode(failing, UnixFileMode.UserRead | UnixFileMode.UserExecute);

            Assert.Equal(67, Run("", "/q").ExitCode);

            // A failing removal ends Setup before the install.
            (int exitCode, string[] output) = Run(OtherProduct + " 2.0.5.0 " + Vs2008 + " " + Vsix, "/q");
            Assert.Equal(67, exitCode);
            Assert.Equal(new[] { "msiexec /i " + OtherProduct + " REMOVE=VisualStudio2008Package,VisualStudio2010Vsix /l*v " + logFile + " /qn" }, output);
        }

        [Fact]
        public void PassesUserArgumentsToMsiExec()
        {
            (int exitCode, string[] output) = Run("", "/q", "-", "INSTALLDIR=/opt/Post Sharp", "X=1");

            Assert.Equal(0, exitCode);
            Assert.Equal(new[] { "INSTALLDIR=/opt/Post Sharp", "X=1" }, output[7..]);
            Assert.Equal(Install(), output[..7]);

            // With /raw, only the arguments after "-" are passed.
            Assert.Equal(new[] { "msiexec", "a", "b" }, Run("", "/q", "/raw", "-", "a", "b").Output);
        }
    }
}
