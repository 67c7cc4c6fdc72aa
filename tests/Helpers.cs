/*
 * Finds the repository root by climbing from the test binary's folder until the solution file
 * appears, builds paths to other projects' DLLs under the same build configuration, and launches
 * them through dotnet with stdin and stdout redirected. Run waits for exit and returns the exit
 * code with all output. TempDir and FreePort give each caller a unique folder and a loopback port.
 * StorageServer combines these: it picks its port and folder, starts the server with them as
 * arguments and waits for its first output line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace LabData.Tests
{
    /// Paths of the built programs and a way to run them as their README starts them.
    static class Programs
    {
        /// <summary>
        /// Static initializers run in declaration order, so Root and Configuration must stay above
        /// UpdaterDll and ShippedConfig, which read them.
        /// </summary>
        public static readonly string Root = FindRoot();
        // tests/bin/<Configuration>/net10.0/ -> <Configuration>
        static readonly string Configuration = Path.GetFileName(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)));
        public static readonly string UpdaterDll = Dll("ExperimentUpdater/src", "ExperimentUpdater");
        public static readonly string ShippedConfig = File.ReadAllText(Path.Combine(Root, "ExperimentUpdater/src/config.ini"));

        static string FindRoot()
        {
            DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Checks the base folder itself first, then each parent in turn; the nearest folder
            // holding LabData.slnx wins.
            while (!File.Exists(Path.Combine(dir.FullName, "LabData.slnx")))
                dir = dir.Parent;
            return dir.FullName;
        }

        public static string Dll(string projectDir, string name)
        {
            // With Debug, Dll("ExperimentUpdater/src", "ExperimentUpdater") gives
            // Root/ExperimentUpdater/src/bin/Debug/net10.0/ExperimentUpdater.dll.
            return Path.Combine(Root, projectDir, "bin", Configuration, "net10.0", name + ".dll");
        }

        public static Process Start(string dll, string workDir, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { WorkingDirectory = workDir, RedirectStandardOutput = true, RedirectStandardInput = true };
            // ArgumentList passes each argument whole, so paths with spaces need no quoting.
            info.ArgumentList.Add(dll);
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            return Process.Start(info);
        }

        public static (int Exit, string Output) Run(string dll, string workDir, params string[] args)
        {
            using (Process process = Start(dll, workDir, args))
            {
                // Output is read to the end before WaitForExit, so the child cannot stall on a
                // full pipe while the wait blocks.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "labdata-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static int FreePort()
        {
            // Port 0 lets the OS choose an unused port; the listener is stopped so the server can
            // bind it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// The stand-in file-storage server on a free loopback port, with its own storage folder.
    public class StorageServer : IDisposable
    {
        readonly Process Server;
        /// <summary>
        /// Field initializers run before the constructor body, so Url and StorageDir are set when
        /// the server starts.
        /// </summary>
        public readonly string Url = "http://127.0.0.1:" + Programs.FreePort() + "/";
        public readonly string StorageDir = Programs.TempDir();

        public StorageServer()
        {
            Server = Programs.Start(Programs.Dll("stubs/FileStorageServer", "FileStorageServer"), Programs.Root, Url, StorageDir);
            Server.StandardOutput.ReadLine(); // "listening on ..."
        }

        public void Dispose()
        {
            Server.Kill();
            Server.Dispose();
        }
    }
}
