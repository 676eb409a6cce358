/*
 * Runs the host window that lets paired phones reach this PC, alongside a WinForms tray icon whose
 * menu queues each action onto the window's dispatcher. The constructor builds one shared
 * HostState and hands it to DesktopCommands, AgentService and LinkServer. It then subscribes to
 * state changes, a one-second dispatcher timer and Windows address-change events. Network choice
 * flows from LoadNetworksAsync or the picker into BindAsync, which restarts the server on the
 * chosen address and falls back to loopback when that fails. Settings handlers write through
 * HostState, mostly via SaveChange, and the exiting flag set by ExitAsync makes most paths return
 * early.
 */
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;
using WinForms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace MiviVel;

public partial class MainWindow : Window
{
    readonly HostState state;
    readonly DesktopCommands desktop;
    readonly AgentService agents;
    readonly LinkServer server;
    readonly WinForms.NotifyIcon tray;
    readonly WinForms.ToolStripItem pauseMenu;
    readonly System.Windows.Threading.DispatcherTimer timer;
    /// <summary>
    /// networkUpdating marks a scan or bind in progress, so Tick skips rescans and NetworkChanged
    /// ignores selection changes made by code. syncingAccess is true only while RefreshState writes
    /// the permission checkboxes. lowBattery and lowDisk hold the previous health result, so an
    /// event is recorded only on the transition into the low state.
    /// </summary>
    bool networkUpdating, syncingAccess, exiting, lowBattery, lowDisk;
    /// <summary>
    /// Tick-count deadline for the debounced rescan; zero means nothing is pending. It is written
    /// with Interlocked because the address-change event can arrive off the UI thread.
    /// </summary>
    long networkChangeDue;
    /// <summary>
    /// Tick-count time of the next periodic rescan; it starts at zero, so the first tick may scan
    /// at once.
    /// </summary>
    long nextNetworkScan;
    /// <summary>
    /// Wall-clock time of the next battery and disk check; the default value makes the first tick
    /// run it.
    /// </summary>
    DateTimeOffset nextHealth;

    public MainWindow()
    {
        InitializeComponent();
        var work = SystemParameters.WorkArea;
        // Shrinks the XAML minimums and size to fit the work area with a 32-pixel margin, but
        // keeps the minimums at least 580 by 360. For example, a MinWidth of 900 on an 800-wide
        // area becomes max(580, 768) = 768; on a 600-wide area it becomes 580.
        MinWidth = Math.Min(MinWidth, Math.Max(580, work.Width - 32));
        MinHeight = Math.Min(MinHeight, Math.Max(360, work.Height - 32));
        Width = Math.Min(Width, work.Width - 32);
        Height = Math.Min(Height, work.Height - 32);
        // The order matters: every service takes the state, AgentService and LinkServer take
        // DesktopCommands, and LinkServer also takes AgentService.
        state = new HostState();
        desktop = new DesktopCommands(state, Dispatcher);
        agents = new AgentService(state, desktop, Dispatcher);
        server = new LinkServer(state, desktop, agents);
        // Uses the executable's own icon, falling back to the generic application icon when none
        // can be extracted.
        tray = new WinForms.NotifyIcon
        {
            Icon = Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? Drawing.SystemIcons.Application,
            Visible = true,
            Text = "MiviVel",
            ContextMenuStrip = new WinForms.ContextMenuStrip()
        };
        // BeginInvoke queues each menu action onto the WPF dispatcher instead of running it inside
        // the WinForms menu callback.
        tray.ContextMenuStrip.Items.Add("MiviVel'i aç", null, (_, _) => Dispatcher.BeginInvoke(ShowHost));
        tray.ContextMenuStrip.Items.Add("Güç sayacını iptal et", null, (_, _) => Dispatcher.BeginInvoke(() => ShowToast("MiviVel", desktop.CancelPower())));
        // The item is kept so RefreshConnectionState can switch its text between pause and resume.
        pauseMenu = tray.ContextMenuStrip.Items.Add("Telefon erişimini duraklat", null, (_, _) => Dispatcher.BeginInvoke(SetPause));
        tray.ContextMenuStrip.Items.Add("Uygulamadan çık", null, (_, _) => Dispatcher.BeginInvoke(ExitAsync));
        tray.DoubleClick += (_, _) => Dispatcher.BeginInvoke(ShowHost);
        desktop.Toast = ShowToast;
        // The camera dialog must run on the dispatcher. Unwrap flattens the nested task, so a
        // caller on any thread awaits the user's answer itself.
        desktop.CameraConsent = (phone, token) => Dispatcher.InvokeAsync(() => HostDialogs.CameraAsync(phone, token)).Task.Unwrap();
        // The setup dialog goes through the same local-approval wrapper that the window's own
        // confirmations use.
        agents.PresentSetup = (offer, install, cancellation) => desktop.WithLocalApprovalAsync(() => HostDialogs.SetupAsync(offer, install, cancellation));
        // Changed may be raised from any thread, so the refresh is queued at Background priority,
        // behind input and rendering.
        state.Changed += () => Dispatcher.BeginInvoke(RefreshState,
            System.Windows.Threading.DispatcherPriority.Background);
        // Drives Tick once per second for debounced rescans, invite expiry and health checks.
        timer = new System.Windows.Threading.DispatcherTimer(TimeSpan.FromSeconds(1),
            System.Windows.Threading.DispatcherPriority.Background, (_, _) => Tick(), Dispatcher);
        timer.Start();
        VersionLabel.Text = "v" + LinkServer.Version + "  ·  Türkçe";
        // Unsubscribed in ExitAsync so no rescans are scheduled after shutdown starts.
        NetworkChange.NetworkAddressChanged += NetworkAddressChanged;
        StartupAccess.IsChecked = LinkNetwork.StartsWithWindows;
        SelectPage("connect");
        RefreshState();
    }

    /// <summary>
    /// Async void entry point called after construction. When started in the tray the window stays
    /// hidden but networks still load. The ready event is recorded only when a listener actually
    /// started.
    /// </summary>
    public async void Begin(bool inTray)
    {
        if (!inTray) ShowHost();
        await LoadNetworksAsync();
        if (!exiting && server.Network is not null)
            SaveChange(() => state.AddEvent("system", "PC bağlantıya hazır", "MiviVel Windows'ta çalışıyor.", null));
    }

    /// <summary>
    /// Does nothing once exiting, so tray actions queued during shutdown cannot reopen the window.
    /// </summary>
    public void ShowHost()
    {
        if (exiting) return;
        Show();
        // The lists are skipped while the window is hidden, so they are rebuilt once it shows.
        RefreshState();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// The clicked element's Tag must be one of the four page names in SelectPage; any other value
    /// collapses every page.
    /// </summary>
    void Navigate(object sender, RoutedEventArgs e) => SelectPage((string)((FrameworkElement)sender).Tag);

    void SelectPage(string page)
    {
        // Exactly one panel becomes visible, and its nav button gets the accent colours while the
        // others get the raised ones.
        foreach (var (name, panel, button) in new[]
                 { ("connect", ConnectPage, ConnectNav), ("access", AccessPage, AccessNav), ("agent", AgentPage, AgentNav), ("history", HistoryPage, HistoryNav) })
        {
            panel.Visibility = name == page ? Visibility.Visible : Visibility.Collapsed;
            button.Background = (Brush)FindResource(name == page ? "Accent" : "Raised");
            button.Foreground = (Brush)FindResource(name == page ? "Dark" : "Ink");
        }
        ContentScroll.ScrollToTop();
        RefreshState();
    }

    /// <summary>
    /// Rescans adapters, chooses the network to serve on and rebinds when needed. It is called from
    /// Begin, from Tick and with force from the refresh button. A forced call rebinds even when the
    /// selection is unchanged. It returns at once while another update runs or the app is exiting.
    /// </summary>
    async Task LoadNetworksAsync(bool force = false)
    {
        if (networkUpdating || exiting) return;
        if (!force && NetworkPicker.IsDropDownOpen)
        {
            // Keep reading Windows addresses without replacing the list under the mouse.
            // The picker refreshes a few seconds after it closes.
            nextNetworkScan = Environment.TickCount64 + 3000;
            return;
        }
        // Because this flag is set, the SelectionChanged raised by assigning ItemsSource or
        // SelectedItem below is ignored by NetworkChanged rather than saved as a user choice.
        networkUpdating = true;
        NetworkPicker.IsEnabled = false;
        // Pushes the periodic rescan 15 seconds ahead; Tick compares against it.
        nextNetworkScan = Environment.TickCount64 + 15_000;
        try
        {
            // Adapter enumeration runs on the thread pool to keep the UI responsive.
            var available = await Task.Run(LinkNetwork.Available);
            if (exiting) return;
            var saved = state.Snapshot;
            var automatic = LinkNetwork.UsesAutomatic(saved);
            var sameIdentity = available.Where(item => item.Id == saved.Network).ToArray();
            // A named network is matched first by its saved address, then by the address the
            // server already uses, then by any entry with the same identity. If that network's
            // address has changed, the first two lookups miss and the third picks its new address.
            // If the network is absent, loopback is used.
            var selected = automatic
                ? LinkNetwork.SelectAutomatic(available)
                : sameIdentity.FirstOrDefault(item => item.Address.ToString() == saved.NetworkAddress) ??
                  sameIdentity.FirstOrDefault(item => item.Address.Equals(server.Network?.Address)) ??
                  sameIdentity.FirstOrDefault() ??
                  LinkNetwork.Loopback;
            // The list is replaced only when its contents differ by LinkNetwork equality, so an
            // unchanged list keeps its current selection.
            if (NetworkPicker.ItemsSource is not IEnumerable<LinkNetwork> previous ||
                !previous.SequenceEqual(available))
            {
                NetworkPicker.ItemsSource = available;
            }
            // In automatic mode the picker keeps showing the Automatic entry while the server
            // binds the resolved network.
            var displayedSelection = automatic ? LinkNetwork.Automatic : selected;
            if (!Equals(NetworkPicker.SelectedItem, displayedSelection))
                NetworkPicker.SelectedItem = displayedSelection;
            // Stores the Automatic identity when automatic mode was detected but a different
            // identity was saved.
            if (automatic && saved.Network != LinkNetwork.Automatic.Id)
                state.SetNetwork(LinkNetwork.Automatic);
            // Rebinding restarts the listener, so it happens only when forced or when the resolved
            // network differs from the one being served.
            if (force || server.Network != selected) await BindAsync(selected);
            if (exiting) return;
            // A named but unavailable network stays selected. Keep the verified loopback listener instead of
            // exposing the PC over a different network the user did not choose.
            if (!automatic && selected.Id != state.Snapshot.Network && server.Network is not null)
                Footer.Text = "Kayıtlı ağ bekleniyor. Kullanılabilir olunca PC yeniden bağlanacak.";
        }
        catch (Exception)
        {
            if (exiting) return;
            // On any failure the picker is reduced to loopback alone, and loopback is bound unless
            // it is already active.
            NetworkPicker.ItemsSource = new[] { LinkNetwork.Loopback };
            NetworkPicker.SelectedItem = LinkNetwork.Loopback;
            if (server.Network != LinkNetwork.Loopback) await BindAsync(LinkNetwork.Loopback);
            if (server.Network is not null)
                Footer.Text = "Windows ağları okunamadı. PC içi bağlantı kullanılabilir.";
        }
        finally
        {
            // Runs on every exit path, including the early returns, so the picker cannot stay
            // disabled.
            NetworkPicker.IsEnabled = true;
            networkUpdating = false;
            if (!exiting) RefreshConnectionState();
        }
    }

    /// <summary>
    /// Restarts the server on one network and updates the status, hint and footer. The pending
    /// invite is invalidated first because CreateInvite embeds the current network's address in the
    /// payload, so a code made before the rebind would point at the old address.
    /// </summary>
    async Task BindAsync(LinkNetwork network)
    {
        if (exiting) return;
        state.InvalidateInvite();
        HideInvite();
        InviteButton.IsEnabled = false;
        Firewall.IsEnabled = false;
        TopStatus.Text = "Bağlanıyor";
        try
        {
            await server.StartAsync(network);
            if (exiting) return;
            TopStatus.Text = "●  Bağlantı hazır";
            NetworkHint.Text = network.Id == LinkNetwork.Loopback.Id
                ? "Bu seçenek yalnızca PC içinden veya ADB üzerinden bağlanır. Kablosuz erişim için Otomatik · Yerel sunucu seç ya da Tailscale'i bağla."
                : network.Tailnet
                    ? "İki cihazda aynı Tailscale ağına katıl. Telefonda mobil veri üzerinden de bu PC'ye ulaşabilirsin."
                    : "Yerel sunucu açık. Telefonu aynı Wi-Fi ağına bağla ve QR kodunu bir kez okut. Cihaz kaydı telefonda kalır. Windows engelliyorsa seçili ağ için güvenlik duvarı izni ekle.";
            // A firewall rule is only offered for non-loopback networks.
            Firewall.IsEnabled = network.Id != LinkNetwork.Loopback.Id;
            InviteButton.IsEnabled = true;
            Footer.Text = $"{Environment.MachineName}  ·  {network.Address}:{LinkServer.Port}  ·  Sabitlenmiş TLS";
            // On first use, with no paired phone and a reachable network, a QR code is shown
            // immediately.
            if (network.Id != LinkNetwork.Loopback.Id && state.Snapshot.Phones.Length == 0)
                CreateInvite(this, new RoutedEventArgs());
        }
        catch (Exception exception)
        {
            if (exiting) return;
            TopStatus.Text = "Bağlantı kapalı";
            // Only the base exception's type name is shown, not its message.
            Footer.Text = $"Bağlantı başlatılamadı ({exception.GetBaseException().GetType().Name}). Ağ adresini ve 48172 numaralı bağlantı noktasını kontrol et.";
            // A failed optional network must not leave the PC unreachable.
            if (network.Id != LinkNetwork.Loopback.Id && !exiting)
            {
                // If the loopback fallback also fails, its exception is discarded and the earlier
                // failure text stays in the footer.
                try
                {
                    await server.StartAsync(LinkNetwork.Loopback);
                    Footer.Text = "Seçilen ağda dinleyici açılamadı. PC içi bağlantı kullanılabilir.";
                }
                catch (Exception)
                {
                }
            }
        }
    }

    /// <summary>
    /// Handles a selection made by the user. Automatic is resolved against the entries currently
    /// listed, but the Automatic entry itself is saved, so later scans keep choosing automatically.
    /// If saving fails, the bind is skipped; BindAsync handles its own errors.
    /// </summary>
    async void NetworkChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (networkUpdating || NetworkPicker.SelectedItem is not LinkNetwork network) return;
        networkUpdating = true;
        NetworkPicker.IsEnabled = false;
        try
        {
            var resolved = network.Id == LinkNetwork.Automatic.Id
                ? LinkNetwork.SelectAutomatic((IEnumerable<LinkNetwork>)NetworkPicker.ItemsSource)
                : network;
            state.SetNetwork(network);
            await BindAsync(resolved);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Footer.Text = "Ağ seçimi kaydedilemedi. Disk alanını ve klasör erişimini kontrol et.";
        }
        finally
        {
            NetworkPicker.IsEnabled = true;
            networkUpdating = false;
            if (!exiting) RefreshConnectionState();
        }
    }

    /// <summary>
    /// Passes force so the listener restarts even when the selection is unchanged.
    /// </summary>
    async void RefreshNetworks(object sender, RoutedEventArgs e) => await LoadNetworksAsync(true);

    /// <summary>
    /// Builds a plain-text report from one server diagnostics snapshot. Uptimes are converted from
    /// seconds and shown with TimeSpan's general short format.
    /// </summary>
    void ShowDiagnostics(object sender, RoutedEventArgs e)
    {
        var diagnostics = server.Diagnostics();
        var network = diagnostics.Network;
        HostDialogs.Diagnostics(
            $"MiviVel {diagnostics.Version}\nPC: {diagnostics.Pc}\n" +
            $"Uygulama açık: {TimeSpan.FromSeconds(diagnostics.AppUptimeSeconds):g}\n" +
            $"Windows açık: {TimeSpan.FromSeconds(diagnostics.PcUptimeSeconds):g}\n" +
            $"Erişim: {(diagnostics.Paused ? "Duraklatıldı" : "Açık")}\nKayıtlı telefon: {diagnostics.Phones}\n\n" +
            (network is null ? "Sunucu kapalı.\n" :
                $"Ağ: {network.Label} ({network.Mode})\nAdres: {network.Address}:{network.Port}\nAlt ağ: {network.Subnet}\n" +
                $"Yerel cihaz bulma: {(network.Discovery ? "Açık · UDP 48173" : "Kapalı / bu bağlantıda kullanılmıyor")}\n") +
            "\nTLS: PC sertifikası telefonda doğrulanır.\n" +
            $"İzinler: Fare {OnOff(diagnostics.Access.Desktop)}, ekran {OnOff(diagnostics.Access.Screen)}, kamera {OnOff(diagnostics.Access.Camera)}, " +
            $"pano {OnOff(diagnostics.Access.Clipboard)}, güç {OnOff(diagnostics.Access.Power)}, agent {OnOff(diagnostics.Access.Agent)}\n\n" +
            "Telefon bağlanmıyorsa aynı ağı, Windows güvenlik duvarını ve uygulamanın açık olduğunu kontrol et.\n" +
            "Bu rapor eşleştirme sırrı veya erişim anahtarı içermez.");
    }

    /// <summary>
    /// Each event pushes the deadline 1.5 seconds past the latest event. Events at t and t+1 s give
    /// a deadline of t+2.5 s, so Tick rescans once after the burst settles.
    /// </summary>
    void NetworkAddressChanged(object? sender, EventArgs e)
    {
        // Adapters often emit several events while restarting. Collapse them into one UI refresh.
        Interlocked.Exchange(ref networkChangeDue, Environment.TickCount64 + 1500);
    }

    /// <summary>
    /// Captures the network at click time. The button is re-enabled from the network current after
    /// the await, which may have changed meanwhile.
    /// </summary>
    async void AllowFirewall(object sender, RoutedEventArgs e)
    {
        if (server.Network is not { } network) return;
        Firewall.IsEnabled = false;
        try
        {
            Footer.Text = await LinkNetwork.ConfigureFirewallAsync(network)
                ? "Seçili ağ için Windows Güvenlik Duvarı kuralı eklendi."
                : "Windows kuralı ekleyemedi. Yönetici onayını kontrol et.";
        }
        catch (Exception)
        {
            Footer.Text = "Güvenlik duvarı kuralı eklenmedi.";
        }
        finally
        {
            Firewall.IsEnabled = server.Network?.Id != LinkNetwork.Loopback.Id;
        }
    }

    /// <summary>
    /// No code is created while access is paused or no listener runs. The payload is built from the
    /// served address, then rendered as a PNG QR at ECC level M, six pixels per module, with a
    /// quiet zone.
    /// </summary>
    void CreateInvite(object sender, RoutedEventArgs e)
    {
        if (server.Network is not { } network || state.Snapshot.Paused) return;
        var (payload, _) = state.CreateInvite(network.Address);
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
        using var png = new PngByteQRCode(data);
        using var stream = new MemoryStream(png.GetGraphic(6, drawQuietZones: true));
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes the bitmap during EndInit, so the memory stream can be disposed when the
        // method returns.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        InviteQr.Source = image;
        InviteQr.Visibility = InviteText.Visibility = Visibility.Visible;
        InviteText.Text = payload;
        CopyInviteButton.IsEnabled = true;
        InviteHint.Text = "QR’ı telefondan bir kez okut. PC kalıcı kaydedilir. Bu ekleme kodu 2 dakika geçerlidir.";
        // Loaded priority runs after layout has made the QR visible. The checks are repeated
        // because the invite may have expired or the window closed in between.
        Dispatcher.BeginInvoke(() => { if (!exiting && IsVisible && state.InviteActive) InviteQr.BringIntoView(); },
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Copies only while the invite is still active. Clipboard failures when another process holds
    /// it surface as ExternalException.
    /// </summary>
    void CopyInvite(object sender, RoutedEventArgs e)
    {
        if (!state.InviteActive) return;
        try
        {
            System.Windows.Clipboard.SetText(InviteText.Text);
            Footer.Text = "Tek kullanımlık kod panoya kopyalandı.";
        }
        catch (ExternalException)
        {
            Footer.Text = "Pano şu anda meşgul.";
        }
    }

    /// <summary>
    /// Clears the clipboard only when it still holds this exact code, so anything the user copied
    /// later is kept. It then resets the invite area to its empty state.
    /// </summary>
    void HideInvite()
    {
        if (InviteText.Text.Length > 0)
        {
            try
            {
                if (System.Windows.Clipboard.GetText() == InviteText.Text) System.Windows.Clipboard.Clear();
            }
            catch (ExternalException)
            {
                // There is no safe cleanup operation if another process already owns the clipboard.
            }
        }
        InviteQr.Visibility = InviteText.Visibility = Visibility.Collapsed;
        InviteQr.Source = null;
        InviteText.Text = "";
        CopyInviteButton.IsEnabled = false;
        InviteHint.Text = "Kod 2 dakika ve tek eşleşme için geçerlidir.";
    }

    /// <summary>
    /// Runs on every state change, page switch and window show. It hides an expired invite, syncs
    /// the checkboxes and agent text, and rebuilds only the visible page's lists.
    /// </summary>
    void RefreshState()
    {
        if (exiting) return;
        if (InviteText.Text.Length > 0 && !state.InviteActive) HideInvite();
        var current = state.Snapshot;
        if (InviteText.Text.Length == 0 && current.Phones.Length != 0)
            InviteHint.Text = "Kayıtlı telefonlar yeniden QR okutmaz. Başka bir telefon eklemek için yeni kod oluştur.";
        RefreshConnectionState();
        // While this flag is set, SaveAccess returns at once, so these assignments are not written
        // back to the state.
        syncingAccess = true;
        try
        {
            DesktopAccess.IsChecked = current.Access.Desktop;
            ScreenAccess.IsChecked = current.Access.Screen;
            CameraAccess.IsChecked = current.Access.Camera;
            ClipboardAccess.IsChecked = current.Access.Clipboard;
            PowerAccess.IsChecked = current.Access.Power;
            AgentAccess.IsChecked = current.Access.Agent;
        }
        finally { syncingAccess = false; }
        AgentTitle.Text = current.Agent?.Name ?? "Etkin profil yok";
        AgentDetail.Text = current.Agent is null
            ? "Yerel model veya HTTPS API profili eklenebilir."
            : current.Agent.Model + "  ·  " + (current.Agent.Kind == "local" ? "Yerel Ollama" : current.Agent.Endpoint);
        RemoveAgentButton.IsEnabled = current.Agent is not null;
        RuntimeDetail.Text = current.Runtime is null
            ? "Ollama standart kurulumdan veya kullanıcı PATH kaydından bulunur."
            : "Program · " + current.Runtime.Executable + "\nModeller · " + (current.Runtime.ModelsDirectory ?? "Ollama'nın mevcut klasörü");

        // Only the visible page's lists are rebuilt. SelectPage and ShowHost call RefreshState, so
        // switching pages or reopening the window renders the page.
        if (ConnectPage.IsVisible)
        {
            // The phone list is rebuilt from scratch. Each row's button captures its own phone and
            // revokes it only after a confirmed local approval.
            PhoneList.Children.Clear();
            if (current.Phones.Length == 0)
                PhoneList.Children.Add(Secondary("Eşleşen telefon yok."));
            foreach (var phone in current.Phones)
            {
                var row = new System.Windows.Controls.DockPanel { Margin = new Thickness(0, 0, 0, 7) };
                var remove = new System.Windows.Controls.Button { Content = "Erişimi kaldır", Tag = phone.Id, Margin = new Thickness(8, 0, 0, 0) };
                remove.Click += async (_, _) =>
                {
                    if (await desktop.WithLocalApprovalAsync(() => Task.FromResult(
                        System.Windows.MessageBox.Show(this, $"{phone.Name} için PC erişimi kaldırılsın mı?",
                            "Telefon erişimi", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)))
                    {
                        SaveChange(() => state.Revoke(phone.Id));
                    }
                };
                System.Windows.Controls.DockPanel.SetDock(remove, System.Windows.Controls.Dock.Right);
                row.Children.Add(remove);
                row.Children.Add(new System.Windows.Controls.TextBlock { Text = phone.Name, VerticalAlignment = VerticalAlignment.Center });
                PhoneList.Children.Add(row);
            }
        }
        if (HistoryPage.IsVisible)
        {
            HistoryList.Children.Clear();
            // Shows the latest 40 events, newest first. With 55 events, the 16th through the 55th
            // are shown, starting with the 55th.
            foreach (var item in current.Events.TakeLast(40).Reverse())
            {
                var panel = new System.Windows.Controls.StackPanel();
                panel.Children.Add(new System.Windows.Controls.TextBlock { Text = item.Title, FontSize = 16, FontWeight = FontWeights.SemiBold });
                panel.Children.Add(Secondary($"{item.At.ToLocalTime():dd.MM HH:mm}  ·  {item.Text}"));
                HistoryList.Children.Add(new System.Windows.Controls.Border { Style = (Style)FindResource("Card"), Child = panel });
            }
            // The empty text appears only when there are no events at all.
            if (current.Events.Length == 0) HistoryList.Children.Add(Secondary("Henüz hareket yok."));
        }
        // Called after every refresh so agent work is cancelled when the new snapshot no longer
        // permits it.
        agents.CancelRevoked();
    }

    /// <summary>
    /// The local server shadows the field and holds the network being served. waitingForNetwork is
    /// true when loopback is served as a fallback while the saved or shown choice is another
    /// network. The status text checks pause first, then updating, then a stopped server, then
    /// waiting.
    /// </summary>
    void RefreshConnectionState()
    {
        var current = state.Snapshot;
        var server = this.server.Network;
        var waitingForNetwork = server?.Id == LinkNetwork.Loopback.Id && (current.Network != LinkNetwork.Loopback.Id ||
                                NetworkPicker.SelectedItem is LinkNetwork selected && selected.Id != LinkNetwork.Loopback.Id);
        TopStatus.Text = current.Paused ? "■  Erişim duraklatıldı" : networkUpdating ? "Bağlanıyor" :
            server is null ? "Sunucu kapalı" : waitingForNetwork ? "Yerel ağ bekleniyor" : "●  Yerel sunucu açık";
        ServerAddress.Text = server is null ? "Sunucu başlatılamadı."
            : server.Id == LinkNetwork.Loopback.Id
                ? (waitingForNetwork ? "Kablosuz ağ bekleniyor. PC ve telefonu aynı ağa bağla." : "PC içi test sunucusu · 127.0.0.1:48172")
                : $"{server.Label} · {server.Address}:{LinkServer.Port} · Uygulama açıkken erişilebilir";
        InviteButton.IsEnabled = !current.Paused && server is not null && !networkUpdating;
        var pauseText = current.Paused ? "Telefon erişimini yeniden aç" : "Telefon erişimini duraklat";
        PauseAccess.Content = pauseText;
        pauseMenu.Text = pauseText;
    }

    void TogglePause(object sender, RoutedEventArgs e) => SetPause();

    /// <summary>
    /// Toggles pause. Pausing also cancels a pending power countdown, and agent work is rechecked
    /// in both directions. A disk failure in SetPaused skips the refresh and shows only the footer
    /// message.
    /// </summary>
    void SetPause()
    {
        try
        {
            var paused = !state.Snapshot.Paused;
            state.SetPaused(paused);
            if (paused) desktop.CancelPower();
            agents.CancelRevoked();
            RefreshState();
            Footer.Text = paused ? "Telefon erişimi duraklatıldı." : "Eşleşen telefonlar yeniden bağlanabilir.";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Footer.Text = "Erişim durumu diske kaydedilemedi.";
        }
    }

    System.Windows.Controls.TextBlock Secondary(string text) => new()
    { Text = text, Foreground = (Brush)FindResource("Muted") };

    /// <summary>
    /// The state field is still null while InitializeComponent runs, so checkbox events raised
    /// before the constructor assigns it are ignored. The six checkboxes are saved together as one
    /// Access value.
    /// </summary>
    void SaveAccess(object sender, RoutedEventArgs e)
    {
        if (syncingAccess || state is null) return;
        try
        {
            state.SetAccess(new Access(DesktopAccess.IsChecked == true, ScreenAccess.IsChecked == true, CameraAccess.IsChecked == true,
                ClipboardAccess.IsChecked == true, PowerAccess.IsChecked == true, AgentAccess.IsChecked == true));
            // Turning power access off also cancels any countdown already running.
            if (PowerAccess.IsChecked != true) desktop.CancelPower();
            agents.CancelRevoked();
            Footer.Text = "PC izinleri güncellendi.";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Footer.Text = "İzinler diske kaydedilemedi.";
            // Rebuilds the checkboxes from the stored state so they no longer show the unsaved
            // values.
            RefreshState();
        }
    }

    /// <summary>
    /// Reads the setting back after the attempt, so the checkbox shows what actually took effect,
    /// including after a failure.
    /// </summary>
    void SaveStartup(object sender, RoutedEventArgs e)
    {
        try
        {
            LinkNetwork.StartsWithWindows = StartupAccess.IsChecked == true;
        }
        catch (Exception)
        {
            Footer.Text = "Windows başlangıç ayarı değiştirilemedi.";
        }
        StartupAccess.IsChecked = LinkNetwork.StartsWithWindows;
    }

    /// <summary>
    /// The profile is cleared only after the user confirms through the local-approval wrapper.
    /// </summary>
    async void RemoveAgent(object sender, RoutedEventArgs e)
    {
        var confirm = await desktop.WithLocalApprovalAsync(() => Task.FromResult(
            System.Windows.MessageBox.Show(this, "Etkin agent profili kaldırılsın mı?", "MiviVel",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes));
        if (confirm) SaveChange(agents.ClearProfile);
    }

    /// <summary>
    /// The dialog receives the current runtime and uses agents.SetRuntime to save. The footer
    /// changes only when it reports a save.
    /// </summary>
    async void ConfigureRuntime(object sender, RoutedEventArgs e)
    {
        var saved = await desktop.WithLocalApprovalAsync(() =>
            HostDialogs.RuntimeAsync(state.Snapshot.Runtime, agents.SetRuntime));
        if (saved) Footer.Text = "Ollama ayarları kaydedildi. Yerel agent gerektiğinde başlatılabilir.";
    }

    /// <summary>
    /// The text is cleaned and limited to 240 characters. A notice needs at least one paired phone
    /// and is stored as a message event. The box is cleared only when saving succeeded.
    /// </summary>
    void SendNotice(object sender, RoutedEventArgs e)
    {
        var text = HostState.Clean(SendText.Text, 240);
        if (text.Length == 0) { Footer.Text = "Bildirim için bir metin yaz."; return; }
        if (state.Snapshot.Phones.Length == 0) { Footer.Text = "Önce bir telefon eşleştir."; return; }
        if (!SaveChange(() => state.AddEvent("message", "Windows'tan mesaj", text))) return;
        SendText.Clear();
        Footer.Text = "Bildirim gelen kutusuna eklendi.";
    }

    void CancelPower(object sender, RoutedEventArgs e) => Footer.Text = desktop.CancelPower();

    void ClearHistory(object sender, RoutedEventArgs e) => SaveChange(state.ClearEvents);

    /// <summary>
    /// Runs a state change and turns disk and access errors into a footer message and false. Other
    /// exceptions propagate. Nothing runs once exiting.
    /// </summary>
    bool SaveChange(Action change)
    {
        if (exiting) return false;
        try
        {
            change();
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Footer.Text = "Değişiklik kaydedilemedi. Disk alanını ve klasör erişimini kontrol et; yeniden deneyebilirsin.";
            return false;
        }
    }

    void OpenOllama(object sender, RoutedEventArgs e) => OpenHelp("https://ollama.com/download/windows");
    void OpenTailscale(object sender, RoutedEventArgs e) => OpenHelp("https://tailscale.com/download");
    /// <summary>
    /// Any failure to launch the browser is reduced to a footer message.
    /// </summary>
    void OpenHelp(string url)
    {
        try { DesktopCommands.Open(url); } catch (Exception) { Footer.Text = "Tarayıcı açılamadı."; }
    }

    /// <summary>
    /// Shows a tray balloon for 4.5 seconds; this is also the toast callback given to
    /// DesktopCommands.
    /// </summary>
    void ShowToast(string title, string text) =>
        tray.ShowBalloonTip(4500, title, text, WinForms.ToolTipIcon.Info);

    /// <summary>
    /// Once per second, rescans when the debounce deadline has passed or, for a non-loopback saved
    /// network, when the periodic scan is due. It then hides an expired invite, so the QR
    /// disappears within about a second. Every two minutes, when phones are paired, it records
    /// battery and disk warnings.
    /// </summary>
    void Tick()
    {
        var now = Environment.TickCount64;
        var changeDue = Volatile.Read(ref networkChangeDue);
        if (!networkUpdating && ((changeDue != 0 && now >= changeDue) ||
            (state.Snapshot.Network != LinkNetwork.Loopback.Id && now >= nextNetworkScan)))
        {
            if (changeDue != 0 && now >= changeDue)
                Interlocked.CompareExchange(ref networkChangeDue, 0, changeDue);
            _ = LoadNetworksAsync();
        }
        var inviteActive = state.InviteActive;
        if (InviteText.Text.Length > 0 && !inviteActive) HideInvite();
        if (DateTimeOffset.UtcNow < nextHealth) return;
        nextHealth = DateTimeOffset.UtcNow.AddMinutes(2);
        if (state.Snapshot.Phones.Length == 0) return;
        try
        {
            var battery = NativeDesktop.BatteryPercent();
            // A null reading never counts as low. Going from 25 to 18 records one event, staying
            // at 18 records none, and rising to 30 clears the flag so the next drop reports again.
            var lowPower = battery is <= 20;
            if (lowPower && !lowBattery) state.AddEvent("system", "PC pili düşük", $"Windows pili %{battery}.");
            lowBattery = lowPower;
            // Checks free space on the drive that holds the Windows system directory.
            var drive = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory)!);
            var lowSpace = drive.AvailableFreeSpace < 3L * 1024 * 1024 * 1024; // 3 GiB
            if (lowSpace && !lowDisk) state.AddEvent("system", "PC disk alanı düşük", "Sistem diskinde " + NativeDesktop.Bytes(drive.AvailableFreeSpace) + " boş alan var.");
            lowDisk = lowSpace;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Footer.Text = "Durum olayı kaydedilemedi. Disk alanını ve klasör erişimini kontrol et.";
        }
    }

    /// <summary>
    /// Closing the window hides it to the tray instead, unless ExitAsync has set exiting, in which
    /// case Shutdown may close it.
    /// </summary>
    void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (exiting) return;
        e.Cancel = true;
        // Hide the latest invite even if its QR was never viewed. Reopening after two minutes requires a new code.
        state.InvalidateInvite();
        HideInvite();
        Hide();
    }

    /// <summary>
    /// Sets exiting first so every guarded path stops, then unsubscribes, stops the timer, cancels
    /// power and stops agents before disposing the server. The finally block removes the tray icon,
    /// disposes the state and shuts the app down even when server disposal throws.
    /// </summary>
    async Task ExitAsync()
    {
        if (exiting) return;
        exiting = true;
        NetworkChange.NetworkAddressChanged -= NetworkAddressChanged;
        timer.Stop();
        desktop.CancelPower();
        agents.Stop();
        try
        {
            await server.DisposeAsync();
        }
        finally
        {
            tray.Visible = false;
            tray.Dispose();
            state.Dispose();
            System.Windows.Application.Current.Shutdown();
        }
    }

    /// <summary>
    /// Formats a permission flag for the diagnostics report.
    /// </summary>
    static string OnOff(bool value) => value ? "açık" : "kapalı";
}
