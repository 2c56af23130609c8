using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

// The tests share PATH, environment variables, port 80 and the WinForms thread.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace KonicaScanPro.Tests
{
    /// <summary>
    /// A temporary folder for the Windows stand-ins' state, ApplicationData (XDG_CONFIG_HOME) and
    /// a scan folder, with stubs/windows first on PATH; optionally a copier stand-in on loopback.
    /// </summary>
    public sealed class TestEnv : IDisposable
    {
        public const string SeedBook = @"<AddressBook>
  <Abbr><AbbrNo>1</AbbrNo><Name>SCAN-KETOAN</Name><SearchKey>Abc</SearchKey><WellUse>true</WellUse>
    <SendConfiguration><AddressInfo><SendMode>Smb</SendMode><SmbMode><Host>KETOAN-PC</Host><User>ketoan</User>
      <Folder>Scan</Folder><HostCheckOn>true</HostCheckOn><PasswordExist>true</PasswordExist></SmbMode></AddressInfo></SendConfiguration></Abbr>
  <Abbr><AbbrNo>3</AbbrNo><Name>KHO-HANG</Name><SearchKey>Ghi</SearchKey><WellUse>false</WellUse>
    <SendConfiguration><AddressInfo><SendMode>Email</SendMode></AddressInfo></SendConfiguration></Abbr>
</AddressBook>";

        public readonly string Dir = Path.Combine(Path.GetTempPath(), "ksp-test-" + Guid.NewGuid().ToString("N"));
        public string ScanFolder => Path.Combine(Dir, "Scan");
        public string BookPath => Path.Combine(Dir, "addressbook.xml");
        private Process _copier;

        public TestEnv()
        {
            Directory.CreateDirectory(Dir);
            string stubs = Path.Combine(FindRoot(), "stubs", "windows");
            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            if (!path.StartsWith(stubs)) Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
            Environment.SetEnvironmentVariable("WINDOWS_STANDIN_STATE", Path.Combine(Dir, "windows"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Dir, "config"));
        }

        /// <summary>
        /// Starts the copier stand-in on 127.0.0.1 port 80 with the seed book. It runs in its own
        /// process: Mono aborts at exit now and then when an HttpListener in the same process saw
        /// discovery's abandoned connects.
        /// </summary>
        public string StartCopier()
        {
            const string ip = "127.0.0.1";
            File.WriteAllText(BookPath, SeedBook);
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CopierStandIn.exe");
            _copier = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" \"" + BookPath + "\" " + ip + " 80 \"bizhub C300i\"") { UseShellExecute = false });
            for (int i = 0; i < 100 && !new KonicaWcdClient(ip, 2000).ProbeDevice().Reachable; i++) Thread.Sleep(100);
            return ip;
        }

        /// <summary>The copier stand-in's stored entry with this number, or null.</summary>
        public XElement Entry(int no)
        {
            return XElement.Load(BookPath).Elements("Abbr").FirstOrDefault(a => (int)a.Element("AbbrNo") == no);
        }

        /// <summary>
        /// Under Mono a socket's connect completes on a thread-pool thread, and the pool grows by
        /// a few threads at a time: discovery's 40 parallel probes then time out until it has
        /// grown and their code is compiled, as it is once the program has scanned before. This
        /// grows the pool and runs one port check first.
        /// </summary>
        public static void WarmThreadPool()
        {
            // 80 work items that wait for one another make the pool hold 80 threads at once.
            var started = new CountdownEvent(80);
            Task.WaitAll(Enumerable.Range(0, 80).Select(_ => Task.Run(() => { started.Signal(); started.Wait(30000); })).ToArray());
            KonicaWcdClient.TestPort("127.0.0.1", 80, 2000);
        }

        /// <summary>A state file of the Windows stand-ins, "" when absent.</summary>
        public string Windows(string file)
        {
            string p = Path.Combine(Dir, "windows", file);
            return File.Exists(p) ? File.ReadAllText(p) : "";
        }

        public void Dispose()
        {
            if (_copier != null) { _copier.Kill(); _copier.WaitForExit(); }
            try { Directory.Delete(Dir, true); } catch { }
        }

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "windows"))) dir = Path.GetDirectoryName(dir.TrimEnd('/', '\\'));
            return dir;
        }
    }
}
