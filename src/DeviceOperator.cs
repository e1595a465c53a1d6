/*
 * Sends management commands to one device over two channels: network settings, reboot, factory
 * reset and the serial overlay go out as a broadcast UDP datagram, while activation and licence
 * upload are HTTP POSTs to the device's URL. The four UDP wrappers all pass through
 * SendCommandAsync. It adds the command name and the device's id and MAC to the value map,
 * broadcasts it and waits for a reply carrying the same device_id. Both channels decode the answer
 * through ReadResult, and licence upload can reuse the UDP reboot afterwards.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace ZalbeTra
{
    /// <summary>
    /// Management commands. UDP: one JSON datagram {"cmd", "device_id", "mac", values} to DiscoveryPort on every
    /// broadcast address, so a device outside the PC's subnet is reached too; the device named by device_id
    /// replies {"device_id", "success", "message", "serial_overlay_visible"} to the sender:
    ///   set_ip {ip, mask, gateway} (applied at the next reboot), reboot,
    ///   factory_reset (activation, password, overlay and network back to defaults; the licence is kept),
    ///   serial_overlay {visible}.
    /// HTTP at dev.Url, envelope {"success", "data", "message"}:
    ///   POST /api/auth/bootstrap {username, password} sets the first admin password of a device not activated;
    ///   POST /api/license/upload with the licence file's bytes as body (Bearer token when a password is given).
    /// </summary>
    public class DeviceOperator
    {
        /// <summary>
        /// One limit in milliseconds covers all waiting: the HTTP client timeout, the UDP socket's
        /// receive timeout and the overall deadline for a matching UDP reply.
        /// </summary>
        private const int CommandTimeoutMs = 3000;

        public async Task<(bool, string)> SetIpAsync(FENNODEXDevice dev, string ip, string mask, string gateway)
        {
            var (success, msg, _) = await SendCommandAsync(dev, "set_ip", new() { ["ip"] = ip, ["mask"] = mask, ["gateway"] = gateway });
            return (success, msg);
        }

        public async Task<(bool, string)> RebootAsync(FENNODEXDevice dev)
        {
            var (success, msg, _) = await SendCommandAsync(dev, "reboot", new());
            return (success, msg);
        }

        public async Task<(bool, string)> FactoryResetAsync(FENNODEXDevice dev)
        {
            var (success, msg, _) = await SendCommandAsync(dev, "factory_reset", new());
            return (success, msg);
        }

        public Task<(bool, string, bool)> SetSerialOverlayAsync(FENNODEXDevice dev, bool visible)
        {
            // Unlike the other UDP wrappers, this one keeps the third item, so the caller sees the
            // overlay state the device reports. That state is false when the reply lacks
            // serial_overlay_visible or no reply came.
            return SendCommandAsync(dev, "serial_overlay", new() { ["visible"] = visible });
        }

        public async Task<(bool, string)> ActivateAsync(FENNODEXDevice dev, string password)
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(CommandTimeoutMs) };
                string payload = JsonSerializer.Serialize(new { username = "admin", password });
                // An empty token adds no Authorization header, since a device that is not yet
                // activated has no password to log in with.
                return await PostAsync(http, $"{dev.Url}/api/auth/bootstrap", new StringContent(payload, Encoding.UTF8, "application/json"), "");
            }
            catch (Exception ex)
            {
                // Timeouts, refused connections and reply bodies that are not JSON all end up here
                // as a false result rather than an exception.
                return (false, "激活失败: " + ex.Message);
            }
        }

        public async Task<(bool, string)> UploadLicenseAsync(FENNODEXDevice dev, byte[] data, bool rebootAfterUpload, string adminPassword)
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(CommandTimeoutMs) };
                string token = "";
                // Without a password no login is tried and the upload goes out with no token. With
                // one, an empty token from TryLoginAsync returns before anything is sent.
                if (!string.IsNullOrEmpty(adminPassword))
                {
                    token = await DeviceScanner.TryLoginAsync(dev.Url, http, adminPassword, default);
                    if (token.Length == 0)
                        return (false, "登录失败，请检查管理员密码");
                }

                var (success, msg) = await PostAsync(http, $"{dev.Url}/api/license/upload", new ByteArrayContent(data), token);
                if (!success || !rebootAfterUpload)
                    return (success, msg);

                // The reboot's own success flag is ignored because the licence is already
                // accepted, so the result stays true and only the message shows it. For example, a
                // silent device gives the upload message followed by "；重启: 设备无响应".
                var (_, rebootMsg) = await RebootAsync(dev);
                return (true, $"{msg}；重启: {rebootMsg}");
            }
            catch (Exception ex)
            {
                return (false, "上传失败: " + ex.Message);
            }
        }

        private static async Task<(bool, string)> PostAsync(HttpClient http, string url, HttpContent content, string token)
        {
            // The HTTP status code plays no part: whatever body comes back is parsed as JSON and
            // judged by its success field. A body that is not JSON throws into the caller's catch.
            using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
            if (token.Length > 0)
                request.Headers.Add("Authorization", $"Bearer {token}");

            using var resp = await http.SendAsync(request);
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            return ReadResult(doc.RootElement);
        }

        private static (bool, string) ReadResult(JsonElement root)
        {
            // Only the JSON literal true counts; a missing field, the string "true" or the number
            // 1 all read as failure.
            bool success = root.TryGetProperty("success", out var ok) && ok.ValueKind == JsonValueKind.True;
            string msg = root.TryGetProperty("message", out var message) ? message.GetString() ?? "" : "";
            // Empty messages get a fallback by outcome: {"success":false} yields (false, "设备拒绝")
            // and {"success":true,"message":""} yields (true, "成功").
            return (success, msg.Length > 0 ? msg : success ? "成功" : "设备拒绝");
        }

        private static Task<(bool, string, bool)> SendCommandAsync(FENNODEXDevice dev, string cmd, Dictionary<string, object> values)
        {
            values["cmd"] = cmd;
            values["device_id"] = dev.DeviceId;
            values["mac"] = dev.MAC;
            byte[] req = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(values));

            return Task.Run(() =>
            {
                try
                {
                    using var sock = new UdpClient();
                    sock.EnableBroadcast = true;
                    // Each Receive that waits this long without a datagram throws SocketException,
                    // which is caught below as no response.
                    sock.Client.ReceiveTimeout = CommandTimeoutMs;

                    var bcastAddrs = DeviceScanner.GetBroadcastAddresses();
                    bcastAddrs.Add(IPAddress.Broadcast);
                    foreach (var bcast in bcastAddrs)
                        sock.Send(req, req.Length, new IPEndPoint(bcast, DeviceScanner.DiscoveryPort));

                    // The deadline stops a stream of unrelated datagrams from resetting the
                    // per-Receive timeout indefinitely. A Receive begun just before the deadline
                    // can still wait its full 3000 ms, so the worst case is close to 6 s.
                    var deadline = DateTime.UtcNow.AddMilliseconds(CommandTimeoutMs);
                    while (DateTime.UtcNow < deadline)
                    {
                        var remoteEp = new IPEndPoint(IPAddress.Any, 0);
                        string json = Encoding.UTF8.GetString(sock.Receive(ref remoteEp));
                        try
                        {
                            using var doc = JsonDocument.Parse(json);
                            var root = doc.RootElement;
                            // Replies are matched by device_id alone, ignoring case; the sender's
                            // address and MAC are not checked.
                            if (root.TryGetProperty("device_id", out var id) &&
                                string.Equals(id.GetString(), dev.DeviceId, StringComparison.OrdinalIgnoreCase))
                            {
                                var (success, msg) = ReadResult(root);
                                return (success, msg, root.TryGetProperty("serial_overlay_visible", out var visible)
                                    && visible.ValueKind == JsonValueKind.True);
                            }
                        }
                        catch { } // not a device reply
                    }
                    return (false, "设备无响应", false);
                }
                catch (SocketException)
                {
                    // A receive timeout ends here, and so does a SocketException from Send, which
                    // is then also reported as no response.
                    return (false, "设备无响应", false);
                }
                catch (Exception ex)
                {
                    return (false, "发送失败: " + ex.Message, false);
                }
            });
        }
    }
}
