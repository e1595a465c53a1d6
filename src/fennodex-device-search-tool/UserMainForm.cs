/*
 * Provides a Windows Forms front end for finding devices on the network and running maintenance
 * actions on them. Scans go through a DeviceScanner, and each result becomes a grid row whose Tag
 * holds the device object, so later actions read devices back from rows rather than from cell
 * text. Actions such as activation, serial overlay toggle, IP changes, license upload, reboot and
 * factory reset pick their targets from checked rows first and fall back to the selection. They
 * then call DeviceOperator for one device at a time with await, updating rows and the log as each
 * result arrives. A single token source field tracks the latest scan, so a new scan or a clear can
 * cancel it.
 */
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System;
using System.Linq;
using ZalbeTra;

namespace EvviLia
{
    /// <summary>
    /// 主窗体 — 设备搜索和管理
    /// </summary>
    public sealed class UserMainForm : Form
    {
        /// <summary>
        /// Shared by both scan buttons and by the status refresh after a license upload; its Log
        /// event is forwarded to the log box in the constructor.
        /// </summary>
        private readonly DeviceScanner _scanner = new();
        private readonly DeviceOperator _operator = new();
        /// <summary>
        /// Token source of the most recent scan, replaced at each scan start and cancelled by
        /// ClearDeviceResults and Dispose.
        /// </summary>
        private CancellationTokenSource? _scanCts;
        private DataGridView _grid;
        private TextBox _txtStartIp, _txtEndIp, _txtNewIp, _txtNewMask, _txtNewGw, _txtLog;
        private Label _lblInfo;
        private Button _btnScan, _btnScanRange, _btnClearResults, _btnToggleSerial, _btnBatchSetIp, _btnBatchReboot, _btnActivate;
        private Button _btnSetIp, _btnUploadLic, _btnReboot, _btnFactoryReset;

        public UserMainForm()
        {
            Text = "VSS设备搜索管理工具";
            Size = new Size(1080, 620);
            MinimumSize = new Size(980, 540);
            StartPosition = FormStartPosition.CenterScreen;
            // Icon extraction failures are swallowed so the form still opens with the default
            // icon.
            try
            {
                var exeIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                if (exeIcon != null)
                    Icon = exeIcon;
            }
            catch
            {
            }

            // BuildUi must run before RefreshActivationButtonState, which reads the grid and the
            // activate button it creates.
            BuildUi();
            RefreshActivationButtonState();
            // Scanner messages are marshalled onto the UI thread with BeginInvoke before they
            // reach Log.
            _scanner.Log += msg => BeginInvoke(new Action(() => Log(msg)));
        }

        /// <summary>
        /// Maps device type codes to display names; codes not listed here pass through
        /// GetDeviceTypeName unchanged.
        /// </summary>
        private static readonly Dictionary<string, string> DeviceTypeNames = new()
        {
            ["DEC"] = "解码器",
            ["XSM"] = "流媒体",
            ["ENC"] = "编码器"
        };

        /// <summary>
        /// Win32 EM_SETCUEBANNER message, which sets the grey placeholder text of an edit control.
        /// </summary>
        private const int EmSetCueBanner = 0x1501;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        /// <summary>
        /// Builds a text box with a placeholder; text is the initial value, so a non-empty text
        /// hides the cue until the box is cleared.
        /// </summary>
        private static TextBox CreateCueTextBox(int width, string cueText, string text = "")
        {
            var textBox = new TextBox { Width = width, Text = text };
            SetCueText(textBox, cueText);
            return textBox;
        }

        private static void SetCueText(TextBox textBox, string cueText)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return; // EM_SETCUEBANNER is user32's: Mono has no such entry point

            // The message needs a real window handle, so if none exists yet the call is deferred
            // to HandleCreated; the controls built in BuildUi take that path.
            if (textBox.IsHandleCreated)
            {
                SendMessage(textBox.Handle, EmSetCueBanner, IntPtr.Zero, cueText);
                return;
            }

            textBox.HandleCreated += (_, _) => SendMessage(textBox.Handle, EmSetCueBanner, IntPtr.Zero, cueText);
        }

        private static string GetDeviceTypeName(string deviceType)
        {
            // Returns the mapped name for a listed code and the raw code otherwise, e.g. ENC gets
            // its display name while an unlisted code is shown as-is.
            return DeviceTypeNames.TryGetValue(deviceType, out var name) && !string.IsNullOrEmpty(name)
                ? name
                : deviceType;
        }

        /// <summary>
        /// Lays out the top toolbar, the device grid, the right-hand action panel and the bottom
        /// log box.
        /// </summary>
        private void BuildUi()
        {
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36, Padding = new Padding(4, 4, 0, 0) };
            _btnScan = new Button { Text = "搜索设备", Width = 80 }; _btnScan.Click += BtnScan_Click;
            _btnClearResults = new Button { Text = "清空", Width = 55 }; _btnClearResults.Click += BtnClearResults_Click;
            _txtStartIp = CreateCueTextBox(120, "起始IP(跨网段)");
            _txtEndIp = CreateCueTextBox(120, "结束IP");
            _btnScanRange = new Button { Text = "跨网段扫描", Width = 85 }; _btnScanRange.Click += BtnScanRange_Click;
            _btnToggleSerial = new Button { Text = "显示序列号", Width = 85 }; _btnToggleSerial.Click += BtnToggleSerial_Click;
            _btnBatchSetIp = new Button { Text = "批量改IP", Width = 75 }; _btnBatchSetIp.Click += BtnBatchSetIp_Click;
            _btnBatchReboot = new Button { Text = "批量重启", Width = 75 }; _btnBatchReboot.Click += BtnBatchReboot_Click;
            _btnActivate = new Button { Text = "激活设备", Width = 75 }; _btnActivate.Click += BtnActivate_Click;
            bar.Controls.AddRange(new Control[] { _btnScan, _btnClearResults, _txtStartIp, _txtEndIp, _btnScanRange, _btnToggleSerial, _btnBatchSetIp, _btnBatchReboot, _btnActivate });

            // ReadOnly stays false at grid level only so the Sel checkbox column can be edited;
            // every other column sets ReadOnly itself.
            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                ScrollBars = ScrollBars.Both,
                AllowUserToResizeColumns = true,
                ReadOnly = false
            };
            // Column Names act as keys throughout the class (Sel, DevId, IP and others), so
            // renaming one means updating every Cells lookup that uses it.
            _grid.Columns.AddRange(
                new DataGridViewCheckBoxColumn { Name = "Sel", HeaderText = "✓", Width = 34 },
                new DataGridViewTextBoxColumn { Name = "Type", HeaderText = "类型", Width = 70, ReadOnly = true },
                new DataGridViewTextBoxColumn { Name = "IP", HeaderText = "IP地址", Width = 120, ReadOnly = true },
                new DataGridViewTextBoxColumn { Name = "DevId", HeaderText = "设备序列号（点击即可复制）", Width = 220, ReadOnly = true },
                new DataGridViewTextBoxColumn { Name = "Model", HeaderText = "型号", Width = 90, ReadOnly = true },
                new DataGridViewTextBoxColumn { Name = "Activation", HeaderText = "激活", Width = 70, ReadOnly = true },
                new DataGridViewTextBoxColumn { Name = "Lic", HeaderText = "授权", Width = 95, ReadOnly = true },
                new DataGridViewTextBoxColumn { Name = "Ch", HeaderText = "通道", Width = 55, ReadOnly = true },
                new DataGridViewTextBoxColumn { Name = "MAC", HeaderText = "MAC", Width = 145, ReadOnly = true },
                new DataGridViewTextBoxColumn
                {
                    Name = "Ver",
                    HeaderText = "固件版本",
                    Width = 130,
                    MinimumWidth = 130,
                    AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                    ReadOnly = true
                });
            _grid.SelectionChanged += Grid_SelectionChanged;
            _grid.CellClick += Grid_CellClick;
            _grid.CellMouseMove += Grid_CellMouseMove;
            _grid.MouseLeave += Grid_MouseLeave;
            // Reacts to checkbox changes so the serial and activation buttons track which devices
            // are checked.
            _grid.CellValueChanged += (_, e) =>
            {
                if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && _grid.Columns[e.ColumnIndex].Name == "Sel")
                {
                    RefreshSerialButtonText();
                    RefreshActivationButtonState();
                }
            };
            // A checkbox edit otherwise stays uncommitted until the cell loses focus; committing
            // on the dirty event makes CellValueChanged fire right after each click.
            _grid.CurrentCellDirtyStateChanged += (_, _) =>
            {
                if (_grid.IsCurrentCellDirty && _grid.CurrentCell?.OwningColumn?.Name == "Sel")
                    _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            _grid.ColumnHeaderMouseClick += Grid_ColumnHeaderMouseClick;

            var right = new Panel { Dock = DockStyle.Right, Width = 220, Padding = new Padding(8) };
            var panel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true
            };
            // A MaximumSize with zero height lets the label wrap at 200 pixels and grow
            // vertically.
            _lblInfo = new Label { Text = "选择设备查看信息", AutoSize = true, MaximumSize = new Size(200, 0), Padding = new Padding(0, 0, 0, 8) };
            panel.Controls.Add(_lblInfo);
            panel.Controls.Add(new Label { Text = "── 修改IP ──", AutoSize = true, ForeColor = Color.Gray });
            _txtNewIp = CreateCueTextBox(195, "新IP地址");
            // The mask box starts with a /24 default, and ClearDeviceResults restores the same
            // value.
            _txtNewMask = CreateCueTextBox(195, "子网掩码", "255.255.255.0");
            _txtNewGw = CreateCueTextBox(195, "网关");
            _btnSetIp = new Button { Text = "修改IP", Width = 195 }; _btnSetIp.Click += BtnSetIp_Click;
            panel.Controls.AddRange(new Control[] { _txtNewIp, _txtNewMask, _txtNewGw, _btnSetIp });
            panel.Controls.Add(new Label { Text = "── 操作 ──", AutoSize = true, ForeColor = Color.Gray, Padding = new Padding(0, 8, 0, 0) });
            _btnUploadLic = new Button { Text = "上传授权文件", Width = 195 }; _btnUploadLic.Click += BtnUploadLic_Click;
            _btnReboot = new Button { Text = "重启设备", Width = 195 }; _btnReboot.Click += BtnReboot_Click;
            _btnFactoryReset = new Button { Text = "恢复出厂设置", Width = 195 }; _btnFactoryReset.Click += BtnFactoryReset_Click;
            panel.Controls.AddRange(new Control[] { _btnUploadLic, _btnReboot, _btnFactoryReset });
            right.Controls.Add(panel);

            _txtLog = new TextBox
            {
                Dock = DockStyle.Bottom,
                Height = 90,
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                BackColor = Color.FromArgb(245, 245, 245)
            };

            // Grid and right panel share a host, so their Fill and Right docking split only that
            // host and leave the toolbar and log outside it.
            var gridHost = new Panel { Dock = DockStyle.Fill };
            gridHost.Controls.Add(_grid);
            gridHost.Controls.Add(right);

            // Docking is laid out from the last added control backwards, so the toolbar and log
            // take their edges before gridHost fills what remains.
            Controls.Add(gridHost);
            Controls.Add(_txtLog);
            Controls.Add(bar);
        }

        /// <summary>
        /// Runs a local scan after clearing old rows and cancelling any running scan, passing the
        /// value 3000 to ScanLocalAsync.
        /// </summary>
        private async void BtnScan_Click(object sender, EventArgs e)
        {
            _btnScan.Enabled = false;
            ClearDeviceResults(cancelScan: true, log: false);
            // A local copy of the token source is kept so the checks below test this scan's
            // cancellation even after a later scan has replaced _scanCts.
            var scanCts = new CancellationTokenSource();
            _scanCts = scanCts;
            Log("搜索本网段设备...");
            try
            {
                var devices = await _scanner.ScanLocalAsync(3000, scanCts.Token);
                // A scan that ends without throwing is still checked for cancellation, so results
                // from a scan cancelled by Clear or by a newer scan are not added to the freshly
                // cleared grid.
                if (scanCts.IsCancellationRequested)
                {
                    Log("扫描已取消");
                }
                else
                {
                    foreach (var d in devices)
                        AddDeviceRow(d);
                    Log($"搜索完成: {devices.Count}台设备");
                }
            }
            catch (OperationCanceledException)
            {
                Log("扫描已取消");
            }
            catch (Exception ex) { Log("搜索失败: " + ex.Message); }
            finally { _btnScan.Enabled = true; }
        }

        /// <summary>
        /// Scans an explicit start-end range; TryValidateIpRange returns normalized bounds that are
        /// written back to the boxes, and on failure its message decides which box gets focus.
        /// </summary>
        private async void BtnScanRange_Click(object sender, EventArgs e)
        {
            if (!DeviceScanner.TryValidateIpRange(_txtStartIp.Text, _txtEndIp.Text, out var start, out var end, out _, out var errorMessage))
            {
                ShowIpRangeError(errorMessage);
                return;
            }

            _txtStartIp.Text = start;
            _txtEndIp.Text = end;
            _btnScanRange.Enabled = false;
            ClearDeviceResults(cancelScan: true, log: false);
            var scanCts = new CancellationTokenSource();
            _scanCts = scanCts;
            try
            {
                // Each returned device is compared against rows already present, including those
                // added earlier in this loop, and is skipped when IsSameDevice matches.
                var devices = await _scanner.ScanRangeAsync(start, end, 2000, scanCts.Token);
                if (scanCts.IsCancellationRequested)
                {
                    Log("扫描已取消");
                    return;
                }
                foreach (var dev in devices)
                {
                    if (!_grid.Rows.Cast<DataGridViewRow>().Any(r => IsSameDevice(r.Tag as FENNODEXDevice, dev)))
                        AddDeviceRow(dev);
                }
                Log($"扫描完成: 新增{devices.Count}台");
            }
            catch (ArgumentException ex)
            {
                // An ArgumentException from the scanner is handled like a validation failure, so
                // it also gets the dialog and the focus logic.
                Log("扫描失败: " + ex.Message);
                ShowIpRangeError(ex.Message);
            }
            catch (OperationCanceledException) { Log("扫描已取消"); }
            catch (Exception ex) { Log("扫描失败: " + ex.Message); }
            finally { _btnScanRange.Enabled = true; }
        }

        private void BtnClearResults_Click(object sender, EventArgs e)
        {
            ClearDeviceResults(cancelScan: true, log: true);
        }

        /// <summary>
        /// Shared reset for both scans and the clear button; cancelScan signals any running scan,
        /// whose handler then discards its results.
        /// </summary>
        private void ClearDeviceResults(bool cancelScan, bool log)
        {
            if (cancelScan)
                _scanCts?.Cancel();

            _grid.Rows.Clear();
            _lblInfo.Text = "选择设备查看信息";
            _txtNewIp.Clear();
            _txtNewGw.Clear();
            _txtNewMask.Text = "255.255.255.0";
            RefreshSerialButtonText();
            RefreshActivationButtonState();
            if (log)
                Log("已清空搜索结果");
        }

        /// <summary>
        /// Shows the validation message and focuses the box it concerns, chosen by prefix: messages
        /// beginning with the start-IP wording focus the start box and all others the end box, so
        /// rewording the validator's messages changes which box gets focus.
        /// </summary>
        private void ShowIpRangeError(string errorMessage)
        {
            MessageBox.Show(errorMessage, "IP范围错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            var target = errorMessage.StartsWith("请输入起始IP", StringComparison.Ordinal)
                || errorMessage.StartsWith("起始IP", StringComparison.Ordinal)
                ? _txtStartIp
                : _txtEndIp;
            target.Focus();
            target.SelectAll();
        }

        private void AddDeviceRow(FENNODEXDevice dev)
        {
            // Safe to call from any thread; off the UI thread it reposts itself with BeginInvoke
            // and returns.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => AddDeviceRow(dev)));
                return;
            }

            // Values are positional and must follow the column order set in BuildUi: Sel
            // unchecked, then Type through Ver.
            _grid.Rows.Add(
                false,
                GetDeviceTypeName(dev.DeviceType),
                dev.IP,
                FormatDeviceId(dev.DeviceId),
                dev.Model,
                FormatActivationStatus(dev),
                dev.LicenseValid ? dev.License : "未授权",
                dev.Channels,
                dev.MAC,
                dev.Version);
            // The new row is the last one because AllowUserToAddRows is false, so no placeholder
            // row follows it.
            var row = _grid.Rows[_grid.Rows.Count - 1];
            // The Tag holds the device instance; UpdateDeviceRow and every target lookup match on
            // this reference.
            row.Tag = dev;
            row.Cells["DevId"].ToolTipText = "点击复制设备序列号";
            RefreshSerialButtonText();
            RefreshActivationButtonState();
        }

        /// <summary>
        /// Finds the row by reference equality with its Tag, rewrites its display cells except
        /// Type, and stops at the first match; a device with no row changes nothing, but the
        /// buttons are still refreshed.
        /// </summary>
        private void UpdateDeviceRow(FENNODEXDevice dev)
        {
            foreach (DataGridViewRow row in _grid.Rows)
            {
                if (row.Tag == dev)
                {
                    row.Cells["IP"].Value = dev.IP;
                    row.Cells["DevId"].Value = FormatDeviceId(dev.DeviceId);
                    row.Cells["MAC"].Value = dev.MAC;
                    row.Cells["Model"].Value = dev.Model;
                    row.Cells["Activation"].Value = FormatActivationStatus(dev);
                    row.Cells["Lic"].Value = dev.LicenseValid ? dev.License : "未授权";
                    row.Cells["Ch"].Value = dev.Channels;
                    row.Cells["Ver"].Value = dev.Version;
                    break;
                }
            }
            RefreshSerialButtonText();
            RefreshActivationButtonState();
        }

        private void Grid_SelectionChanged(object sender, EventArgs e)
        {
            if (_grid.SelectedRows.Count > 0 && _grid.SelectedRows[0].Tag is FENNODEXDevice d)
            {
                _lblInfo.Text =
                    $"类型: {GetDeviceTypeName(d.DeviceType)}\nIP: {d.IP}\n" +
                    $"序列号: {FormatDeviceId(d.DeviceId)}\n" +
                    $"型号: {d.Model}\nMAC: {d.MAC}\n" +
                    $"激活: {FormatActivationStatus(d)}\n" +
                    $"授权: {(d.LicenseValid ? d.License : "未授权")}\n通道: {d.Channels}";
                _txtNewIp.Text = d.IP;
                var parts = d.IP.Split('.');
                if (parts.Length == 4)
                    _txtNewGw.Text = parts[0] + "." + parts[1] + "." + parts[2] + ".1";
            }
            RefreshSerialButtonText();
            RefreshActivationButtonState();
        }

        /// <summary>
        /// Copies the displayed serial to the clipboard; an empty cell or the not-written marker
        /// produced by FormatDeviceId is ignored.
        /// </summary>
        private void Grid_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            if (_grid.Columns[e.ColumnIndex].Name != "DevId") return;

            var deviceId = _grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value?.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(deviceId) || deviceId == "未写入")
                return;

            Clipboard.SetText(deviceId);
            Log("已复制设备序列号: " + deviceId);
        }

        private void Grid_CellMouseMove(object sender, DataGridViewCellMouseEventArgs e)
        {
            // The hand cursor shows that DevId cells are clickable; header hits have negative
            // indexes and get the default cursor.
            _grid.Cursor = e.RowIndex >= 0 && e.ColumnIndex >= 0 && _grid.Columns[e.ColumnIndex].Name == "DevId"
                ? Cursors.Hand
                : Cursors.Default;
        }

        private void Grid_MouseLeave(object sender, EventArgs e)
        {
            _grid.Cursor = Cursors.Default;
        }

        /// <summary>
        /// A click on the Sel header toggles every device row: if any is unchecked (null counts as
        /// unchecked), all become checked, otherwise all are cleared. E.g. 3 rows with 2 checked
        /// become 3 checked, and a second click clears all of them.
        /// </summary>
        private void Grid_ColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.ColumnIndex < 0 || _grid.Columns[e.ColumnIndex].Name != "Sel") return;

            bool shouldSelectAll = _grid.Rows.Cast<DataGridViewRow>()
                .Where(r => !r.IsNewRow && r.Tag is FENNODEXDevice)
                .Any(r => !(r.Cells["Sel"].Value is bool b && b));

            foreach (DataGridViewRow row in _grid.Rows)
            {
                if (row.IsNewRow || row.Tag is not FENNODEXDevice)
                    continue;
                row.Cells["Sel"].Value = shouldSelectAll;
            }

            // Ends any checkbox edit in progress and redraws it, so the current cell shows the
            // value set in code.
            _grid.EndEdit();
            _grid.RefreshEdit();
            RefreshSerialButtonText();
            RefreshActivationButtonState();
        }

        /// <summary>
        /// Only a real true value counts as checked; null and false are both treated as unchecked.
        /// </summary>
        private List<FENNODEXDevice> GetCheckedDevices()
        {
            return _grid.Rows.Cast<DataGridViewRow>()
                .Where(r => r.Cells["Sel"].Value is bool b && b && r.Tag is FENNODEXDevice)
                .Select(r => (FENNODEXDevice)r.Tag!)
                .ToList();
        }

        /// <summary>
        /// Targets for single-or-many actions: checked rows win, then the first selected row; when
        /// neither exists the prompt is shown and an empty list is returned, so callers only check
        /// Count.
        /// </summary>
        private List<FENNODEXDevice> GetCheckedOrSelectedDevices()
        {
            var devices = GetCheckedDevices();
            if (devices.Count > 0)
                return devices;

            if (_grid.SelectedRows.Count > 0 && _grid.SelectedRows[0].Tag is FENNODEXDevice dev)
                return new List<FENNODEXDevice> { dev };

            MessageBox.Show("请选择或勾选设备");
            return devices;
        }

        /// <summary>
        /// Like GetCheckedOrSelectedDevices, but the fallback takes every selected row, and the
        /// prompt can be suppressed for passive button refreshes.
        /// </summary>
        private List<FENNODEXDevice> GetSerialOverlayTargetDevices(bool showMessage)
        {
            var devices = GetCheckedDevices();
            if (devices.Count > 0)
                return devices;

            devices = _grid.SelectedRows.Cast<DataGridViewRow>()
                .Where(r => r.Tag is FENNODEXDevice)
                .Select(r => (FENNODEXDevice)r.Tag!)
                .ToList();
            if (devices.Count > 0)
                return devices;

            if (showMessage)
                MessageBox.Show("请选择或勾选设备");
            return devices;
        }

        /// <summary>
        /// Labels the toggle from the current targets: if any of them shows its overlay the button
        /// offers hide, which matches the action BtnToggleSerial_Click will take. The null check
        /// lets this run before BuildUi has created the button.
        /// </summary>
        private void RefreshSerialButtonText()
        {
            if (_btnToggleSerial == null)
                return;

            bool targetVisible = GetSerialOverlayTargetDevices(showMessage: false)
                .Any(d => d.SerialOverlayVisible);
            _btnToggleSerial.Text = targetVisible ? "隐藏序列号" : "显示序列号";
        }

        /// <summary>
        /// Enabled only when at least one target is known to be inactive; Activated is nullable,
        /// and null (unknown) does not count.
        /// </summary>
        private void RefreshActivationButtonState()
        {
            if (_btnActivate == null)
                return;

            var devices = GetActivationTargetDevices(showMessage: false);
            _btnActivate.Enabled = devices.Any(d => d.Activated == false);
        }

        /// <summary>
        /// Activates only targets whose Activated is false and logs the rest as skipped. Devices
        /// are handled one at a time with the same password, and each success marks the device
        /// activated locally and refreshes its row.
        /// </summary>
        private async void BtnActivate_Click(object sender, EventArgs e)
        {
            var devices = GetActivationTargetDevices(showMessage: true);
            if (devices.Count == 0)
                return;

            var activatable = GetInactiveDevices(devices);
            if (!ConfirmActivationSelection(devices, activatable))
                return;

            // A cancelled, mismatched or invalid entry yields null, turned into an empty string
            // here, which stops before any device is touched.
            var password = PromptNewPassword("激活设备", "请输入管理员新密码（8-32位，至少包含字母和数字）:") ?? "";
            if (string.IsNullOrWhiteSpace(password))
                return;

            _btnActivate.Enabled = false;
            try
            {
                int ok = 0;
                foreach (var skipped in devices.Except(activatable))
                    Log($"跳过激活 {skipped.IP} ({FormatDeviceId(skipped.DeviceId)}): {FormatActivationStatus(skipped)}");

                foreach (var dev in activatable)
                {
                    var (success, msg) = await _operator.ActivateAsync(dev, password);
                    if (success)
                    {
                        dev.Activated = true;
                        UpdateDeviceRow(dev);
                        ok++;
                    }
                    Log($"激活 {dev.IP} ({FormatDeviceId(dev.DeviceId)}): {msg}");
                }
                // The summary counts successes over activatable devices and reports the rest as
                // skipped, e.g. 5 targets with 3 inactive and 2 successes shows 2/3 and 2 skipped.
                MessageBox.Show($"完成: 成功{ok}/{activatable.Count}，跳过{devices.Count - activatable.Count}台", "激活设备");
            }
            finally
            {
                // Re-evaluated even on an exception, so the button comes back only if inactive
                // targets remain.
                RefreshActivationButtonState();
            }
        }

        /// <summary>
        /// Moves all targets toward one common overlay state: show if none of them shows it,
        /// otherwise hide, so a mixed selection ends up hidden.
        /// </summary>
        private async void BtnToggleSerial_Click(object sender, EventArgs e)
        {
            var devices = GetSerialOverlayTargetDevices(showMessage: true);
            if (devices.Count == 0)
                return;

            bool targetVisible = !devices.Any(d => d.SerialOverlayVisible);
            string action = targetVisible ? "显示序列号" : "隐藏序列号";

            _btnToggleSerial.Enabled = false;
            try
            {
                int ok = 0;
                Log($"{action}: {devices.Count}台");
                foreach (var dev in devices)
                {
                    // Devices without a valid UID are skipped before any network call and do not
                    // count toward ok.
                    if (!DeviceIdentityHelper.TryExtractValidUid(dev.DeviceId, out _))
                    {
                        Log($"  {dev.IP}: 设备序列号不可用，跳过");
                        continue;
                    }

                    var (success, msg, _) = await _operator.SetSerialOverlayAsync(dev, targetVisible);
                    if (success)
                    {
                        dev.SerialOverlayVisible = targetVisible;
                        UpdateDeviceRow(dev);
                        ok++;
                    }
                    Log($"  {dev.IP} ({FormatDeviceId(dev.DeviceId)}): {msg}");
                }
                Log($"{action}完成: {ok}/{devices.Count}");
            }
            finally
            {
                _btnToggleSerial.Enabled = true;
                RefreshSerialButtonText();
            }
        }

        /// <summary>
        /// Changes one device's IP from the right-panel boxes; more than one target is refused and
        /// pointed to the batch button. The address, mask and gateway are sent trimmed.
        /// </summary>
        private async void BtnSetIp_Click(object sender, EventArgs e)
        {
            var devices = GetCheckedOrSelectedDevices();
            if (devices.Count != 1)
            {
                MessageBox.Show("修改单台IP时请只选择一台设备；批量修改请使用顶部“批量改IP”。");
                return;
            }
            if (string.IsNullOrWhiteSpace(_txtNewIp.Text)) { MessageBox.Show("请输入新IP"); return; }
            var dev = devices[0];

            var (success, msg) = await _operator.SetIpAsync(dev, _txtNewIp.Text.Trim(), _txtNewMask.Text.Trim(), _txtNewGw.Text.Trim());
            // The log shows dev.IP, the address before the change, because nothing here updates
            // the device or its row.
            Log("修改IP " + dev.IP + " -> " + _txtNewIp.Text.Trim() + ": " + msg);
            if (success)
                MessageBox.Show("IP修改成功，重启后生效", "成功");
        }

        /// <summary>
        /// Uploads a license file to exactly one device, reading the whole file into memory; after
        /// success the device status is re-read and its row refreshed before the success message
        /// appears.
        /// </summary>
        private async void BtnUploadLic_Click(object sender, EventArgs e)
        {
            var devices = GetCheckedOrSelectedDevices();
            if (devices.Count != 1) { MessageBox.Show("上传授权文件时请只选择一台设备"); return; }

            using var dlg = new OpenFileDialog { Filter = "授权文件|*.lic|所有文件|*.*" };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;

            var data = File.ReadAllBytes(dlg.FileName);
            var (success, msg) = await _operator.UploadLicenseAsync(devices[0], data, false, "");
            Log("上传授权 " + devices[0].IP + " <- " + Path.GetFileName(dlg.FileName) + ": " + msg);
            if (success)
            {
                await RefreshDeviceStatusAndRowAsync(devices[0]);
                MessageBox.Show("授权成功！建议重启设备。", "成功");
            }
        }

        /// <summary>
        /// The refresh uses default(CancellationToken) and is not tied to _scanCts, so clearing
        /// results does not stop it; if the grid was cleared meanwhile, UpdateDeviceRow finds no
        /// row.
        /// </summary>
        private async Task RefreshDeviceStatusAndRowAsync(FENNODEXDevice dev)
        {
            await _scanner.RefreshDeviceStatusAsync(dev, 3000, default(CancellationToken));
            UpdateDeviceRow(dev);
        }

        /// <summary>
        /// Single-device reboot path: checked rows first, otherwise the selected row.
        /// </summary>
        private async void BtnReboot_Click(object sender, EventArgs e) => await RebootDevicesAsync(GetCheckedOrSelectedDevices());

        /// <summary>
        /// Batch reboot requires checked rows and ignores plain selection.
        /// </summary>
        private async void BtnBatchReboot_Click(object sender, EventArgs e)
        {
            var devices = GetCheckedDevices();
            if (devices.Count == 0) { MessageBox.Show("请勾选设备"); return; }
            await RebootDevicesAsync(devices);
        }

        /// <summary>
        /// Confirms once for the whole list, then reboots devices one after another and logs each
        /// result; an empty list returns without a prompt.
        /// </summary>
        private async Task RebootDevicesAsync(List<FENNODEXDevice> devices)
        {
            if (devices.Count == 0)
                return;

            var target = devices.Count == 1 ? devices[0].IP : $"{devices.Count}台设备";
            if (MessageBox.Show("确认重启 " + target + "?", "确认", MessageBoxButtons.YesNo) != DialogResult.Yes)
                return;

            foreach (var dev in devices)
            {
                var (success, msg) = await _operator.RebootAsync(dev);
                Log($"重启 {dev.IP} ({FormatDeviceId(dev.DeviceId)}): {msg}");
            }
        }

        /// <summary>
        /// Resets the checked or selected devices after a warning confirmation; each result is
        /// logged and the grid is left as it is.
        /// </summary>
        private async void BtnFactoryReset_Click(object sender, EventArgs e)
        {
            var devices = GetCheckedOrSelectedDevices();
            if (devices.Count == 0)
                return;

            var target = devices.Count == 1 ? $"{devices[0].IP} ({FormatDeviceId(devices[0].DeviceId)})" : $"{devices.Count}台设备";
            if (MessageBox.Show("确认恢复出厂设置？\n" + target + "\n\n注意：授权文件不会被清除", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;

            foreach (var dev in devices)
            {
                var (success, msg) = await _operator.FactoryResetAsync(dev);
                Log($"恢复出厂 {dev.IP} ({FormatDeviceId(dev.DeviceId)}): {msg}");
            }
        }

        /// <summary>
        /// Assigns consecutive addresses from a chosen start IP to the checked devices in grid
        /// order, with one SetIpAsync call per device.
        /// </summary>
        private async void BtnBatchSetIp_Click(object sender, EventArgs e)
        {
            var devices = GetCheckedDevices();
            if (devices.Count == 0) { MessageBox.Show("请勾选设备"); return; }

            using var form = new Form
            {
                Text = $"批量修改IP - {devices.Count}台设备",
                Size = new Size(380, 250),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false
            };
            var lblStart = new Label { Text = "起始IP:", Location = new Point(15, 20), AutoSize = true };
            var txtStart = new TextBox { Location = new Point(90, 17), Width = 250, Text = "192.168.1.200" };
            var lblMask = new Label { Text = "子网掩码:", Location = new Point(15, 50), AutoSize = true };
            var txtMask = new TextBox { Location = new Point(90, 47), Width = 250, Text = "255.255.255.0" };
            var lblGw = new Label { Text = "网关:", Location = new Point(15, 80), AutoSize = true };
            var txtGw = new TextBox { Location = new Point(90, 77), Width = 250, Text = "192.168.1.1" };
            var lblHint = new Label { Text = $"将从起始IP开始递增分配给{devices.Count}台设备", Location = new Point(15, 115), AutoSize = true, ForeColor = Color.Gray };
            var btnOk = new Button { Text = "开始修改", DialogResult = DialogResult.OK, Location = new Point(180, 150), Width = 80 };
            var btnCancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Location = new Point(270, 150), Width = 70 };
            form.Controls.AddRange(new Control[] { lblStart, txtStart, lblMask, txtMask, lblGw, txtGw, lblHint, btnOk, btnCancel });
            form.AcceptButton = btnOk;

            // Anything other than the OK button, including closing the window, aborts.
            if (form.ShowDialog(this) != DialogResult.OK) return;

            // 解析起始IP，递增分配
            var parts = txtStart.Text.Trim().Split('.');
            // Each part must fit in a byte, so values such as 256 or non-numeric parts are
            // rejected before the shifts below.
            if (parts.Length != 4 || !parts.All(p => byte.TryParse(p, out _))) { MessageBox.Show("IP格式错误"); return; }
            uint baseIp = (uint)(int.Parse(parts[0]) << 24 | int.Parse(parts[1]) << 16 | int.Parse(parts[2]) << 8 | int.Parse(parts[3]));
            if (!DeviceScanner.TryParseIpv4ToUInt32(txtMask.Text.Trim(), out uint mask)) { MessageBox.Show("子网掩码格式错误"); return; }
            // Address for the final device; 3 devices starting at .200 end at .202.
            uint lastIp = baseIp + (uint)(devices.Count - 1);
            // 递增分配不能越过子网：最后一个IP须与起始IP同网段，且不是广播地址
            if ((lastIp & mask) != (baseIp & mask) || (lastIp | mask) == uint.MaxValue) { MessageBox.Show($"从起始IP分配{devices.Count}个地址会超出子网范围"); return; }

            int ok = 0;
            for (int i = 0; i < devices.Count; i++)
            {
                // Device i gets base plus i, unpacked back to dotted form by shifting and masking
                // each octet.
                uint ip = baseIp + (uint)i;
                string newIp = $"{(ip >> 24) & 0xFF}.{(ip >> 16) & 0xFF}.{(ip >> 8) & 0xFF}.{ip & 0xFF}";
                var (success, msg) = await _operator.SetIpAsync(devices[i], newIp, txtMask.Text.Trim(), txtGw.Text.Trim());
                if (success) ok++;
                Log($"  {FormatDeviceId(devices[i].DeviceId)}: {devices[i].IP} -> {newIp}: {msg}");
            }
            // Only the success count is reported; the grid keeps the old addresses.
            MessageBox.Show($"完成: {ok}/{devices.Count}\n重启后生效", "批量改IP");
        }

        /// <summary>
        /// Shows the extracted UID when valid, the not-written marker when the helper reports an
        /// empty id, and the raw id otherwise.
        /// </summary>
        private static string FormatDeviceId(string deviceId)
        {
            if (DeviceIdentityHelper.TryExtractValidUid(deviceId, out var uid))
                return uid;
            return DeviceIdentityHelper.IsEmptyUid(deviceId) ? "未写入" : deviceId;
        }

        /// <summary>
        /// Same checked-then-first-selected rule as GetCheckedOrSelectedDevices, with an
        /// activation-specific prompt that can be suppressed for button refreshes.
        /// </summary>
        private List<FENNODEXDevice> GetActivationTargetDevices(bool showMessage)
        {
            var devices = GetCheckedDevices();
            if (devices.Count > 0)
                return devices;

            if (_grid.SelectedRows.Count > 0 && _grid.SelectedRows[0].Tag is FENNODEXDevice dev)
                return new List<FENNODEXDevice> { dev };

            if (showMessage)
                MessageBox.Show("请选择或勾选未激活设备", "激活设备", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return devices;
        }

        private static List<FENNODEXDevice> GetInactiveDevices(IEnumerable<FENNODEXDevice> devices)
        {
            return devices.Where(d => d.Activated == false).ToList();
        }

        /// <summary>
        /// Blocks when nothing is activatable, passes silently when every target is inactive, and
        /// otherwise asks to continue after listing up to 8 devices that will be skipped, with an
        /// ellipsis for more; devices of unknown status count as skipped.
        /// </summary>
        private static bool ConfirmActivationSelection(IReadOnlyList<FENNODEXDevice> devices, IReadOnlyList<FENNODEXDevice> activatable)
        {
            int skipped = devices.Count - activatable.Count;
            if (activatable.Count == 0)
            {
                MessageBox.Show("没有可激活的未激活设备。已激活设备不能再次激活，状态未知时请重新搜索确认。", "激活设备", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            if (skipped == 0)
                return true;

            var attempted = devices.Where(d => d.Activated != false).Select(d => $"{d.IP}（{FormatActivationStatus(d)}）").ToList();
            string skippedList = string.Join(Environment.NewLine, attempted.Take(8)) + (attempted.Count > 8 ? Environment.NewLine + "..." : "");
            return MessageBox.Show(
                $"已选择{devices.Count}台，其中{activatable.Count}台未激活将被激活，{skipped}台已激活/未知将跳过。\n\n{skippedList}\n\n是否继续？",
                "激活设备",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) == DialogResult.Yes;
        }

        /// <summary>
        /// Activated is tri-state: true, false, or null shown as unknown.
        /// </summary>
        private static string FormatActivationStatus(FENNODEXDevice dev)
        {
            return dev.Activated switch
            {
                true => "已激活",
                false => "未激活",
                _ => "未知"
            };
        }

        /// <summary>
        /// Modal dialog that asks for the password twice; it returns null on cancel, on a mismatch,
        /// or when IsValidActivationPassword rejects the entry, and shows a warning for the last
        /// two cases.
        /// </summary>
        private static string? PromptNewPassword(string title, string prompt)
        {
            using var form = new Form
            {
                Text = title, Size = new Size(390, 190), StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false
            };
            var lblPrompt = new Label { Text = prompt, Location = new Point(10, 15), AutoSize = true };
            var txtPass = new TextBox { Location = new Point(10, 40), Width = 350, UseSystemPasswordChar = true };
            var lblConfirm = new Label { Text = "再次输入:", Location = new Point(10, 72), AutoSize = true };
            var txtConfirm = new TextBox { Location = new Point(10, 95), Width = 350, UseSystemPasswordChar = true };
            var btnOk = new Button { Text = "确定", DialogResult = DialogResult.OK, Location = new Point(280, 125), Width = 80 };
            form.Controls.AddRange(new Control[] { lblPrompt, txtPass, lblConfirm, txtConfirm, btnOk });
            form.AcceptButton = btnOk;
            if (form.ShowDialog() != DialogResult.OK)
                return null;
            if (txtPass.Text != txtConfirm.Text)
            {
                MessageBox.Show("两次输入的新密码不一致", title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }
            if (!IsValidActivationPassword(txtPass.Text))
            {
                MessageBox.Show("密码需8-32位，至少包含字母和数字，支持英文符号", title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }
            return txtPass.Text;
        }

        /// <summary>
        /// Accepts 8 to 32 printable ASCII characters (codes 33 to 126, so spaces and non-ASCII
        /// characters fail) with at least one ASCII letter and one digit. E.g. abc12345 passes,
        /// abcdefgh fails for lack of a digit, and abc 1234x fails on the space.
        /// </summary>
        private static bool IsValidActivationPassword(string password)
        {
            if (password.Length < 8 || password.Length > 32)
                return false;

            bool hasLetter = false;
            bool hasDigit = false;
            foreach (var ch in password)
            {
                if (ch < 33 || ch > 126)
                    return false;
                if ((ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z'))
                    hasLetter = true;
                if (ch >= '0' && ch <= '9')
                    hasDigit = true;
            }

            return hasLetter && hasDigit;
        }

        /// <summary>
        /// Identity test for skipping duplicate scan results, from strongest to weakest: valid UIDs
        /// on both sides compared exactly, else MACs compared ignoring case when both are present,
        /// else IP equality. A null row tag never matches.
        /// </summary>
        private static bool IsSameDevice(FENNODEXDevice? a, FENNODEXDevice b)
        {
            if (a == null)
                return false;
            if (DeviceIdentityHelper.TryExtractValidUid(a.DeviceId, out var aUid) &&
                DeviceIdentityHelper.TryExtractValidUid(b.DeviceId, out var bUid))
                return aUid == bUid;
            if (!string.IsNullOrWhiteSpace(a.MAC) && !string.IsNullOrWhiteSpace(b.MAC))
                return a.MAC.Equals(b.MAC, StringComparison.OrdinalIgnoreCase);
            return a.IP == b.IP;
        }

        /// <summary>
        /// Thread-safe append to the log box: calls from other threads repost themselves to the UI
        /// thread.
        /// </summary>
        private void Log(string msg)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => Log(msg)));
                return;
            }
            _txtLog.AppendText(msg + Environment.NewLine);
        }

        /// <summary>
        /// Cancels any running scan and releases its token source before the base class disposes
        /// the form's controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _scanCts?.Cancel();
                _scanCts?.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
