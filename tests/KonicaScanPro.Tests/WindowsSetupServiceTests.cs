/*
 * Drives WindowsSetupService inside a TestEnv sandbox. It covers a full setup with a dedicated
 * account and then a rerun, setup under the current user, a setup that stops at a failing step,
 * the seven diagnostics before and after setup, the config defaults, and the autostart Run entry.
 * Assertions read the text env.Windows returns for each kind of Windows state, and the real
 * registry keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace KonicaScanPro.Tests
{
    public class WindowsSetupServiceTests
    {
        /// <summary>
        /// HKLM key where a value named after an account, set to 0, keeps it off the logon screen;
        /// the tests read it to follow HideDedicatedUserOnLogin.
        /// </summary>
        private const string UserList = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon\SpecialAccounts\UserList";

        [Fact]
        public void Setup_WithTheDedicatedAccount_CreatesEverything_AndARerunReplacesIt()
        {
            using (var env = new TestEnv())
            {
                var logs = new List<string>();
                var req = new SetupRequest { ScanFolder = env.ScanFolder, SmbUserName = "scan", SmbPassword = "123456", UseDedicatedScanUser = true };
                // logs.Add is the progress callback, and the assertions below show it receives
                // exactly the lines kept in result.Logs, in the same order.
                OperationResult first = WindowsSetupService.ApplyWindowsSideSetup(req, logs.Add);

                Assert.True(first.Success, first.Message);
                // Seven steps with a dedicated account against five with the current account, so
                // adding or dropping a step changes both counts.
                Assert.Equal(7, first.Logs.Count);
                Assert.Equal(first.Logs, logs);
                Assert.True(Directory.Exists(env.ScanFolder));
                Assert.Equal("scan\n", env.Windows("users"));
                // icacls-style grant: (OI)(CI) makes modify rights inherit to files and
                // subfolders.
                Assert.Equal(env.ScanFolder + "|scan:(OI)(CI)M\n", env.Windows("grants"));
                Assert.Equal("Scan|" + env.ScanFolder + "|scan,FULL\n", env.Windows("shares"));
                Assert.Contains("localport=445", env.Windows("firewall"));
                Assert.Equal("RUNNING auto\n", env.Windows("service_LanmanServer"));
                // HideDedicatedUserOnLogin was never set on the first run, yet the account was
                // hidden, so hiding is the default.
                using (var key = Registry.LocalMachine.OpenSubKey(UserList)) Assert.Equal(0, key.GetValue("scan"));

                // The account, share and rule now exist: the password is reset and the share and
                // rule are replaced, not doubled.
                req.ScanFolder = Path.Combine(env.Dir, "Scan2");
                req.HideDedicatedUserOnLogin = false;
                // A null callback is accepted, and the lines are still gathered into the result.
                OperationResult second = WindowsSetupService.ApplyWindowsSideSetup(req, null);

                Assert.True(second.Success, second.Message);
                // On a rerun, the second log line reports a password reset instead of a new
                // account.
                Assert.Contains("đặt lại mật khẩu", second.Logs[1]);
                Assert.Equal("scan\n", env.Windows("users"));
                Assert.Equal("Scan|" + req.ScanFolder + "|scan,FULL\n", env.Windows("shares"));
                // Exactly one firewall line proves the rule was replaced, not added again.
                Assert.Single(env.Windows("firewall").Trim().Split('\n'));
                // Turning hiding off deletes the value instead of leaving it in place.
                using (var key = Registry.LocalMachine.OpenSubKey(UserList)) Assert.Null(key.GetValue("scan"));
            }
        }

        [Fact]
        public void Setup_WithTheCurrentAccount_CreatesNoAccount()
        {
            using (var env = new TestEnv())
            {
                // The account is the current user and no dedicated account is asked for, so none
                // is created; ShareName is left unset, and the share still comes out as Scan.
                var req = new SetupRequest { ScanFolder = env.ScanFolder, SmbUserName = Environment.UserName };
                OperationResult result = WindowsSetupService.ApplyWindowsSideSetup(req, null);

                Assert.True(result.Success, result.Message);
                Assert.Equal(5, result.Logs.Count);
                Assert.Equal("", env.Windows("users"));
                Assert.Equal("Scan|" + env.ScanFolder + "|" + Environment.UserName + ",FULL\n", env.Windows("shares"));
            }
        }

        [Fact]
        public void Setup_StopsAtTheFailingStep_AndNamesIt()
        {
            using (var env = new TestEnv())
            {
                string file = Path.Combine(env.Dir, "file");
                File.WriteAllText(file, "");
                // The folder path runs through a regular file, so creating it must fail. The empty
                // user list shows the steps after that one never ran.
                var req = new SetupRequest { ScanFolder = Path.Combine(file, "Scan"), SmbUserName = "scan", UseDedicatedScanUser = true };
                OperationResult result = WindowsSetupService.ApplyWindowsSideSetup(req, null);

                Assert.False(result.Success);
                Assert.Contains("tạo thư mục nhận scan", result.Message);
                Assert.Equal("", env.Windows("users"));
            }
        }

        [Fact]
        public void Diagnostics_FollowTheSetup()
        {
            using (var env = new TestEnv())
            {
                var cfg = new AppConfig { CopierIp = env.StartCopier(), ScanFolder = env.ScanFolder };
                // The severity order is fixed, and the later checks rely on these positions.
                Assert.Equal(new[] { DiagSeverity.Ok, DiagSeverity.Ok, DiagSeverity.Error, DiagSeverity.Error, DiagSeverity.Error, DiagSeverity.Warning, DiagSeverity.Warning },
                    WindowsSetupService.RunFullDiagnostics(cfg).Select(d => d.Severity).ToArray());

                WindowsSetupService.ApplyWindowsSideSetup(new SetupRequest { ScanFolder = env.ScanFolder, SmbUserName = "scan" }, null);
                // The returned AbbrNo is kept in the config, so the diagnostics look up that
                // address-book entry.
                cfg.EntryNumber = new KonicaWcdClient(cfg.CopierIp).UpsertSmbEntry(0, "SCAN-PC", Environment.MachineName, "Scan", "scan", "1", true, true).AbbrNo;
                List<DiagnosticItem> after = WindowsSetupService.RunFullDiagnostics(cfg);
                Assert.All(after, d => Assert.Equal(DiagSeverity.Ok, d.Severity));
                Assert.Contains("bizhub C300i", after[0].Summary);

                // In IP mode the entry must hold this PC's LAN IP, not its name; a share that
                // points elsewhere is a warning.
                cfg.UseHostname = false;
                cfg.ScanFolder = env.Dir;
                List<DiagnosticItem> changed = WindowsSetupService.RunFullDiagnostics(cfg);
                // With ScanFolder moved away from the shared folder, the share check only warns.
                Assert.Equal(DiagSeverity.Warning, changed[3].Severity);
                Assert.Equal(DiagSeverity.Error, changed[6].Severity);

                // Nothing listens on loopback port 1. All seven items are still returned: the
                // copier check fails, and the last check says it could not run instead of dropping
                // out.
                cfg.CopierIp = "127.0.0.1:1";
                List<DiagnosticItem> offline = WindowsSetupService.RunFullDiagnostics(cfg);
                Assert.Equal(7, offline.Count);
                Assert.Equal(DiagSeverity.Error, offline[0].Severity);
                Assert.Contains("Không kiểm tra được", offline[6].Summary);
            }
        }

        [Fact]
        public void Config_WithoutASavedFile_GetsADefaultScanFolderAndNames()
        {
            using (new TestEnv())
            {
                // With no saved file, Load fills in defaults instead of failing.
                AppConfig cfg = AppConfig.Load();
                Assert.Equal("Scan", Path.GetFileName(cfg.ScanFolder));
                Assert.StartsWith("SCAN-", cfg.EntryName);
                Assert.Equal(Environment.UserName, cfg.SmbUserName);
            }
        }

        [Fact]
        public void AutoStart_AddsTheMinimizedEntry_AndRemovesIt()
        {
            // Uses the real HKCU Run key without a TestEnv. The path is quoted and --minimized is
            // added, and the value is removed again below.
            WindowsSetupService.SetAutoStart(true, "/opt/app/KonicaScanPro.exe");
            Assert.True(WindowsSetupService.IsAutoStartEnabled());
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.Equal("\"/opt/app/KonicaScanPro.exe\" --minimized", key.GetValue("KonicaScanPro"));

            WindowsSetupService.SetAutoStart(false, "/opt/app/KonicaScanPro.exe");
            Assert.False(WindowsSetupService.IsAutoStartEnabled());
        }
    }
}
