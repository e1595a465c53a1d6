using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using FennodexDevice;
using Xunit;
using ZalbeTra;

namespace FennodexTests
{
    /// <summary>Each job as UserMainForm runs it, against the device stand-in (run inside stubs/lan).</summary>
    public class DeviceJobTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so an AdminPassword set in one test does not
        /// carry over into another.
        /// </summary>
        private readonly DeviceScanner _scanner = new();
        private readonly DeviceOperator _operator = new();

        /// <summary>
        /// Sorting is by IP string, which matches numeric order only because every test keeps its
        /// last octets the same length.
        /// </summary>
        private async Task<List<FENNODEXDevice>> ScanAsync() => (await _scanner.ScanLocalAsync(1500)).OrderBy(d => d.IP).ToList();

        private static byte[] Licence(string uid) => Encoding.UTF8.GetBytes($"uid={uid}\nedition=专业版\nchannels=32\n");

        [Fact]
        public async Task ScanLocal_ListsEveryDevice()
        {
            using var lan = new DeviceLan("127.0.0.21", "127.0.0.22", "127.0.0.23");
            var devices = (await _scanner.ScanLocalAsync(3000)).OrderBy(d => d.IP).ToList();

            Assert.Equal(new[] { "127.0.0.21", "127.0.0.22", "127.0.0.23" }, devices.Select(d => d.IP));
            Assert.Equal(new[] { "DEC", "ENC", "XSM" }, devices.Select(d => d.DeviceType));
            Assert.Equal(lan.Devices.Select(d => d.Uid), devices.Select(d => d.DeviceId));
            Assert.Equal(lan.Devices.Select(d => d.Mac), devices.Select(d => d.MAC));
            // The expected model joins the encoder's product model and hardware variant with a
            // hyphen, and does not use the streamer's reported model "Hi3536".
            Assert.Equal(new[] { "VSS-D16", "VSS-E-4K", "" }, devices.Select(d => d.Model));
            Assert.Equal(new bool?[] { true, false, true }, devices.Select(d => d.Activated));
            Assert.Equal(new[] { "标准版|True|16", "|False|0", "|False|0" }, devices.Select(d => $"{d.License}|{d.LicenseValid}|{d.Channels}"));
        }

        [Fact]
        public async Task ScanLocal_SlowFirstDeviceDoesNotHideTheOthers()
        {
            // The scan must still list all three devices within its 1000 ms wait, including the
            // one whose HTTP port never answers.
            var stalled = new TcpListener(IPAddress.Parse("127.0.0.91"), 80); // takes the HTTP port, never answers
            stalled.Start();
            try
            {
                using var lan = new DeviceLan("127.0.0.91", "127.0.0.92", "127.0.0.93");
                var devices = (await _scanner.ScanLocalAsync(1000)).OrderBy(d => d.IP).ToList();
                Assert.Equal(new[] { "127.0.0.91", "127.0.0.92", "127.0.0.93" }, devices.Select(d => d.IP));
            }
            finally { stalled.Stop(); }
        }

        [Fact]
        public async Task ScanRange_FindsExactlyTheDevicesInRange()
        {
            using var lan = new DeviceLan("127.0.0.11", "127.0.0.12", "127.0.0.13", "127.0.0.15");
            var devices = (await _scanner.ScanRangeAsync("127.0.0.10", "127.0.0.14", 2000)).OrderBy(d => d.IP).ToList();

            Assert.Equal(new[] { "127.0.0.11", "127.0.0.12", "127.0.0.13" }, devices.Select(d => d.IP));
            Assert.Equal(lan.Devices.Take(3).Select(d => d.Uid), devices.Select(d => d.DeviceId));
            Assert.Equal(new bool?[] { true, false, true }, devices.Select(d => d.Activated));
            Assert.Equal(new[] { true, false, false }, devices.Select(d => d.LicenseValid));
        }

        [Fact]
        public async Task AdminPassword_FillsModelAndVersionFromSystemInfo()
        {
            using var lan = new DeviceLan("127.0.0.31", "127.0.0.32", "127.0.0.33");
            _scanner.AdminPassword = "Admin1234";
            var chip = (await ScanAsync())[2];
            Assert.Equal(("Hi3521D", "V3.0.1"), (chip.Model, chip.Version));

            _scanner.AdminPassword = "Wrong1234";
            chip = (await ScanAsync())[2];
            // A failed login leaves only the discovery values: an empty model and the short
            // version "v2.3".
            Assert.Equal(("", "v2.3"), (chip.Model, chip.Version));
        }

        [Fact]
        public async Task SetIp_TakesEffectAtReboot_OneAndBatch()
        {
            using var lan = new DeviceLan("127.0.0.41", "127.0.0.42");
            var devices = await ScanAsync();
            for (int i = 0; i < devices.Count; i++)
                Assert.True((await _operator.SetIpAsync(devices[i], $"127.0.0.{45 + i}", "255.0.0.0", "127.0.0.1")).Item1);
            Assert.Equal(new[] { "127.0.0.41", "127.0.0.42" }, (await ScanAsync()).Select(d => d.IP));

            foreach (var dev in devices)
                Assert.True((await _operator.RebootAsync(dev)).Item1);
            var moved = await ScanAsync();
            Assert.Equal(new[] { "127.0.0.45", "127.0.0.46" }, moved.Select(d => d.IP));
            Assert.Equal(new bool?[] { true, false }, moved.Select(d => d.Activated)); // read over HTTP at the new address
        }

        [Fact]
        public async Task SerialOverlay_ShowThenHide()
        {
            using var lan = new DeviceLan("127.0.0.51");
            var dev = (await ScanAsync()).Single();

            Assert.Equal((true, true), Pick(await _operator.SetSerialOverlayAsync(dev, true)));
            Assert.True((await ScanAsync()).Single().SerialOverlayVisible);
            Assert.Equal((true, false), Pick(await _operator.SetSerialOverlayAsync(dev, false)));
            Assert.False((await ScanAsync()).Single().SerialOverlayVisible);
        }

        private static (bool, bool) Pick((bool, string, bool) result) => (result.Item1, result.Item3);

        [Fact]
        public async Task FactoryReset_RestoresDefaultsAndKeepsLicence()
        {
            using var lan = new DeviceLan("127.0.0.61");
            var dev = (await ScanAsync()).Single();
            // The overlay is shown and a new IP is left pending, so the reset has both to undo;
            // the expected address afterwards is .61, not .69.
            await _operator.SetSerialOverlayAsync(dev, true);
            await _operator.SetIpAsync(dev, "127.0.0.69", "255.0.0.0", "127.0.0.1");

            Assert.True((await _operator.FactoryResetAsync(dev)).Item1);
            var reset = (await ScanAsync()).Single();
            Assert.Equal(("127.0.0.61", false, false), (reset.IP, reset.Activated, reset.SerialOverlayVisible));
            Assert.Equal(("标准版", true), (reset.License, reset.LicenseValid));
        }

        [Fact]
        public async Task Activate_SetsFirstPasswordOnce()
        {
            using var lan = new DeviceLan("127.0.0.71", "127.0.0.72");
            var dev = (await ScanAsync()).Single(d => d.Activated == false);

            Assert.True((await _operator.ActivateAsync(dev, "Fresh1234")).Item1);
            // Bootstrap works only once: the device is now activated and refuses a second
            // password.
            Assert.False((await _operator.ActivateAsync(dev, "Other1234")).Item1);
            Assert.True((await ScanAsync()).All(d => d.Activated == true));
            // the licence upload logs in first when given the admin password
            Assert.False((await _operator.UploadLicenseAsync(dev, Licence(dev.DeviceId), false, "Other1234")).Item1);
            Assert.True((await _operator.UploadLicenseAsync(dev, Licence(dev.DeviceId), false, "Fresh1234")).Item1);
        }

        [Fact]
        public async Task UploadLicence_OnlyForOwnUid_ThenStatusRefreshes()
        {
            using var lan = new DeviceLan("127.0.0.81", "127.0.0.82");
            var dev = (await ScanAsync())[1];

            // A licence naming the other device's UID is refused and leaves the encoder
            // unlicensed.
            Assert.False((await _operator.UploadLicenseAsync(dev, Licence(lan.Devices[0].Uid), false, "")).Item1);
            await _scanner.RefreshDeviceStatusAsync(dev, 3000);
            Assert.False(dev.LicenseValid);

            Assert.True((await _operator.UploadLicenseAsync(dev, Licence(dev.DeviceId), false, "")).Item1);
            await _scanner.RefreshDeviceStatusAsync(dev, 3000);
            Assert.Equal(("专业版", true, 32), (dev.License, dev.LicenseValid, dev.Channels));
        }

        [Fact]
        public async Task NoDevice_CommandsFailWithoutThrowing()
        {
            var dev = new FENNODEXDevice { IP = "127.0.0.99", DeviceId = "1234567890ABCDEF" };
            Assert.False((await _operator.RebootAsync(dev)).Item1);
            Assert.False((await _operator.ActivateAsync(dev, "Fresh1234")).Item1);
        }
    }
}
