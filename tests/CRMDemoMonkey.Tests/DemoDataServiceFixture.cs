using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CRMDemoMonkey.Tests
{
    /// <summary>
    /// Starts the demo-data web service stand-in that the solution built (stubs/DemoDataService) on a free loopback port, and stops it at the end.
    /// </summary>
    public sealed class DemoDataServiceFixture : IDisposable
    {
        private readonly Process process;
        private readonly StringBuilder output = new StringBuilder();

        public DemoDataServiceFixture()
        {
            // tests/CRMDemoMonkey.Tests/bin/<Configuration>/net48 -> stubs/DemoDataService/bin/<Configuration>/net10.0
            var bin = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            // Five levels up from the test output folder is the repository root. bin.Parent.Name
            // is the build configuration, so a Debug test run uses the Debug build of the service.
            var dll = Path.GetFullPath(Path.Combine(bin.FullName, "../../../../../stubs/DemoDataService/bin", bin.Parent.Name, "net10.0/DemoDataService.dll"));
            if (!File.Exists(dll))
            {
                throw new FileNotFoundException("The demo-data stand-in is not built: build CRMDemoMonkey.sln first.", dll);
            }

            // Port 0 lets the system choose a free port, and the listener is stopped at once so
            // the service can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = $"http://127.0.0.1:{port}/";

            // sh stops the stand-in when its input closes: at Dispose, or when the test host ends in any other way.
            process = new Process { StartInfo = new ProcessStartInfo("sh", $"-c 'dotnet \"$0\" --urls \"$1\" & read x; kill $!; wait' \"{dll}\" http://127.0.0.1:{port}")
                { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true } };
            // These handlers run on other threads, so appends to output are locked; the collected
            // text goes into the start-up error.
            process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            using (var client = new HttpClient())
            {
                // Polls api/addresses every 200 ms, and a refused connection surfaces from .Result
                // as an AggregateException that just means not listening yet. After 30 s the
                // process is stopped here, because a constructor that throws leaves xUnit no
                // object to dispose.
                for (var wait = Stopwatch.StartNew(); ; Thread.Sleep(200))
                {
                    try
                    {
                        if (client.GetAsync(Url + "api/addresses").Result.IsSuccessStatusCode) return;
                    }
                    catch (AggregateException) { }
                    if (wait.Elapsed > TimeSpan.FromSeconds(30))
                    {
                        Dispose();
                        lock (output) throw new InvalidOperationException("The demo-data stand-in did not start:\n" + output);
                    }
                }
            }
        }

        /// <summary>
        /// The stand-in's address, as DataModelRepository and DataRepository take it.
        /// </summary>
        public string Url { get; }

        public void Dispose()
        {
            process.StandardInput.Close();
            // WaitForExit returns only after sh has killed the service and waited for it.
            process.WaitForExit();
            process.Dispose();
        }
    }
}
