using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;

namespace LanSniffer
{
    // 主窗口：顶栏（网卡 + 按钮）、七个标签页、底部状态栏，全部用代码搭建。
    public sealed class MainForm : Form
    {
        // 数据包页只保留最新的这么多条
        private const int MaxPackets = 2000;
        // 导出 pcap 用的原始字节最多保留这么多包（约百 MB 以内）
        private const int MaxFrames = 100000;

        private readonly bool _demo;
        private readonly string _pcap;
        private readonly int _captureSeconds;
        private readonly string _captureFile;
        private readonly int _auditSeconds;
        private readonly string _auditResult;
        private readonly int _lagSeconds;
        private readonly string _lagResult;
        private readonly string _shotFile;
        private readonly int _shotDelay;
        private readonly bool _hold;
        // 尚未完成的一次性自动化任务（截图、定时抓包、定时卡顿诊断）；归零且未指定 --hold 时关闭窗口
        private int _pendingJobs;

        private readonly ComboBox _interfaces = new ComboBox();
        private readonly TabControl _tabs = new TabControl();
        private readonly Label _status = new Label();
        private readonly StatsPanel _stats = new StatsPanel();
        private readonly ListView _packetList;
        private readonly ListView _hostList;
        private readonly ListView _conversationList;
        private readonly ListView _anomalyList;
        private readonly TextBox _anomalyDetail;
        private readonly TextBox _reportBox;
        private readonly Button _captureButton;
        private readonly Button _lagButton;
        private readonly Label _lagVerdict;
        private readonly ListView _lagFindings;
        private readonly TextBox _lagBox;
        private readonly Timer _timer = new Timer { Interval = 1000 };

        private Analyzer _analyzer;
        private string _source = "未加载数据";
        private bool _live;
        private string _message = "";
        // 按到达顺序保存；列表倒序显示，最新的在最上面
        private readonly List<PacketRecord> _packets = new List<PacketRecord>();
        private List<Anomaly> _shownAnomalies = new List<Anomaly>();

        // 实时抓包：捕获线程把包放进队列，界面定时器取出；原始字节留给导出
        private LiveCapture _capture;
        private string _captureInterface = "";
        private volatile string _captureLog;
        private readonly ConcurrentQueue<PacketRecord> _incoming = new ConcurrentQueue<PacketRecord>();
        private readonly Queue<PcapFrame> _frames = new Queue<PcapFrame>();

        // 主机发现：后台线程扫完一轮放进队列（主机发现队列），界面定时器取出登记
        private bool _discovering;
        private readonly ConcurrentQueue<DiscoveryRound> _discovered = new ConcurrentQueue<DiscoveryRound>();

        // 卡顿诊断：运行中的诊断器与最近一次报告
        private LagDiagnoser _lag;
        private LagReport _lagReport;

        private sealed class DiscoveryRound
        {
            public Dictionary<string, string> Known = new Dictionary<string, string>();
            public List<DiscoveredHost> Found = new List<DiscoveredHost>();
            public string Error;
        }

        public MainForm(bool demo, string pcap, int initialTab, int captureSeconds, string captureFile, int auditSeconds, string auditResult,
            string shotFile, int lagSeconds, string lagResult, bool holdScreen, int shotDelay)
        {
            _demo = demo;
            _pcap = pcap;
            _captureSeconds = captureSeconds;
            _captureFile = captureFile;
            _auditSeconds = auditSeconds;
            _auditResult = auditResult;
            _lagSeconds = lagSeconds;
            _lagResult = lagResult;
            _shotFile = shotFile;
            _shotDelay = shotDelay > 0 ? shotDelay : 1500;
            _hold = holdScreen;
            if (shotFile != null) _pendingJobs++;
            if (captureSeconds > 0) _pendingJobs++;
            if (lagSeconds > 0) _pendingJobs++;

            Text = AppInfo.FullTitle;
            BackColor = Theme.Background;
            ForeColor = Theme.Text;
            Font = Theme.UiFont(9);
            StartPosition = FormStartPosition.CenterScreen;
            // 屏幕比 1280×800 小时缩到工作区内，截图才能拍全
            var area = Screen.PrimaryScreen.WorkingArea;
            Size = new Size(Math.Min(1280, area.Width), Math.Min(800, area.Height));
            MinimumSize = new Size(900, 560);

            // 顶栏：网卡 + 按钮
            var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 48, BackColor = Theme.Card, Padding = new Padding(10, 9, 10, 0), WrapContents = false };
            top.Controls.Add(new Label { Text = "网卡：", AutoSize = true, Margin = new Padding(0, 7, 4, 0), ForeColor = Theme.TextSecondary });
            _interfaces.DropDownStyle = ComboBoxStyle.DropDownList;
            _interfaces.Width = 340;
            _interfaces.Margin = new Padding(0, 3, 12, 0);
            var nics = InterfaceList.Get();
            foreach (var nic in nics) _interfaces.Items.Add(nic);
            if (nics.Count > 0) _interfaces.SelectedIndex = Math.Max(0, nics.FindIndex(n => n.IsUp));
            top.Controls.Add(_interfaces);
            _captureButton = MakeButton("开始抓包", (s, e) => ToggleCapture());
            top.Controls.Add(_captureButton);
            top.Controls.Add(MakeButton("导出 pcap", (s, e) => ExportPcap()));
            top.Controls.Add(MakeButton("主机发现", (s, e) => StartDiscovery()));
            _lagButton = MakeButton("卡顿诊断", (s, e) => ToggleLag());
            top.Controls.Add(_lagButton);
            top.Controls.Add(MakeButton("打开 pcap…", (s, e) => OpenPcap()));
            top.Controls.Add(MakeButton("演示数据", (s, e) => LoadDemo()));

            _packetList = MakeList(new[] { "时间", "源", "目的", "协议", "长度", "信息" }, new[] { 110, 190, 190, 70, 70, 560 });
            _packetList.Font = Theme.Mono(9);
            _packetList.VirtualMode = true;
            _packetList.RetrieveVirtualItem += (s, e) => e.Item = PacketItem(_packets[_packets.Count - 1 - e.ItemIndex]);
            _hostList = MakeList(new[] { "IP", "主机名", "MAC", "厂商", "系统", "角色", "包数", "流量", "风险", "备注" },
                new[] { 120, 150, 140, 120, 90, 60, 80, 90, 50, 330 });
            _conversationList = MakeList(new[] { "会话", "服务", "包数", "流量", "RTT", "重传率", "状态" },
                new[] { 360, 110, 80, 100, 90, 80, 100 });
            _anomalyList = MakeList(new[] { "级别", "标题", "对象", "次数", "最后出现" }, new[] { 60, 420, 300, 60, 100 });
            _anomalyList.Dock = DockStyle.Fill;
            _anomalyList.SelectedIndexChanged += (s, e) => ShowAnomalyDetail();
            _anomalyDetail = MakeTextBox(Theme.UiFont(9.5f));
            _anomalyDetail.Dock = DockStyle.Bottom;
            _anomalyDetail.WordWrap = true;
            _anomalyDetail.ScrollBars = ScrollBars.Vertical;
            _anomalyDetail.Height = 170;
            _reportBox = MakeTextBox(Theme.Mono(10));
            _reportBox.Dock = DockStyle.Fill;

            var anomalyPage = new Panel { Dock = DockStyle.Fill };
            anomalyPage.Controls.Add(_anomalyList);
            anomalyPage.Controls.Add(new Splitter { Dock = DockStyle.Bottom, Height = 6, BackColor = Theme.Background });
            anomalyPage.Controls.Add(_anomalyDetail);

            // 卡顿诊断页：结论、发现列表、报告全文
            _lagVerdict = new Label
            {
                Dock = DockStyle.Top, Height = 40, Font = Theme.UiFont(11, FontStyle.Bold), ForeColor = Theme.Text,
                TextAlign = ContentAlignment.MiddleLeft, Text = "尚未诊断：点击顶栏的「卡顿诊断」开始采样。"
            };
            _lagFindings = MakeList(new[] { "发现", "证据", "建议" }, new[] { 380, 420, 420 });
            _lagFindings.Dock = DockStyle.Top;
            _lagFindings.Height = 170;
            _lagBox = MakeTextBox(Theme.Mono(10));
            _lagBox.Dock = DockStyle.Fill;
            var lagPage = new Panel { Dock = DockStyle.Fill };
            lagPage.Controls.Add(_lagBox);
            lagPage.Controls.Add(new Splitter { Dock = DockStyle.Top, Height = 6, BackColor = Theme.Background });
            lagPage.Controls.Add(_lagFindings);
            lagPage.Controls.Add(_lagVerdict);

            var reportBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 42, Padding = new Padding(0, 4, 0, 0) };
            reportBar.Controls.Add(MakeButton("保存报告", (s, e) => SaveReport()));
            var reportPage = new Panel { Dock = DockStyle.Fill };
            reportPage.Controls.Add(_reportBox);
            reportPage.Controls.Add(reportBar);

            _stats.Dock = DockStyle.Fill;
            AddTab("概览", _stats);
            AddTab("数据包", _packetList);
            AddTab("主机", _hostList);
            AddTab("会话", _conversationList);
            AddTab("异常", anomalyPage);
            AddTab("卡顿诊断", lagPage);
            AddTab("报告", reportPage);
            _tabs.Dock = DockStyle.Fill;
            _tabs.Font = Theme.UiFont(9.5f);
            _tabs.SelectedIndexChanged += (s, e) => RefreshView(true);

            _status.Dock = DockStyle.Bottom;
            _status.Height = 26;
            _status.BackColor = Theme.Card;
            _status.ForeColor = Theme.TextSecondary;
            _status.TextAlign = ContentAlignment.MiddleLeft;
            _status.Padding = new Padding(10, 0, 10, 0);

            // 后加的先停靠：顶栏、状态栏贴边，标签页填满剩余区域
            Controls.Add(_tabs);
            Controls.Add(_status);
            Controls.Add(top);

            _analyzer = LocalAnalyzer();
            if (initialTab >= 0 && initialTab < _tabs.TabCount) _tabs.SelectedIndex = initialTab;
            _timer.Tick += (s, e) => OnTimer();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (_demo) LoadDemo();
            else if (!string.IsNullOrEmpty(_pcap)) LoadPcap(_pcap, false);
            RefreshView(true);
            _timer.Start();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (_shotFile != null) After(_shotDelay, TakeShot);
            if (_captureSeconds > 0)
            {
                if (StartCapture(false)) After(_captureSeconds * 1000, FinishTimedCapture);
                else JobDone();
            }
            if (_lagSeconds > 0)
            {
                StartLag();
                After(_lagSeconds * 1000, FinishTimedLag);
            }
            // 审计是周期性的，不参与自动关闭
            if (_auditSeconds > 0)
            {
                StartDiscovery();
                var audit = new Timer { Interval = _auditSeconds * 1000 };
                audit.Tick += (s, ev) => StartDiscovery();
                audit.Start();
                FormClosed += (s, ev) => audit.Dispose();
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _timer.Stop();
            StopCapture();
            _lag?.Dispose();
            _lag = null;
            base.OnFormClosed(e);
        }

        // ------------------------------------------------------------------
        // 数据源
        // ------------------------------------------------------------------

        private InterfaceInfo CurrentInterface { get { return _interfaces.SelectedItem as InterfaceInfo; } }

        private static IPInterfaceProperties PropertiesOf(InterfaceInfo info)
        {
            if (info == null) return null;
            try
            {
                var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Name == info.Name);
                return nic?.GetIPProperties();
            }
            catch { return null; }
        }

        // 选中网卡的 IPv4 网关，没有时为空串
        private static string GatewayOf(InterfaceInfo info)
        {
            var props = PropertiesOf(info);
            var gw = props?.GatewayAddresses.Select(g => g.Address).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            return gw?.ToString() ?? "";
        }

        // 本机全部 IPv4 地址 + 选中网卡的网关
        private Analyzer LocalAnalyzer()
        {
            return new Analyzer(InterfaceList.Get().Select(i => i.Address.ToString()), GatewayOf(CurrentInterface));
        }

        // 换数据源：新的分析器，清空数据包列表
        private void NewSource(Analyzer analyzer, string source, bool live)
        {
            _analyzer = analyzer;
            _source = source;
            _live = live;
            _packets.Clear();
            _packetList.VirtualListSize = 0;
            _reportBox.Text = "";
        }

        private void AddPacket(PacketRecord record)
        {
            _packets.Add(record);
            // 攒够一倍再裁，避免每包都搬动整个列表
            if (_packets.Count >= MaxPackets * 2) _packets.RemoveRange(0, _packets.Count - MaxPackets);
        }

        private void LoadDemo()
        {
            StopCapture();
            NewSource(new Analyzer(new[] { DemoFeed.LocalIp }, DemoFeed.Gateway), "演示数据", false);
            DemoFeed.Feed(_analyzer, AddPacket);
            _message = "已载入演示数据";
            RefreshView(true);
        }

        private void OpenPcap()
        {
            using (var dialog = new OpenFileDialog { Filter = "抓包文件 (*.pcap;*.pcapng)|*.pcap;*.pcapng|所有文件 (*.*)|*.*", Title = "打开 pcap" })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK) LoadPcap(dialog.FileName, true);
            }
        }

        // 文件不大，直接在界面线程读完
        private void LoadPcap(string path, bool fromButton)
        {
            StopCapture();
            NewSource(LocalAnalyzer(), Path.GetFileName(path), false);
            try
            {
                var summary = PcapFile.Load(path, record => { _analyzer.Ingest(record); AddPacket(record); });
                _message = "已载入 " + summary.Packets + " 个数据包（" + summary.Format + "，" + summary.LinkType + "）";
            }
            catch (Exception ex)
            {
                _message = "无法读取该文件：" + ex.Message;
                if (fromButton) MessageBox.Show(this, _message, AppInfo.Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            RefreshView(true);
        }

        // ------------------------------------------------------------------
        // 实时抓包
        // ------------------------------------------------------------------

        private void ToggleCapture()
        {
            if (_capture != null) StopCapture();
            else StartCapture(true);
        }

        // 在顶栏选中的网卡上开始抓包：新的分析器，成功后才换成实时数据源
        private bool StartCapture(bool fromButton)
        {
            var nic = CurrentInterface;
            var notice = LiveCapture.IsAdministrator() ? "" : "实时抓包需要管理员权限（请以管理员身份运行）。";
            if (notice.Length > 0)
            {
                _message = notice;
                RefreshView(false);
                _status.Update();
            }
            string error;
            var analyzer = LocalAnalyzer();
            var capture = new LiveCapture();
            while (_incoming.TryDequeue(out _)) { }
            lock (_frames) _frames.Clear();
            capture.OnPacket = (record, raw) =>
            {
                analyzer.Ingest(record);
                _incoming.Enqueue(record);
                lock (_frames)
                {
                    _frames.Enqueue(new PcapFrame { Time = record.Time, Data = raw });
                    if (_frames.Count > MaxFrames) _frames.Dequeue();
                }
            };
            capture.OnLog = text => _captureLog = text;
            if (nic == null) error = "没有可用的 IPv4 网卡";
            else if (capture.Start(nic.Address, out error))
            {
                NewSource(analyzer, "网卡 " + nic.Name, true);
                _capture = capture;
                _captureInterface = nic.Name + "（" + nic.Address + "）";
                _captureButton.Text = "停止抓包";
                _message = "正在 " + _captureInterface + " 上抓包";
                RefreshView(true);
                return true;
            }
            capture.Dispose();
            _message = notice + error;
            RefreshView(false);
            if (fromButton) MessageBox.Show(this, _message, AppInfo.Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }

        // 停止并释放；抓到的包留在列表与分析器里，可继续查看、导出
        private void StopCapture()
        {
            if (_capture == null) return;
            _capture.Dispose();
            _capture = null;
            DrainIncoming();
            _captureButton.Text = "开始抓包";
            int count;
            lock (_frames) count = _frames.Count;
            _message = "抓包已停止，可导出 " + count + " 个数据包";
        }

        private void DrainIncoming()
        {
            while (_incoming.TryDequeue(out var record)) AddPacket(record);
        }

        private void FinishTimedCapture()
        {
            StopCapture();
            if (!string.IsNullOrEmpty(_captureFile)) WriteCapture(_captureFile);
            RefreshView(false);
            JobDone();
        }

        private void ExportPcap()
        {
            using (var dialog = new SaveFileDialog { Filter = "pcap 文件 (*.pcap)|*.pcap", DefaultExt = "pcap", FileName = "capture_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".pcap" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                if (!WriteCapture(dialog.FileName)) MessageBox.Show(this, _message, AppInfo.Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                RefreshView(false);
            }
        }

        // 把抓到的原始 IP 包写成 pcap（链路类型 101，原始 IP）；按钮与 --capture 共用
        private bool WriteCapture(string path)
        {
            List<PcapFrame> frames;
            lock (_frames) frames = _frames.ToList();
            try
            {
                PcapFile.Write(path, frames, 101);
                _message = "已导出 " + frames.Count + " 个数据包：" + path;
                return true;
            }
            catch (Exception ex)
            {
                _message = "导出失败：" + ex.Message;
                return false;
            }
        }

        // ------------------------------------------------------------------
        // 主机发现
        // ------------------------------------------------------------------

        // 在后台线程扫选中网卡所在网段；上一轮没结束时不开新一轮
        private void StartDiscovery()
        {
            var nic = CurrentInterface;
            if (_discovering || nic == null) return;
            _discovering = true;
            var address = nic.Address.ToString();
            _message = "正在发现 " + address + " 所在网段的主机…";
            RefreshView(false);
            new System.Threading.Thread(() =>
            {
                var round = new DiscoveryRound();
                try
                {
                    round.Known = ArpTable.Snapshot();
                    round.Found = ArpSweep.Run(address, 300, round.Known);
                }
                catch (Exception ex) { round.Error = ex.Message; }
                _discovered.Enqueue(round);
            }) { IsBackground = true, Name = "lan-sniffer-discovery" }.Start();
        }

        // 界面线程：MAC 与扫描前 ARP 缓存不同的先报变化，再把全部主机登记进主机表
        private void ApplyDiscovery(DiscoveryRound round)
        {
            _discovering = false;
            if (round.Error != null)
            {
                _message = "主机发现失败：" + round.Error;
                return;
            }
            foreach (var host in round.Found)
            {
                if (host.Mac.Length > 0 && round.Known.TryGetValue(host.Ip, out var old) && old != host.Mac)
                    _analyzer.ReportChange(new ArpBindingChange { Ip = host.Ip, NewMac = host.Mac });
            }
            foreach (var host in round.Found) _analyzer.RegisterHost(host.Ip, host.Mac);
            _message = "主机发现：找到 " + round.Found.Count + " 台设备";
            if (string.IsNullOrEmpty(_auditResult)) return;
            try { File.WriteAllText(_auditResult, _analyzer.BuildHostTableText(), new UTF8Encoding(true)); }
            catch (Exception ex) { _message += "；写入 " + _auditResult + " 失败：" + ex.Message; }
        }

        // ------------------------------------------------------------------
        // 卡顿诊断
        // ------------------------------------------------------------------

        private void ToggleLag()
        {
            if (_lag != null) StopLag();
            else StartLag();
            RefreshView(false);
        }

        // 用选中网卡的 IPv4 网关与第一个 IPv4 DNS（没有时为 null，由诊断器取默认），读当前数据源的分析器
        private void StartLag()
        {
            var nic = CurrentInterface;
            var gateway = GatewayOf(nic);
            var dns = PropertiesOf(nic)?.DnsAddresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            _lag = new LagDiagnoser(gateway.Length > 0 ? gateway : null, dns?.ToString(), nic?.Name, _analyzer);
            _lag.Start();
            _lagButton.Text = "停止诊断";
            _message = "卡顿诊断进行中…";
        }

        // 停止并释放，保留最后一份报告
        private void StopLag()
        {
            _lagReport = _lag.BuildReport();
            _lag.Dispose();
            _lag = null;
            _lagButton.Text = "卡顿诊断";
            _message = "卡顿诊断已结束：" + _lagReport.Verdict;
            ShowLagReport();
        }

        private void FinishTimedLag()
        {
            if (_lag != null) StopLag();
            if (!string.IsNullOrEmpty(_lagResult))
            {
                try { File.WriteAllText(_lagResult, _lagBox.Text, new UTF8Encoding(true)); }
                catch (Exception ex) { _message = "写入 " + _lagResult + " 失败：" + ex.Message; }
            }
            RefreshView(false);
            JobDone();
        }

        private void ShowLagReport()
        {
            var report = _lagReport;
            if (report == null) return;
            _lagVerdict.Text = "结论：" + report.Verdict;
            _lagVerdict.ForeColor = report.Findings.Count > 0 ? Theme.SeverityColor(report.Findings[0].Severity) : Theme.Success;
            SetRows(_lagFindings, report.Findings.Select(f => new[] { f.Display, f.Evidence, f.Suggestion }).ToList(), i => report.Findings[i].Severity);
            _lagBox.Text = report.ToText();
        }

        // ------------------------------------------------------------------
        // 刷新：只刷当前可见的标签页
        // ------------------------------------------------------------------

        // 每秒一次；只有实时抓包时才推进分析器的速率统计（演示数据的速率由 SetSimulatedRate 给出）
        private void OnTimer()
        {
            if (_capture != null)
            {
                _analyzer.Tick(DateTime.Now);
                DrainIncoming();
                var log = _captureLog;
                if (log != null)
                {
                    _captureLog = null;
                    _message = log;
                }
            }
            while (_discovered.TryDequeue(out var round)) ApplyDiscovery(round);
            RefreshView(false);
        }

        private void RefreshView(bool tabChanged)
        {
            var snap = _analyzer.Snapshot();
            switch (_tabs.SelectedIndex)
            {
                case 0:
                    _stats.Update(snap, _analyzer.Timeline);
                    break;
                case 1:
                    _packetList.VirtualListSize = Math.Min(_packets.Count, MaxPackets);
                    _packetList.Invalidate();
                    break;
                case 2:
                    SetRows(_hostList, snap.Hosts.Select(h => new[]
                    {
                        h.Ip, h.HostName, h.Mac, h.Vendor, h.OsGuess, h.Role, h.Packets.ToString("N0"), FormatBytes(h.Bytes),
                        h.Risk.ToString(), string.Join("；", h.Notes)
                    }).ToList(), null);
                    break;
                case 3:
                    SetRows(_conversationList, snap.Conversations.Select(c => new[]
                    {
                        c.Display, c.Service, c.Packets.ToString("N0"), FormatBytes(c.Bytes), c.RttText,
                        c.DataPackets > 0 ? c.RetransRate.ToString("N1") + "%" : "-", c.TcpState
                    }).ToList(), null);
                    break;
                case 4:
                    _shownAnomalies = snap.Anomalies;
                    SetRows(_anomalyList, snap.Anomalies.Select(a => new[]
                    {
                        Theme.SeverityText(a.Severity), a.Title, a.Subject, a.Count.ToString(), a.LastSeen.ToString("HH:mm:ss")
                    }).ToList(), i => snap.Anomalies[i].Severity);
                    ShowAnomalyDetail();
                    break;
                case 5:
                    if (_lag != null) _lagReport = _lag.BuildReport();
                    if (_lag != null || tabChanged) ShowLagReport();
                    break;
                case 6:
                    if (tabChanged) _reportBox.Text = BuildReport();
                    break;
            }
            var status = "来源：" + _source + "    数据包：" + snap.TotalPackets.ToString("N0");
            if (_capture != null) status += "    已接收：" + _capture.Received.ToString("N0") + "    丢弃：" + _capture.Dropped.ToString("N0");
            if (_message.Length > 0) status += "    " + _message;
            _status.Text = status;
        }

        // 就地更新列表行：文字不变的格子不动，选中项与滚动位置得以保留。
        // severity 不为空时按级别上色：级别格用实色，整行用柔和底色。
        private static void SetRows(ListView list, List<string[]> rows, Func<int, Severity> severity)
        {
            list.BeginUpdate();
            while (list.Items.Count > rows.Count) list.Items.RemoveAt(list.Items.Count - 1);
            for (int i = 0; i < rows.Count; i++)
            {
                ListViewItem item;
                if (i < list.Items.Count)
                {
                    item = list.Items[i];
                    for (int c = 0; c < rows[i].Length; c++)
                    {
                        if (item.SubItems[c].Text != rows[i][c]) item.SubItems[c].Text = rows[i][c];
                    }
                }
                else
                {
                    item = new ListViewItem(rows[i]);
                    list.Items.Add(item);
                }
                if (severity != null)
                {
                    var sev = severity(i);
                    item.UseItemStyleForSubItems = false;
                    foreach (ListViewItem.ListViewSubItem sub in item.SubItems) sub.BackColor = Theme.SeveritySoft(sev);
                    item.SubItems[0].BackColor = Theme.SeverityColor(sev);
                    item.SubItems[0].ForeColor = Color.White;
                }
            }
            list.EndUpdate();
        }

        private static ListViewItem PacketItem(PacketRecord p)
        {
            return new ListViewItem(new[] { p.Time.ToString("HH:mm:ss.fff"), p.SrcText, p.DstText, p.ProtoText, p.Length.ToString(), p.Info });
        }

        private void ShowAnomalyDetail()
        {
            // 未选中时显示最严重的第一条
            var index = _anomalyList.SelectedIndices.Count > 0 ? _anomalyList.SelectedIndices[0] : 0;
            var text = "暂无异常。";
            if (index < _shownAnomalies.Count)
            {
                var a = _shownAnomalies[index];
                text = "【" + Theme.SeverityText(a.Severity) + "】" + a.Title + Environment.NewLine + Environment.NewLine +
                       "说明：" + a.Detail + Environment.NewLine + Environment.NewLine +
                       "建议：" + a.Suggestion + Environment.NewLine + Environment.NewLine +
                       "证据：" + a.Evidence;
            }
            if (_anomalyDetail.Text != text) _anomalyDetail.Text = text;
        }

        private static string FormatBytes(long bytes)
        {
            if (bytes >= 1024 * 1024) return (bytes / 1024.0 / 1024.0).ToString("N1") + " MB";
            if (bytes >= 1024) return (bytes / 1024.0).ToString("N1") + " KB";
            return bytes + " B";
        }

        // ------------------------------------------------------------------
        // 报告
        // ------------------------------------------------------------------

        private string BuildReport()
        {
            return ReportBuilder.Build(_analyzer, _live ? _captureInterface : "-", _source, _live);
        }

        private void SaveReport()
        {
            var text = BuildReport();
            _reportBox.Text = text;
            try
            {
                var path = ReportBuilder.Save(text, Environment.ExpandEnvironmentVariables(AppInfo.LogDirectory));
                _message = "报告已保存：" + path;
            }
            catch (Exception ex)
            {
                _message = "报告保存失败：" + ex.Message;
                MessageBox.Show(this, _message, AppInfo.Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            RefreshView(false);
        }

        // ------------------------------------------------------------------
        // 自动化：截图与自动关闭
        // ------------------------------------------------------------------

        // 用 CopyFromScreen 拍窗口所在的屏幕区域（Mono 的 DrawToBitmap 不画子控件）
        private void TakeShot()
        {
            try
            {
                RefreshView(false);
                Update();
                // 取客户区：没有窗口管理器时（Xvfb）窗口没有标题栏和边框，Bounds 会多出一圈屏幕外的黑边
                var rect = Rectangle.Intersect(RectangleToScreen(ClientRectangle), Screen.FromControl(this).Bounds);
                using (var bmp = new Bitmap(rect.Width, rect.Height))
                {
                    using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(rect.Location, Point.Empty, rect.Size);
                    bmp.Save(_shotFile, ImageFormat.Png);
                }
                _message = "截图已保存：" + _shotFile;
            }
            catch (Exception ex)
            {
                _message = "截图失败：" + ex.Message;
            }
            JobDone();
        }

        private void JobDone()
        {
            _pendingJobs--;
            if (_pendingJobs == 0 && !_hold) Close();
        }

        // 界面线程上延时执行一次
        private static void After(int milliseconds, Action action)
        {
            var once = new Timer { Interval = Math.Max(1, milliseconds) };
            once.Tick += (s, e) => { once.Stop(); once.Dispose(); action(); };
            once.Start();
        }

        // ------------------------------------------------------------------
        // 控件工厂
        // ------------------------------------------------------------------

        private void AddTab(string title, Control content)
        {
            var page = new TabPage(title) { BackColor = Theme.Background, Padding = new Padding(8) };
            content.Dock = DockStyle.Fill;
            page.Controls.Add(content);
            _tabs.TabPages.Add(page);
        }

        private static Button MakeButton(string text, EventHandler click)
        {
            var button = new Button
            {
                Text = text, AutoSize = true, Height = 30, Padding = new Padding(10, 0, 10, 0), Margin = new Padding(0, 0, 8, 0),
                FlatStyle = FlatStyle.Flat, BackColor = Theme.Primary, ForeColor = Color.White, Font = Theme.UiFont(9), Cursor = Cursors.Hand
            };
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseOverBackColor = Theme.PrimaryHover;
            button.FlatAppearance.MouseDownBackColor = Theme.PrimaryPressed;
            button.Click += click;
            return button;
        }

        private static ListView MakeList(string[] columns, int[] widths)
        {
            var list = new ListView
            {
                View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false,
                BackColor = Theme.Card, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle, Font = Theme.UiFont(9)
            };
            for (int i = 0; i < columns.Length; i++) list.Columns.Add(columns[i], widths[i]);
            return list;
        }

        private static TextBox MakeTextBox(Font font)
        {
            return new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
                BackColor = Theme.Card, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle, Font = font
            };
        }
    }
}
