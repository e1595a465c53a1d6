// STAND-IN, not a real FENNODEX device: plays several decoders/encoders on loopback addresses so that the search
// tool can be run and tested on a machine without devices. Run it inside stubs/lan.
//   UDP 0.0.0.0:37060, one socket for all devices: "FENNODEX_DISCOVER" -> each device's discovery JSON;
//   the JSON commands of src/DeviceOperator.cs -> carried out by the device they name, reply to the sender.
//   HTTP on each device's own address, port 80: the endpoints DeviceScanner reads and DeviceOperator posts to.
// Licence file (this stand-in's own format), UTF-8 lines "uid=<device UID>", "edition=<name>", "channels=<n>".
// Usage: mono FennodexDevice.exe [127.0.0.x ...]   (default 127.0.0.11 127.0.0.12 127.0.0.13)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace FennodexDevice
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            using var lan = new DeviceLan(args.Length > 0 ? args : new[] { "127.0.0.11", "127.0.0.12", "127.0.0.13" });
            foreach (var d in lan.Devices)
                Console.WriteLine($"{d.Ip} {d.Type} UID={d.Uid} MAC={d.Mac} 激活={d.Activated} 授权={d.Edition}");
            Thread.Sleep(Timeout.Infinite);
        }
    }

    /// <summary>All stand-in devices and the discovery socket they share.</summary>
    public sealed class DeviceLan : IDisposable
    {
        public readonly List<StandInDevice> Devices;
        private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Any, 37060));

        public DeviceLan(params string[] ips)
        {
            Devices = ips.Select((ip, i) => new StandInDevice(i % 3, ip)).ToList();
            _ = ListenAsync();
        }

        private async Task ListenAsync()
        {
            while (true)
            {
                UdpReceiveResult got;
                try { got = await _udp.ReceiveAsync(); }
                catch { return; } // closed
                string text = Encoding.UTF8.GetString(got.Buffer);
                try
                {
                    if (text == "FENNODEX_DISCOVER")
                    {
                        foreach (var d in Devices)
                            Reply(d.Discovery(), got.RemoteEndPoint);
                        continue;
                    }

                    using var doc = JsonDocument.Parse(text);
                    var cmd = doc.RootElement;
                    string mac = cmd.TryGetProperty("mac", out var m) ? m.GetString() ?? "" : "";
                    foreach (var d in Devices.Where(d => d.Uid.Equals(cmd.GetProperty("device_id").GetString(), StringComparison.OrdinalIgnoreCase)
                        && (mac.Length == 0 || d.Mac.Equals(mac, StringComparison.OrdinalIgnoreCase))))
                        Reply(d.Execute(cmd), got.RemoteEndPoint);
                }
                catch (Exception ex) { Console.WriteLine("忽略报文: " + ex.Message); }
            }
        }

        private void Reply(object body, IPEndPoint to)
        {
            byte[] data = JsonSerializer.SerializeToUtf8Bytes(body);
            _udp.Send(data, data.Length, to);
        }

        public void Dispose()
        {
            _udp.Close();
            foreach (var d in Devices)
                d.Http?.Close();
        }
    }

    /// <summary>One stand-in device and its state. Profiles: 0 licensed and activated decoder, 1 encoder not
    /// activated, 2 streamer whose UID was never written and whose discovery has only a chip name and "v2.3".</summary>
    public sealed class StandInDevice
    {
        public readonly string Uid, Mac, Type, DisplayModel = "", ProductModel = "", HardwareVariant = "", Model = "";
        public readonly string ReportedVersion, Version, ChipName, DefaultIp;
        public string Ip, Mask = "255.0.0.0", Gateway = "127.0.0.1", Edition = "", Password = "", Token = "";
        public string[] PendingNetwork;
        public bool LicenseValid, Activated, Overlay;
        public int Channels, UsedChannels;
        public HttpListener Http;

        public StandInDevice(int profile, string ip)
        {
            byte[] a = IPAddress.Parse(ip).GetAddressBytes();
            Uid = profile == 2 ? "0000000000000000" : $"5F3C{a[0]:X2}{a[1]:X2}{a[2]:X2}{a[3]:X2}9D7E{profile:X2}";
            Mac = $"02:FE:{a[0]:X2}:{a[1]:X2}:{a[2]:X2}:{a[3]:X2}";
            DefaultIp = Ip = ip;
            if (profile == 0)
            {
                (Type, DisplayModel, Version, ChipName) = ("DEC", "VSS-D16", "V2.1.0", "HI3521DV100");
                (Edition, LicenseValid, Channels, UsedChannels) = ("标准版", true, 16, 4);
                (Activated, Password) = (true, "Admin1234");
            }
            else if (profile == 1)
                (Type, ProductModel, HardwareVariant, Version, ChipName) = ("ENC", "VSS-E", "4K", "V1.8.2", "HI3521AV100");
            else
            {
                (Type, Model, ReportedVersion, Version, ChipName) = ("XSM", "Hi3536", "v2.3", "V3.0.1", "HI3521DV100");
                (Activated, Password) = (true, "Admin1234");
            }
            ReportedVersion ??= Version;
            StartHttp();
        }

        public object Discovery()
        {
            lock (this)
                return new
                {
                    device_id = Uid, device_type = Type, ip = Ip, mac = Mac, display_model = DisplayModel,
                    product_model = ProductModel, hardware_variant = HardwareVariant, model = Model,
                    version = ReportedVersion, http_port = 80, license = Edition, license_valid = LicenseValid,
                    channels = Channels, used_channels = UsedChannels, serial_overlay_visible = Overlay, activated = Activated
                };
        }

        public object Execute(JsonElement cmd)
        {
            lock (this)
            {
                Console.WriteLine($"{Ip} 命令: {cmd}");
                var (ok, msg) = cmd.GetProperty("cmd").GetString() switch
                {
                    "set_ip" => SetIp(cmd.GetProperty("ip").GetString(), cmd.GetProperty("mask").GetString(), cmd.GetProperty("gateway").GetString()),
                    "reboot" => Reboot(),
                    "factory_reset" => FactoryReset(),
                    "serial_overlay" => (true, (Overlay = cmd.GetProperty("visible").GetBoolean()) ? "序列号已显示" : "序列号已隐藏"),
                    _ => (false, "未知命令")
                };
                return new { device_id = Uid, success = ok, message = msg, serial_overlay_visible = Overlay };
            }
        }

        private (bool, string) SetIp(string ip, string mask, string gateway)
        {
            if (!IPAddress.TryParse(ip, out _) || !IPAddress.TryParse(mask, out _))
                return (false, "IP或子网掩码格式不正确");
            PendingNetwork = new[] { ip, mask, gateway };
            return (true, "IP已保存，重启后生效");
        }

        private (bool, string) Reboot()
        {
            if (PendingNetwork != null)
                (Ip, Mask, Gateway) = (PendingNetwork[0], PendingNetwork[1], PendingNetwork[2]);
            PendingNetwork = null;
            Token = "";
            Http?.Close();
            StartHttp();
            return (true, "设备正在重启");
        }

        private (bool, string) FactoryReset()
        {
            (Activated, Password, Overlay) = (false, "", false);
            PendingNetwork = new[] { DefaultIp, "255.0.0.0", "127.0.0.1" };
            Reboot();
            return (true, "已恢复出厂设置，授权文件保留");
        }

        private void StartHttp()
        {
            Http = new HttpListener();
            Http.Prefixes.Add($"http://{Ip}:80/");
            try { Http.Start(); }
            catch (Exception ex) { Console.WriteLine($"{Ip} HTTP启动失败: {ex.Message}"); return; }
            _ = ServeAsync(Http);
        }

        private async Task ServeAsync(HttpListener http)
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = await http.GetContextAsync(); }
                catch { return; } // closed by reboot or exit
                var req = ctx.Request;
                byte[] body;
                using (var ms = new MemoryStream())
                {
                    req.InputStream.CopyTo(ms);
                    body = ms.ToArray();
                }
                object answer;
                lock (this)
                    answer = Handle(req.HttpMethod + " " + req.Url.AbsolutePath, body, req.Headers["Authorization"] ?? "");
                byte[] data = JsonSerializer.SerializeToUtf8Bytes(answer);
                ctx.Response.ContentType = "application/json";
                ctx.Response.OutputStream.Write(data, 0, data.Length);
                ctx.Response.Close();
            }
        }

        private object Handle(string route, byte[] body, string authorization)
        {
            switch (route)
            {
                case "GET /api/system/device_id":
                case "GET /api/license/device-id":
                    return Ok(new { serial = Uid, device_id = Uid, display_model = DisplayModel, product_model = ProductModel, hardware_variant = HardwareVariant, model = Model });
                case "GET /api/auth/bootstrap":
                    return Ok(new { activated = Activated });
                case "POST /api/auth/bootstrap":
                    if (Activated)
                        return Fail("设备已激活，不能再次激活");
                    (Activated, Password) = (true, JsonDocument.Parse(body).RootElement.GetProperty("password").GetString());
                    return Ok(null, "激活成功");
                case "POST /api/auth/login":
                    var login = JsonDocument.Parse(body).RootElement;
                    if (!Activated || login.GetProperty("username").GetString() != "admin" || login.GetProperty("password").GetString() != Password)
                        return Fail("用户名或密码错误");
                    Token = Guid.NewGuid().ToString("N");
                    return Ok(new { token = Token });
                case "GET /api/license/status":
                    return Ok(new { edition_name = Edition, is_valid = LicenseValid, max_channels = Channels });
                case "POST /api/license/upload":
                    var lines = Encoding.UTF8.GetString(body).Split('\n').Select(l => l.Split(new[] { '=' }, 2))
                        .Where(p => p.Length == 2).ToDictionary(p => p[0].Trim(), p => p[1].Trim());
                    if (!lines.TryGetValue("uid", out var uid) || !uid.Equals(Uid, StringComparison.OrdinalIgnoreCase)
                        || !lines.TryGetValue("edition", out var edition) || !lines.TryGetValue("channels", out var channels)
                        || !int.TryParse(channels, out int max))
                        return Fail("授权文件无效或不属于本设备");
                    (Edition, LicenseValid, Channels) = (edition, true, max);
                    return Ok(null, "授权成功");
                case "GET /api/system/status":
                case "GET /api/system/info":
                    if (Token.Length == 0 || authorization != "Bearer " + Token)
                        return Fail("未登录");
                    return Ok(new { version = Version, chip_name = ChipName });
                default:
                    return Fail("未知接口");
            }
        }

        private static object Ok(object data, string message = "") => new { success = true, data, message };

        private static object Fail(string message) => new { success = false, message };
    }
}
