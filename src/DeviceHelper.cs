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
    /// Discovery service — handles network broadcast scanning and device detection.
    /// </summary>
    public class DeviceScanner
    {
        /// <summary>
        /// UDP port the discovery request is sent to on each broadcast address. Replies are read
        /// back on the same socket, from whatever port the device answers from.
        /// </summary>
        public const int DiscoveryPort = 37060;
        /// <summary>
        /// Password for the fixed "admin" account. It is used only by the login step in
        /// RefreshSystemInfoAsync; while it is blank, no login request is sent.
        /// </summary>
        public string AdminPassword { get; set; } = "";
        private const int MaxRangeScanIps = 65536;
        /// <summary>
        /// Cap on concurrent HTTP probe workers in ScanRangeAsync. Smaller ranges get one worker
        /// per address.
        /// </summary>
        private const int MaxRangeScanConcurrency = 128;

        /// <summary>
        /// Raised on thread-pool threads. ScanLocalAsync raises it inside its dictionary lock, so
        /// those calls are serialized; in ScanRangeAsync several workers may raise it at the same
        /// time.
        /// </summary>
        public event Action<FENNODEXDevice> DeviceFound;
        public event Action<string> Log;

        /// <summary>
        /// Sends a discovery request to each interface broadcast address plus the limited
        /// broadcast, listens on all of them in parallel, and returns the de-duplicated devices.
        /// Each device's identity is refreshed before it is keyed, so two replies from one device
        /// collapse into one entry once a valid UID is known.
        /// </summary>
        public async Task<List<FENNODEXDevice>> ScanLocalAsync(int timeoutMs = 3000, System.Threading.CancellationToken ct = default)
        {
            // Shared by every interface task and guarded by lock(devices); keys come from
            // BuildDeviceKey.
            var devices = new Dictionary<string, FENNODEXDevice>();
            var tasks = new List<Task>();

            var bcastAddrs = GetBroadcastAddresses();
            // Added even when no interface address was found, so at least one request goes out. A
            // device reached both by a directed broadcast and by this one can answer twice;
            // key-based de-duplication absorbs that.
            bcastAddrs.Add(IPAddress.Broadcast); // 255.255.255.255 catchall

            Log?.Invoke($"开始搜索... ({bcastAddrs.Count}个网口)");

            // Scan all interfaces in parallel
            foreach (var bcast in bcastAddrs)
            {
                // The task is given ct, so if ct is already cancelled it never starts, and the
                // WhenAll below throws instead of returning a partial list.
                tasks.Add(Task.Run(() => ScanOnInterfaceAsync(bcast, timeoutMs, devices, ct), ct));
            }

            // Each interface task awaits its own refresh tasks, so once this completes every
            // accepted device is in the dictionary.
            await Task.WhenAll(tasks);
            return new List<FENNODEXDevice>(devices.Values);
        }

        /// <summary>
        /// Sends one request and reads replies until the deadline, a receive timeout or
        /// cancellation. Errors are logged rather than thrown, so one failing interface does not
        /// stop the others.
        /// </summary>
        private async Task ScanOnInterfaceAsync(IPAddress broadcast, int timeoutMs,
            Dictionary<string, FENNODEXDevice> devices, System.Threading.CancellationToken ct)
        {
            try
            {
                using var sock = new UdpClient();
                sock.EnableBroadcast = true;
                // Set to the whole scan window, so one Receive can block for up to timeoutMs. The
                // deadline and ct are checked only between replies, so a Receive started just
                // before the deadline can stretch the scan to nearly twice timeoutMs.
                sock.Client.ReceiveTimeout = timeoutMs;

                byte[] req = Encoding.ASCII.GetBytes("FENNODEX_DISCOVER");
                sock.Send(req, req.Length, new IPEndPoint(broadcast, DiscoveryPort));

                var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
                var refreshes = new List<Task>();
                while (DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
                {
                    try
                    {
                        var remoteEp = new IPEndPoint(IPAddress.Any, 0);
                        // Blocking call. A timeout surfaces as SocketException, which is caught
                        // below and ends the loop.
                        byte[] data = sock.Receive(ref remoteEp);
                        string json = Encoding.UTF8.GetString(data);
                        // Null for replies that are not JSON or lack a required field; those are
                        // skipped without a log entry.
                        var dev = ParseDevice(json);
                        if (dev != null)
                        {
                            // refresh while the next replies are read, so a slow device doesn't run out the deadline
                            refreshes.Add(Task.Run(async () =>
                            {
                                // The identity client gets min(timeoutMs, 2500) ms, raised to at
                                // least 500 ms inside: 3000 gives 2500 ms, 300 gives 500 ms.
                                // DeviceId may change here, which is why the key is built
                                // afterwards.
                                await RefreshDeviceIdentityAsync(dev, Math.Min(timeoutMs, 2500), AdminPassword, ct);
                                lock (devices)
                                {
                                    // Built after the refresh, so a valid UID found over HTTP
                                    // takes precedence over the IP|MAC fallback. The first reply
                                    // to reach the lock is kept; later duplicates are dropped
                                    // without raising an event.
                                    string key = BuildDeviceKey(dev);
                                    if (!devices.ContainsKey(key))
                                    {
                                        devices[key] = dev;
                                        DeviceFound?.Invoke(dev);
                                        Log?.Invoke($"  发现: {dev.IP} ({dev.Model}, {dev.License})");
                                    }
                                }
                            }));
                        }
                    }
                    catch (SocketException) { break; }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                }
                // Awaited even after a break, so no refresh outlives the method. These tasks were
                // started without a token, so cancellation reaches them only through their HTTP
                // calls.
                await Task.WhenAll(refreshes);
            }
            catch (Exception ex)
            {
                // Catches failures outside the receive loop, for example when creating the socket
                // or sending the request throws.
                Log?.Invoke($"  搜索异常: {ex.Message}");
            }
        }

        /// <summary>
        /// Scan a user-specified IP range by HTTP probing /api/system/device_id.
        /// Use this for VLAN / subnet scenarios where broadcast discovery does not reach.
        /// </summary>
        public async Task<List<FENNODEXDevice>> ScanRangeAsync(string startIp, string endIp,
            int timeoutMs = 2000, System.Threading.CancellationToken ct = default)
        {
            // Validation errors surface as ArgumentException carrying TryBuildIpRange's message.
            // TryValidateIpRange runs the same checks without throwing.
            if (!TryBuildIpRange(startIp, endIp, out uint startValue, out uint endValue, out ulong total, out string error))
            {
                throw new ArgumentException(error);
            }

            // Guarded by lock(devices). Devices appear in the order their probes finish, not in
            // address order. Each address is probed exactly once, so no de-duplication is needed.
            var devices = new List<FENNODEXDevice>();
            Log?.Invoke($"跨网段扫描: {FormatIpv4(startValue)} - {FormatIpv4(endValue)} ({total}个IP)");

            int workerCount = (int)Math.Min(MaxRangeScanConcurrency, total);
            ulong current = startValue;
            object cursorLock = new object();

            var workers = new List<Task>(workerCount);
            for (int i = 0; i < workerCount; i++)
            {
                // Workers take the next address from the shared cursor under cursorLock. Each
                // address is handed out once, however long individual probes take.
                workers.Add(Task.Run(async () =>
                {
                    while (!ct.IsCancellationRequested)
                    {
                        ulong probeValue;
                        lock (cursorLock)
                        {
                            if (current > endValue)
                            {
                                // Leaves the while loop, releasing the lock, and ends this worker.
                                break;
                            }

                            probeValue = current;
                            current++;
                        }

                        // The cast cannot lose bits because probeValue never exceeds endValue,
                        // which is a uint.
                        var result = await ProbeAsync(
                            FormatIpv4((uint)probeValue),
                            timeoutMs,
                            AdminPassword,
                            ct);
                        if (result != null)
                        {
                            lock (devices)
                            {
                                devices.Add(result);
                            }

                            // Raised outside the lock, so handlers may run concurrently from
                            // different workers.
                            DeviceFound?.Invoke(result);
                            Log?.Invoke($"  发现: {result.IP} ({result.Model}, {result.License})");
                        }
                    }
                }, ct));
            }

            // ProbeAsync turns cancellation into null, so running workers simply exit. A worker
            // whose Task.Run had not started when ct was cancelled is itself cancelled, and then
            // this await throws.
            await Task.WhenAll(workers);

            Log?.Invoke($"扫描完成: 发现{devices.Count}台设备");
            return devices;
        }

        public static bool TryValidateIpRange(string startIp, string endIp,
            out string normalizedStartIp, out string normalizedEndIp, out ulong total, out string errorMessage)
        {
            // Set first, so on failure the caller still gets back the trimmed text, or "" for
            // null.
            normalizedStartIp = startIp?.Trim() ?? "";
            normalizedEndIp = endIp?.Trim() ?? "";
            if (!TryBuildIpRange(startIp, endIp, out uint startValue, out uint endValue, out total, out errorMessage))
            {
                return false;
            }

            normalizedStartIp = FormatIpv4(startValue);
            normalizedEndIp = FormatIpv4(endValue);
            return true;
        }

        /// <summary>
        /// Re-reads identity and license for a known device. Identity requests use min(timeoutMs,
        /// 2500) raised to 500; license uses max(500, timeoutMs). Example: 200 gives 500 ms for
        /// both; 5000 gives 2500 ms and 5000 ms.
        /// </summary>
        public async Task RefreshDeviceStatusAsync(FENNODEXDevice dev, int timeoutMs = 2500, System.Threading.CancellationToken ct = default)
        {
            await RefreshDeviceIdentityAsync(dev, Math.Min(timeoutMs, 2500), AdminPassword, ct);

            using var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(Math.Max(500, timeoutMs)) };
            await RefreshLicenseStatusAsync(dev, http, ct);
        }

        /// <summary>
        /// Returns the body whatever the HTTP status. An error page then fails JSON parsing or the
        /// success check in the caller.
        /// </summary>
        private static async Task<string> HttpGetStringAsync(HttpClient http, string url,
            System.Threading.CancellationToken ct)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            using var resp = await http.SendAsync(request, ct);
            return await resp.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// Probes one address on port 80. No answer, non-JSON, success false, or a missing success
        /// or data property all yield null, so the range scan moves on.
        /// </summary>
        private static async Task<FENNODEXDevice> ProbeAsync(string ip, int timeoutMs, string adminPassword, System.Threading.CancellationToken ct)
        {
            try
            {
                // This client's timeout also bounds the license request below, which reuses it.
                using var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeoutMs) };
                string json = await HttpGetStringAsync(
                    http,
                    $"http://{ip}:80/api/system/device_id",
                    ct);

                using var doc = JsonDocument.Parse(json);
                if (!doc.RootElement.GetProperty("success").GetBoolean()) return null;
                var data = doc.RootElement.GetProperty("data");

                // serial wins over device_id when both are present. Either may later be replaced
                // by a validated UID in RefreshDeviceIdentityAsync.
                var dev = new FENNODEXDevice
                {
                    DeviceId = data.TryGetProperty("serial", out var sn) ? sn.GetString() ?? "" :
                               data.TryGetProperty("device_id", out var did) ? did.GetString() ?? "" : "",
                    IP = ip,
                    Model = ReadPreferredModel(data),
                    HttpPort = 80
                };
                // Queries the device_id endpoint again as part of the identity refresh. That
                // refresh can also set Activated and Model and, with a password, Version.
                await RefreshDeviceIdentityAsync(dev, Math.Min(timeoutMs, 2500), adminPassword, ct);
                await RefreshLicenseStatusAsync(dev, http, ct);
                return dev;
            }
            catch { return null; }
        }

        /// <summary>
        /// Turns a broadcast reply into a device. device_id, ip, mac, version, http_port, license,
        /// license_valid, channels and used_channels are required: a missing one or a wrong JSON
        /// type throws, and the reply becomes null. IP is read from the body, not from the sender's
        /// address. device_type defaults to "DEC".
        /// </summary>
        private static FENNODEXDevice ParseDevice(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                var dev = new FENNODEXDevice
                {
                    DeviceId = root.GetProperty("device_id").GetString() ?? "",
                    DeviceType = root.TryGetProperty("device_type", out var dt) ? dt.GetString() ?? "DEC" : "DEC",
                    IP = root.GetProperty("ip").GetString() ?? "",
                    MAC = root.GetProperty("mac").GetString() ?? "",
                    Model = ReadPreferredModel(root),
                    Version = root.GetProperty("version").GetString() ?? "",
                    HttpPort = root.GetProperty("http_port").GetInt32(),
                    License = root.GetProperty("license").GetString() ?? "",
                    LicenseValid = root.GetProperty("license_valid").GetBoolean(),
                    Channels = root.GetProperty("channels").GetInt32(),
                    UsedChannels = root.GetProperty("used_channels").GetInt32(),
                    SerialOverlayVisible = root.TryGetProperty("serial_overlay_visible", out var visible)
                        && visible.ValueKind == JsonValueKind.True,
                    Activated = ReadOptionalBoolean(root, "activated")
                };
                return dev;
            }
            catch { return null; }
        }

        /// <summary>
        /// Tells absent apart from false. A missing property, JSON null, the string "true" or the
        /// number 1 all give null.
        /// </summary>
        private static bool? ReadOptionalBoolean(JsonElement element, string name)
        {
            return element.TryGetProperty(name, out var value)
                && (value.ValueKind == JsonValueKind.True || value.ValueKind == JsonValueKind.False)
                    ? value.GetBoolean()
                    : null;
        }

        /// <summary>
        /// Picks a model in order: display_model, then product_model joined to hardware_variant
        /// ("A" and "B" give "A-B"), then product_model alone, then model, then fallback. Each
        /// candidate must pass IsUsableModel; the result is "" when none does. A non-string value
        /// in these properties throws, and the callers' catch handles it.
        /// </summary>
        private static string ReadPreferredModel(JsonElement element, string fallback = null)
        {
            if (element.TryGetProperty("display_model", out var displayModel))
            {
                string value = displayModel.GetString()?.Trim() ?? "";
                if (IsUsableModel(value))
                {
                    return value;
                }
            }

            string family = ReadJsonString(element, "product_model");
            string variant = ReadJsonString(element, "hardware_variant");
            if (IsUsableModel(family) && IsUsableModel(variant))
            {
                return family + "-" + variant;
            }

            if (IsUsableModel(family))
            {
                return family;
            }

            if (element.TryGetProperty("model", out var model))
            {
                string value = model.GetString()?.Trim() ?? "";
                if (IsUsableModel(value))
                {
                    return value;
                }
            }

            // RefreshDeviceIdentityAsync passes the current Model here, so a response without a
            // better name keeps it.
            string usableFallback = fallback?.Trim() ?? "";
            return IsUsableModel(usableFallback) ? usableFallback : "";
        }

        private static string ReadJsonString(JsonElement element, string name)
        {
            // Trimmed string value, or "" when the property is absent or JSON null.
            return element.TryGetProperty(name, out var value)
                ? value.GetString()?.Trim() ?? ""
                : "";
        }

        /// <summary>
        /// Fills in identity over HTTP: activation state first, then model and UID from two
        /// device-id endpoints, then a login-based system-info query if model or version is still
        /// unusable. Errors are swallowed, so the device can come back partly updated or unchanged.
        /// </summary>
        private static async Task RefreshDeviceIdentityAsync(FENNODEXDevice dev, int timeoutMs, string adminPassword, System.Threading.CancellationToken ct)
        {
            // Url is built from IP, so without an IP there is nothing to query.
            if (string.IsNullOrWhiteSpace(dev.IP))
            {
                return;
            }

            try
            {
                // One client serves every request of this refresh, each limited to at least 500
                // ms.
                using var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(Math.Max(500, timeoutMs)) };
                await RefreshActivationStateAsync(dev, http, ct);

                string[] uidPaths =
                {
                    "/api/license/device-id",
                    "/api/system/device_id"
                };

                // Paths are tried in order. A path that fails, answers success false or has no
                // data is skipped.
                foreach (var path in uidPaths)
                {
                    try
                    {
                        string json = await HttpGetStringAsync(http, $"{dev.Url}{path}", ct);
                        using var doc = JsonDocument.Parse(json);
                        if (!doc.RootElement.TryGetProperty("success", out var ok) ||
                            !ok.GetBoolean() ||
                            !doc.RootElement.TryGetProperty("data", out var data))
                        {
                            continue;
                        }

                        // The current Model is the fallback, so it is replaced only when the
                        // response names a usable model.
                        string probedModel = ReadPreferredModel(data, dev.Model);
                        if (IsUsableModel(probedModel))
                        {
                            dev.Model = probedModel;
                        }

                        string serialText = data.TryGetProperty("serial", out var serial) ? serial.GetString() ?? "" : "";
                        string deviceIdText = data.TryGetProperty("device_id", out var deviceId) ? deviceId.GetString() ?? "" : "";

                        // The serial is tried first, device_id only if the serial gives no valid
                        // UID. DeviceId is left unchanged when neither does.
                        if (DeviceIdentityHelper.TryExtractValidUid(serialText, out string serialUid) ||
                            DeviceIdentityHelper.TryExtractValidUid(deviceIdText, out serialUid))
                        {
                            dev.DeviceId = serialUid;
                        }

                        // Neither endpoint sets Version, so this exits early only when a usable
                        // Version already came with the broadcast reply.
                        if (IsUsableModel(dev.Model) && IsUsableVersion(dev.Version))
                        {
                            break;
                        }
                    }
                    catch { }
                }

                // Range-probed devices start with an empty Version, so they always reach this
                // step. It does nothing while AdminPassword is blank.
                if (!IsUsableModel(dev.Model) || !IsUsableVersion(dev.Version))
                {
                    await RefreshSystemInfoAsync(dev, http, adminPassword, ct);
                }
            }
            catch { }
        }

        /// <summary>
        /// Sets Activated only when /api/auth/bootstrap answers success with a boolean activated.
        /// Otherwise the earlier value, possibly from the broadcast reply, stays.
        /// </summary>
        private static async Task RefreshActivationStateAsync(FENNODEXDevice dev, HttpClient http,
            System.Threading.CancellationToken ct)
        {
            try
            {
                string json = await HttpGetStringAsync(http, $"{dev.Url}/api/auth/bootstrap", ct);
                using var doc = JsonDocument.Parse(json);
                if (!doc.RootElement.TryGetProperty("success", out var ok) ||
                    !ok.GetBoolean() ||
                    !doc.RootElement.TryGetProperty("data", out var data) ||
                    !data.TryGetProperty("activated", out var activated))
                {
                    return;
                }

                if (activated.ValueKind == JsonValueKind.True ||
                    activated.ValueKind == JsonValueKind.False)
                {
                    dev.Activated = activated.GetBoolean();
                }
            }
            catch { }
        }

        /// <summary>
        /// Overwrites License, LicenseValid and Channels from /api/license/status, each only when
        /// its field is present and of the right kind. A non-string edition_name throws, and the
        /// catch then skips the later fields too.
        /// </summary>
        private static async Task RefreshLicenseStatusAsync(FENNODEXDevice dev, HttpClient http,
            System.Threading.CancellationToken ct)
        {
            try
            {
                string json = await HttpGetStringAsync(http, $"{dev.Url}/api/license/status", ct);
                using var doc = JsonDocument.Parse(json);
                if (!doc.RootElement.TryGetProperty("success", out var ok) ||
                    !ok.GetBoolean() ||
                    !doc.RootElement.TryGetProperty("data", out var data))
                {
                    return;
                }

                if (data.TryGetProperty("edition_name", out var editionName))
                {
                    dev.License = editionName.GetString() ?? "";
                }

                if (data.TryGetProperty("is_valid", out var isValid) &&
                    (isValid.ValueKind == JsonValueKind.True ||
                     isValid.ValueKind == JsonValueKind.False))
                {
                    dev.LicenseValid = isValid.GetBoolean();
                }

                // TryGetInt32 rejects fractions and out-of-range numbers, leaving Channels
                // unchanged.
                if (data.TryGetProperty("max_channels", out var maxChannels) &&
                    maxChannels.ValueKind == JsonValueKind.Number &&
                    maxChannels.TryGetInt32(out int channels))
                {
                    dev.Channels = channels;
                }
            }
            catch { }
        }

        /// <summary>
        /// Logs in, then reads /api/system/status and /api/system/info in that order, stopping once
        /// model and version are both usable. Model is filled only while it is still unusable. A
        /// later response can overwrite a Version set by an earlier one.
        /// </summary>
        private static async Task RefreshSystemInfoAsync(FENNODEXDevice dev, HttpClient http, string adminPassword,
            System.Threading.CancellationToken ct)
        {
            string token = await TryLoginAsync(dev.Url, http, adminPassword, ct);
            if (string.IsNullOrWhiteSpace(token))
            {
                return;
            }

            foreach (var path in new[] { "/api/system/status", "/api/system/info" })
            {
                try
                {
                    using var request = new HttpRequestMessage(HttpMethod.Get, $"{dev.Url}{path}");
                    // The same token is sent to both paths and is dropped when the method returns.
                    request.Headers.Add("Authorization", $"Bearer {token}");

                    using var resp = await http.SendAsync(request, ct);
                    string json = await resp.Content.ReadAsStringAsync();
                    using var doc = JsonDocument.Parse(json);
                    if (!doc.RootElement.TryGetProperty("success", out var ok) ||
                        !ok.GetBoolean() ||
                        !doc.RootElement.TryGetProperty("data", out var data))
                    {
                        continue;
                    }

                    string chipName = "";
                    // chip_name takes priority. version.hardware is used only when chip_name is
                    // missing or blank.
                    if (data.TryGetProperty("chip_name", out var chip))
                    {
                        chipName = chip.GetString() ?? "";
                    }

                    // version may be a plain string or an object with firmware and hardware
                    // fields; other JSON kinds are ignored.
                    if (data.TryGetProperty("version", out var version))
                    {
                        if (version.ValueKind == JsonValueKind.String)
                        {
                            SetVersionIfUsable(dev, version.GetString());
                        }
                        else if (version.ValueKind == JsonValueKind.Object)
                        {
                            if (version.TryGetProperty("firmware", out var firmware))
                            {
                                SetVersionIfUsable(dev, firmware.GetString());
                            }

                            if (string.IsNullOrWhiteSpace(chipName) &&
                                version.TryGetProperty("hardware", out var hardware))
                            {
                                chipName = hardware.GetString() ?? "";
                            }
                        }
                    }

                    // A mapped name must still pass IsUsableModel, which rejects several of the
                    // table's outputs, so those chips leave Model unset. Unlisted names pass
                    // through unchanged and can be accepted.
                    string normalizedModel = NormalizeChipModel(chipName);
                    if (!IsUsableModel(dev.Model) && IsUsableModel(normalizedModel))
                    {
                        dev.Model = normalizedModel;
                    }
                    if (IsUsableModel(dev.Model) && IsUsableVersion(dev.Version))
                    {
                        break;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Posts username "admin" and the password to /api/auth/login and returns data.token.
        /// Returns "" for a blank password (no request is sent), a failed request, success false or
        /// a missing token. Callers treat "" as not logged in.
        /// </summary>
        internal static async Task<string> TryLoginAsync(string url, HttpClient http, string password,
            System.Threading.CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(password))
            {
                return "";
            }

            try
            {
                // The anonymous type serializes to a JSON object with username and password
                // members; JsonSerializer escapes the password.
                string payload = JsonSerializer.Serialize(new { username = "admin", password });
                using var resp = await http.PostAsync(
                    $"{url}/api/auth/login",
                    new StringContent(payload, Encoding.UTF8, "application/json"),
                    ct);
                string json = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                if (!doc.RootElement.TryGetProperty("success", out var ok) || !ok.GetBoolean() ||
                    !doc.RootElement.TryGetProperty("data", out var data) ||
                    !data.TryGetProperty("token", out var token))
                {
                    return "";
                }

                return token.GetString() ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Rejects null or blank values, the placeholder values below in any letter case, and bare
        /// chip names from IsChipModelName, so a chip name does not count as a model.
        /// </summary>
        private static bool IsUsableModel(string model)
        {
            string value = model == null ? "" : model.Trim();
            if (value.Length == 0)
            {
                return false;
            }

            return !value.Equals("Unknown", StringComparison.OrdinalIgnoreCase) &&
                !value.Equals("DEC-unknown", StringComparison.OrdinalIgnoreCase) &&
                !value.Equals("UNK", StringComparison.OrdinalIgnoreCase) &&
                !IsChipModelName(value);
        }

        private static bool IsChipModelName(string value)
        {
            // Hyphens and underscores are removed first, so spellings with separators match the
            // same entries.
            string normalized = value.Trim().Replace("-", "").Replace("_", "");
            return normalized.Equals("Hi3536", StringComparison.OrdinalIgnoreCase) ||
                normalized.Equals("Hi3536E", StringComparison.OrdinalIgnoreCase) ||
                normalized.Equals("Hi3536D", StringComparison.OrdinalIgnoreCase) ||
                normalized.Equals("Hi3536C", StringComparison.OrdinalIgnoreCase) ||
                normalized.Equals("Hi3531DV100", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Blank and the listed placeholder values, in any letter case, count as no version.
        /// </summary>
        private static bool IsUsableVersion(string version)
        {
            string value = version == null ? "" : version.Trim();
            if (value.Length == 0)
            {
                return false;
            }

            return !value.Equals("v2.3", StringComparison.OrdinalIgnoreCase) &&
                !value.Equals("Unknown", StringComparison.OrdinalIgnoreCase) &&
                !value.Equals("UNK", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Stores the trimmed value only when it is usable; otherwise the existing Version is kept.
        /// </summary>
        private static void SetVersionIfUsable(FENNODEXDevice dev, string version)
        {
            string value = version == null ? "" : version.Trim();
            if (IsUsableVersion(value))
            {
                dev.Version = value;
            }
        }

        /// <summary>
        /// Maps chip identifiers to short names through a fixed table, ignoring case. An unmatched
        /// value comes back trimmed in its original casing; blank input gives "".
        /// </summary>
        private static string NormalizeChipModel(string model)
        {
            string value = model == null ? "" : model.Trim();
            if (value.Length == 0)
            {
                return "";
            }

            return value.ToUpperInvariant() switch
            {
                "HI3536V100" => "Hi3536",
                "HI3536CV100" => "Hi3536C",
                "HI3536DV100" => "Hi3536D",
                "HI3536EV100" => "Hi3536E",
                "HI3531DV100" => "Hi3531DV100",
                "HI3521AV100" => "Hi3521A",
                "HI3521DV100" => "Hi3521D",
                "SS524" => "SS524",
                "S621Q" => "S621Q",
                _ => value
            };
        }

        private static string BuildDeviceKey(FENNODEXDevice dev)
        {
            if (DeviceIdentityHelper.TryExtractValidUid(dev.DeviceId, out string serial))
            {
                return serial;
            }

            if (!string.IsNullOrWhiteSpace(dev.MAC))
            {
                return dev.IP + "|" + dev.MAC;
            }

            return string.IsNullOrWhiteSpace(dev.IP) ? Guid.NewGuid().ToString("N") : dev.IP;
        }

        internal static List<IPAddress> GetBroadcastAddresses()
        {
            var addrs = new List<IPAddress>();
            try
            {
                foreach (var iface in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (iface.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                    foreach (var addr in iface.GetIPProperties().UnicastAddresses)
                    {
                        if (addr.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        // Addresses without a reported mask are skipped rather than guessed.
                        if (addr.IPv4Mask == null) continue;
                        byte[] ip = addr.Address.GetAddressBytes();
                        byte[] mask = addr.IPv4Mask.GetAddressBytes();
                        byte[] bcast = new byte[4];
                        for (int i = 0; i < 4; i++) bcast[i] = (byte)(ip[i] | ~mask[i]);
                        addrs.Add(new IPAddress(bcast));
                    }
                }
            }
            catch { }
            // If enumeration throws, the addresses collected so far are returned, possibly none;
            // ScanLocalAsync still adds the limited broadcast.
            return addrs;
        }

        /// <summary>
        /// Checks run in a fixed order: empty start, empty end, bad start, bad end, end below
        /// start, too many addresses. The first failure sets errorMessage and returns false. On
        /// success, total is the inclusive count.
        /// </summary>
        private static bool TryBuildIpRange(string startIp, string endIp,
            out uint startValue, out uint endValue, out ulong total, out string errorMessage)
        {
            startValue = 0;
            endValue = 0;
            total = 0;
            errorMessage = "";

            string startText = startIp == null ? "" : startIp.Trim();
            string endText = endIp == null ? "" : endIp.Trim();
            if (startText.Length == 0)
            {
                errorMessage = "请输入起始IP";
                return false;
            }

            if (endText.Length == 0)
            {
                errorMessage = "请输入结束IP";
                return false;
            }

            if (!TryParseIpv4ToUInt32(startText, out startValue))
            {
                errorMessage = "起始IP格式不正确，请输入例如 192.168.10.1";
                return false;
            }

            if (!TryParseIpv4ToUInt32(endText, out endValue))
            {
                errorMessage = "结束IP格式不正确，请输入例如 192.168.10.254";
                return false;
            }

            if (endValue < startValue)
            {
                errorMessage = "结束IP不能小于起始IP";
                return false;
            }

            total = (ulong)endValue - startValue + 1;
            if (total > MaxRangeScanIps)
            {
                errorMessage = $"IP范围过大，共{total}个IP，最多支持{MaxRangeScanIps}个IP，请缩小扫描范围";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Strict dotted-quad parser: exactly four parts of one to three ASCII digits, each at most
        /// 255. Signs, spaces and empty parts fail. Leading zeros are accepted and read as decimal,
        /// so "010" is 10. Expects non-null input; callers pass trimmed text.
        /// </summary>
        internal static bool TryParseIpv4ToUInt32(string ipText, out uint value)
        {
            value = 0;
            string[] parts = ipText.Split('.');
            if (parts.Length != 4)
            {
                return false;
            }

            foreach (string part in parts)
            {
                if (part.Length == 0 || part.Length > 3)
                {
                    return false;
                }

                int segment = 0;
                foreach (char c in part)
                {
                    // A plain range comparison, so non-ASCII digits that char.IsDigit would accept
                    // are rejected.
                    if (c < '0' || c > '9')
                    {
                        return false;
                    }

                    segment = segment * 10 + (c - '0');
                    // Checked after each digit: "999" fails at its third digit, "255" passes.
                    if (segment > 255)
                    {
                        return false;
                    }
                }

                value = (value << 8) | (uint)segment;
            }

            return true;
        }

        private static string FormatIpv4(uint value)
        {
            return $"{(value >> 24) & 0xFF}.{(value >> 16) & 0xFF}.{(value >> 8) & 0xFF}.{value & 0xFF}";
        }
    }

    /// <summary>
    /// Represents a discovered device with all info needed for management.
    /// </summary>
    public class FENNODEXDevice
    {
        /// <summary>
        /// Replaced by a validated UID when the device's HTTP API yields one. BuildDeviceKey uses
        /// it as the first choice of key.
        /// </summary>
        public string DeviceId { get; set; } = "";
        public string DeviceType { get; set; } = "DEC";
        public string IP { get; set; } = "";
        public string MAC { get; set; } = "";
        public string Model { get; set; } = "";
        public string Version { get; set; } = "";
        /// <summary>
        /// Port for every HTTP call made through Url. Broadcast replies supply it; range probes fix
        /// it at 80.
        /// </summary>
        public int HttpPort { get; set; } = 80;
        public string License { get; set; } = "";
        public bool LicenseValid { get; set; }
        public int Channels { get; set; }
        public int UsedChannels { get; set; }
        /// <summary>
        /// Not set anywhere in the scanner.
        /// </summary>
        public bool Selected { get; set; }
        public bool SerialOverlayVisible { get; set; }
        /// <summary>
        /// Null means the activation state is unknown: neither the broadcast reply nor
        /// /api/auth/bootstrap gave a boolean.
        /// </summary>
        public bool? Activated { get; set; }

        /// <summary>
        /// Base for every REST call. An empty IP yields an unusable URL, which is why
        /// RefreshDeviceIdentityAsync checks IP first.
        /// </summary>
        public string Url => $"http://{IP}:{HttpPort}";
    }
}
