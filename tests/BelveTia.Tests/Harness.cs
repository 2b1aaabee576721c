using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

// The protocol handler and the transport are singletons: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelveTia.Tests
{
    /// <summary>
    /// The reader stand-in of stubs/, started for one test: over TCP on a free port of this
    /// namespace, or as the Ethernet module in the rfid-reader namespace of stubs/netns.sh.
    /// </summary>
    sealed class StandIn : IDisposable
    {
        public readonly int Port = FreePort();
        readonly Process process;

        StandIn(string file, string arguments)
        {
            string dll = Path.Combine(Root, "stubs", "bin", "Debug", "net10.0", "ReaderStandIn.dll");
            process = Process.Start(new ProcessStartInfo(file, arguments.Replace("{dll}", dll).Replace("{port}", Port.ToString()))
            {
                RedirectStandardOutput = true,
            });
            Assert.Contains("stand-in", process.StandardOutput.ReadLine());
        }

        public static StandIn Tcp(params string[] epcs)
        {
            return new StandIn("dotnet", "{dll} --tcp {port} --tag " + string.Join(" --tag ", epcs));
        }

        /// <summary>
        /// The SDK broadcasts: it may do so only inside rfid-host, whose one link leads to the
        /// stand-in's namespace.
        /// </summary>
        public static StandIn Udp()
        {
            Assert.Equal("rfid-host", Run("ip", "netns identify " + Environment.ProcessId));
            return new StandIn("ip", "netns exec rfid-reader dotnet {dll} --udp");
        }

        public static Process Start(string file, string arguments)
        {
            return Process.Start(new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true });
        }

        static string Run(string file, string arguments)
        {
            using Process p = Start(file, arguments);
            string output = p.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit();
            return output;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static string Root
        {
            get
            {
                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "BelveTia.slnx"))) dir = dir.Parent;
                return dir.FullName;
            }
        }

        public void Dispose()
        {
            process.Kill(true);
            process.WaitForExit();
        }
    }

    static class Wait
    {
        /// <summary>
        /// The library hands every reply to the thread pool and its getters wait 50 ms for it; the
        /// test host keeps pool threads of its own blocked, so the pool starts with more.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void MorePoolThreads()
        {
            ThreadPool.SetMinThreads(16, 16);
        }

        /// <summary>
        /// Callbacks arrive on pool threads: polls for up to three seconds.
        /// </summary>
        public static void Until(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!condition() && clock.ElapsedMilliseconds < 3000) Thread.Sleep(20);
            Assert.True(condition());
        }
    }
}
