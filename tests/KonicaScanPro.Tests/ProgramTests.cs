/*
 * Runs the program's entry point with the --apply-windows switch, as a separate process would be
 * run. The request goes in as a SetupRequest serialized to XML, and the outcome comes back as an
 * OperationResult XML file. The test then checks that the dedicated account and the share were set
 * up.
 */
using System.IO;
using System.Xml.Serialization;
using Xunit;

namespace KonicaScanPro.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void ApplyWindowsSwitch_RunsTheSetupFromTheRequestFile_AndWritesTheResult()
        {
            using (var env = new TestEnv())
            {
                string reqFile = Path.Combine(env.Dir, "req.xml"), resFile = Path.Combine(env.Dir, "res.xml");
                var req = new SetupRequest { ScanFolder = env.ScanFolder, ShareName = "Scan", SmbUserName = "scan", SmbPassword = "123456", UseDedicatedScanUser = true };
                using (var fs = File.Create(reqFile)) new XmlSerializer(typeof(SetupRequest)).Serialize(fs, req);

                // The entry point is static, so the target is null. Its only argument is the
                // string array, laid out as switch, request path, result path.
                typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "--apply-windows", reqFile, resFile } });

                OperationResult result;
                using (var fs = File.OpenRead(resFile)) result = (OperationResult)new XmlSerializer(typeof(OperationResult)).Deserialize(fs);
                Assert.True(result.Success, result.Message);
                Assert.Equal(7, result.Logs.Count);
                Assert.Contains("scan", env.Windows("users"));
                Assert.Contains("Scan|" + env.ScanFolder + "|scan,FULL", env.Windows("shares"));
            }
        }
    }
}
