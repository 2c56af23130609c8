using System;
using System.Linq;
using Xunit;

namespace KonicaScanPro.Tests
{
    public class KonicaWcdClientTests
    {
        [Fact]
        public void Probe_FindsTheCopierAndItsModel_AndNoneWhereNothingAnswers()
        {
            using (var env = new TestEnv())
            {
                CopierInfo info = new KonicaWcdClient(env.StartCopier()).ProbeDevice();
                Assert.True(info.Reachable);
                Assert.Equal("Konica Minolta bizhub C300i", info.ProductName);

                Assert.False(new KonicaWcdClient("127.0.0.1:1", 2000).ProbeDevice().Reachable);
            }
        }

        [Fact]
        public void AddressBook_ListsTheEntries()
        {
            using (var env = new TestEnv())
            {
                string token;
                var list = new KonicaWcdClient(env.StartCopier()).GetAddressBook(out token);

                Assert.NotEmpty(token);
                Assert.Equal(new[] { 1, 3 }, list.Select(e => e.AbbrNo));
                Assert.Equal(@"#1 SCAN-KETOAN  ->  \\KETOAN-PC\Scan  (User: ketoan, Hostname)", list[0].DisplayLabel);
                Assert.True(list[0].PasswordExist && list[0].WellUse);
                Assert.Equal("Email", list[1].SendMode);
                Assert.Equal("", list[1].Host);
            }
        }

        [Fact]
        public void Upsert_CreatesANewEntry_AndUpdatesAnExistingOneInPlace()
        {
            using (var env = new TestEnv())
            {
                var client = new KonicaWcdClient(env.StartCopier());
                AddressBookEntry created = client.UpsertSmbEntry(0, "SCAN-PC", "10.0.0.20", @"\Scan", "scan", "123456", false, true);
                Assert.Equal(2, created.AbbrNo);
                Assert.Equal("Scan", created.Folder);
                Assert.False(created.HostCheckOn);
                Assert.True(created.PasswordExist);

                // Keeping the old password leaves PasswordExist as it was.
                client.UpsertSmbEntry(1, "SCAN-KETOAN", "KETOAN-PC2", "Scan2", "ketoan", "", false, false);
                string token;
                var list = client.GetAddressBook(out token);
                Assert.Equal(new[] { 1, 2, 3 }, list.Select(e => e.AbbrNo));
                Assert.Equal("KETOAN-PC2", list[0].Host);
                Assert.Equal("Scan2", list[0].Folder);
                Assert.True(list[0].HostCheckOn && list[0].PasswordExist);
                Assert.False(list[0].WellUse);
            }
        }

        [Fact]
        public void Upsert_FailsOnBadArgumentsAMissingEntryAndARefusedSave()
        {
            using (var env = new TestEnv())
            {
                var client = new KonicaWcdClient(env.StartCopier());
                Assert.Throws<ArgumentException>(() => client.UpsertSmbEntry(0, " ", "PC", "Scan", "scan", "1", true, true));
                Assert.Contains("#9", Assert.ThrowsAny<Exception>(() => client.UpsertSmbEntry(9, "A", "PC", "Scan", "scan", "1", true, true)).Message);
                // A folder of slashes only passes the client's check but is empty once sent.
                Assert.Contains("Err_Folder", Assert.ThrowsAny<Exception>(() => client.UpsertSmbEntry(0, "A", "PC", @"\\", "scan", "1", true, true)).Message);
                Assert.Null(env.Entry(2));
            }
        }

        [Fact]
        public void Discovery_FromThisPcsLoopbackAddress_FindsTheCopierOnPort80()
        {
            using (var env = new TestEnv())
            {
                env.StartCopier();
                TestEnv.WarmThreadPool();
                string lanIp = WindowsSetupService.DetectBestLanIp("127.0.0.9");
                Assert.Equal("127.0.0.1", lanIp);

                var found = KonicaWcdClient.DiscoverCopiersOnSubnet(lanIp);
                Assert.Equal("127.0.0.1", Assert.Single(found).Ip);
                Assert.Equal("Konica Minolta bizhub C300i", found[0].ProductName);
            }
        }
    }
}
