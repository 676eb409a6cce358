/*
 * Builds small, topmost WPF dialogs in code for the desktop host: a diagnostics report viewer, an
 * Ollama path editor, a timed camera consent prompt and an agent setup confirmation. Each public
 * method gets a window and content stack from Create, fills it with Body text and Button controls,
 * then shows and activates the window. The async methods turn the window's lifetime into a
 * Task<bool> through a TaskCompletionSource. An accepting action sets true before closing, and the
 * close path's later TrySetResult(false) then has no effect.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Microsoft.Win32;

namespace MiviVel;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class HostDialogs
{
    /// <summary>
    /// Returns right after showing the window and does not wait for it to close.
    /// </summary>
    public static void Diagnostics(string report)
    {
        var (window, stack) = Create("MiviVel · Bağlantı tanılama", "Bağlantı tanılama", "Bu PC’nin sunucu ve erişim durumunu incele. İstersen raporu kopyala.");
        stack.Children.Add(new TextBox
        {
            Text = report,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            MaxHeight = 420,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 0, 0, 12)
        });
        // Starts empty and is added below the buttons, so copy feedback appears under them.
        var detail = Body("");
        var actions = new WrapPanel();
        actions.Children.Add(Button("Raporu kopyala", true, () =>
        {
            try
            {
                // Clipboard.SetText can throw ExternalException when another process holds the
                // clipboard, so the error is reported in the window and the user can press the
                // button again.
                Clipboard.SetText(report);
                detail.Text = "Tanılama raporu kopyalandı.";
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                detail.Text = "Pano meşgul; yeniden deneyebilirsin.";
            }
        }));
        actions.Children.Add(Button("Kapat", false, window.Close));
        stack.Children.Add(actions);
        stack.Children.Add(detail);
        window.Show();
        window.Activate();
    }

    /// <summary>
    /// Resolves true only after save has run without throwing, either with validated paths or with
    /// null. Any other way of closing the window resolves false.
    /// </summary>
    public static async Task<bool> RuntimeAsync(LocalRuntime? configured, Action<LocalRuntime?> save)
    {
        var (window, stack) = Create("MiviVel · Ollama ayarları", "Yerel Ollama", "Ollama programını ve indirilmiş modellerin klasörünü seç. Bu ayarlar bir sonraki başlatmada kullanılır.");
        // RunContinuationsAsynchronously keeps the awaiting caller from resuming inline inside a
        // button or Closed handler.
        var result = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        stack.Children.Add(Body("Ollama programı"));
        var executable = new TextBox { Text = configured?.Executable ?? "", MinWidth = 350 };
        AutomationProperties.SetAutomationId(executable, "OllamaExePath");
        stack.Children.Add(executable);
        stack.Children.Add(Button("Program seç", false, () =>
        {
            var dialog = new OpenFileDialog
            {
                Title = "Ollama programını seç",
                Filter = "Ollama|ollama.exe",
                CheckFileExists = true
            };
            // ShowDialog returns bool?, so only an explicit confirmation replaces the text box
            // contents.
            if (dialog.ShowDialog(window) == true) executable.Text = dialog.FileName;
        }));
        stack.Children.Add(Body("Model klasörü (isteğe bağlı)"));
        var models = new TextBox { Text = configured?.ModelsDirectory ?? "", MinWidth = 350 };
        AutomationProperties.SetAutomationId(models, "OllamaModelsPath");
        stack.Children.Add(models);
        stack.Children.Add(Button("Model klasörü seç", false, () =>
        {
            var dialog = new OpenFolderDialog
            {
                Title = "Ollama model klasörünü seç",
                Multiselect = false
            };
            if (dialog.ShowDialog(window) == true) models.Text = dialog.FolderName;
        }));
        var detail = Body("Boş model klasörü alanı Ollama'nın mevcut klasör ayarını kullanır.");
        stack.Children.Add(detail);
        var actions = new WrapPanel();
        actions.Children.Add(Button("Kaydet", true, () =>
        {
            try
            {
                // Both paths are trimmed and validated before save sees them. On one of the four
                // caught exception types the window stays open: a LinkError shows its own message,
                // and the others show a generic one.
                save(AgentProviders.ValidateRuntime(executable.Text.Trim(), models.Text.Trim()));
                result.TrySetResult(true);
                window.Close();
            }
            catch (Exception exception) when (exception is LinkError or
                System.IO.IOException or
                ArgumentException or
                UnauthorizedAccessException)
            {
                detail.Text = exception is LinkError ? exception.Message : "Seçilen yollar kaydedilemedi.";
            }
        }));
        actions.Children.Add(Button("Otomatik bul", false, () =>
        {
            try
            {
                // Passes null instead of a validated runtime, with the same success and close
                // sequence as saving.
                save(null);
                result.TrySetResult(true);
                window.Close();
            }
            catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException)
            {
                detail.Text = "Ayar kaydedilemedi.";
            }
        }));
        actions.Children.Add(Button("Vazgeç", false, window.Close));
        stack.Children.Add(actions);
        // Fires after Save or Automatic closes the window too, but by then the result is already
        // true.
        window.Closed += (_, _) => result.TrySetResult(false);
        window.Show();
        window.Activate();
        return await result.Task;
    }

    public static async Task<bool> CameraAsync(string phone, CancellationToken cancellation)
    {
        // An already-cancelled request returns false before any window is created.
        if (cancellation.IsCancellationRequested) return false;
        NativeDesktop.RequireInteractiveDesktop();
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // Matches the 32 seconds stated in the prompt text; the caller's token can end it sooner.
        deadline.CancelAfter(TimeSpan.FromSeconds(32));
        var (window, stack) = Create("Kamera isteği", $"{phone} tek bir kamera fotoğrafı istiyor.", "Onay verdiğinde Windows kamerayı kısa süre açar ve kareyi eşleşen telefona gönderir. Bu istek 32 saniye geçerlidir.");
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var actions = new WrapPanel();
        actions.Children.Add(Button("Reddet", false, () => window.Close()));
        actions.Children.Add(Button("Tek fotoğraf çek", true, () =>
        {
            // A click that lands after the deadline has fired still closes the window but counts
            // as a refusal.
            if (!deadline.IsCancellationRequested) completion.TrySetResult(true);
            window.Close();
        }));
        stack.Children.Add(actions);
        window.Closed += (_, _) => completion.TrySetResult(false);
        // The timer callback can run off the UI thread, so the close is marshalled through the
        // dispatcher. IsVisible skips windows that are already closed. The registration is
        // disposed when the method returns.
        using var registration = deadline.Token.Register(() => window.Dispatcher.BeginInvoke(() =>
        {
            if (window.IsVisible) window.Close();
        }));
        window.Show();
        window.Activate();
        return await completion.Task;
    }

    /// <summary>
    /// install receives a status-text callback and a token tied to this dialog. The dialog resolves
    /// true only when install completes.
    /// </summary>
    public static async Task<bool> SetupAsync(SetupOffer offer, Func<Action<string>, CancellationToken, Task> install, CancellationToken cancellation)
    {
        if (cancellation.IsCancellationRequested) return false;
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        var (window, stack) = Create("MiviVel · Agent kurulumu", $"{offer.Name}  /  {offer.Model}", $"{offer.Phone} bu PC'de bir {(offer.Kind == "local" ? "Ollama modeli" : "HTTPS API profili")} kurmak istiyor.");
        if (offer.Kind != "local")
        {
            stack.Children.Add(Body(offer.Endpoint ?? ""));
            stack.Children.Add(Body("Onaydan sonra bu sağlayıcı agent isteklerini alabilir ve kullanımına göre ücret uygulayabilir."));
        }
        else
        {
            stack.Children.Add(Body("Ollama bu PC'de çalışıyorsa model otomatik hazırlanır. İlk kurulumda aşağıdaki düğmeden resmi Ollama yükleyicisini açıp Windows'ta kur."));
        }
        if (offer.HasInstructions) stack.Children.Add(Body("Telefon bu profile özel agent talimatları ekledi."));
        var status = Body("PC onayı bekleniyor.");
        status.Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("Accent");
        stack.Children.Add(status);
        // busy is true while install is running, and canClose lets the Closing handler allow a
        // close. Only Done sets canClose.
        var busy = false;
        var canClose = false;
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var actions = new WrapPanel();
        // Declared before assignment so the click lambda can disable and relabel its own button.
        Button confirm = null!;
        confirm = Button(offer.Kind == "local" ? "Kurulumu onayla" : "Profili onayla ve kaydet", true, async () =>
        {
            busy = true;
            confirm.IsEnabled = false;
            // Any exception thrown after cancellation was requested is treated as a cancel, not as
            // a failure.
            try { await install(message => status.Text = message, lifetime.Token); Done(true); }
            catch (Exception) when (lifetime.IsCancellationRequested) { Done(false); }
            catch (Exception exception)
            {
                // A failure leaves the dialog open with the confirm button relabelled for a retry.
                status.Text = exception is LinkError link ? link.Message : "Kurulum tamamlanamadı. Bağlantıyı kontrol edip tekrar dene.";
                confirm.Content = "Tekrar dene";
                confirm.IsEnabled = true;
            }
            finally { busy = false; }
        });
        actions.Children.Add(confirm);
        if (offer.Kind == "local") actions.Children.Add(Button("Ollama kurulumunu aç", false, () =>
        {
            try { DesktopCommands.Open("https://ollama.com/download/windows", ""); }
            catch (Exception) { status.Text = "Tarayıcı açılamadı. ollama.com/download/windows adresini aç."; }
        }));
        actions.Children.Add(Button("Kurulumu iptal et", false, () =>
        {
            // While install runs, this only signals the token and waits for install to stop. The
            // catch above then calls Done(false).
            lifetime.Cancel();
            if (!busy) Done(false);
            else status.Text = "Kurulum iptal ediliyor…";
        }));
        stack.Children.Add(actions);
        // Blocks title-bar or system close until Done has set canClose, and explains which buttons
        // to use instead.
        window.Closing += (_, e) =>
        {
            if (canClose) return;
            e.Cancel = true;
            status.Text = "Kurulum açık. Tamamla veya Kurulumu iptal et düğmesini kullan.";
        };
        // Closes an idle dialog when the caller's token or the cancel button fires. A busy install
        // is left to finish through its own catch.
        using var registration = lifetime.Token.Register(() => window.Dispatcher.BeginInvoke(() =>
        {
            if (!busy && !canClose) Done(false);
        }));
        // canClose is set before Close so the Closing handler lets it through, and the early
        // return makes repeated calls harmless.
        void Done(bool accepted)
        {
            if (canClose) return;
            canClose = true;
            window.Close();
            completion.TrySetResult(accepted);
        }
        window.Show();
        window.Activate();
        return await completion.Task;
    }

    private static (Window Window, StackPanel Stack) Create(string title, string headline, string description)
    {
        // The height follows the content but is capped at 32 pixels below the work area. Taller
        // content scrolls inside the ScrollViewer below.
        var window = new Window { Title = title, Width = 545, MaxHeight = SystemParameters.WorkArea.Height - 32, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterScreen, Topmost = true };
        var stack = new StackPanel { Margin = new Thickness(23) };
        stack.Children.Add(new TextBlock { Text = headline, Style = (Style)Application.Current.FindResource("Title") });
        stack.Children.Add(Body(description));
        window.Content = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        return (window, stack);
    }

    /// <summary>
    /// The "Sub" style must exist in the application resources, because FindResource throws when a
    /// key is missing.
    /// </summary>
    private static TextBlock Body(string value) => new()
    {
        Text = value,
        Style = (Style)Application.Current.FindResource("Sub")
    };

    /// <summary>
    /// The primary button gets the "Primary" style, and the other buttons keep the default style.
    /// Every button gets the same right and bottom spacing.
    /// </summary>
    private static Button Button(string text, bool primary, Action click)
    {
        var button = new Button { Content = text, Margin = new Thickness(0, 0, 8, 8) };
        if (primary) button.Style = (Style)Application.Current.FindResource("Primary");
        button.Click += (_, _) => click();
        return button;
    }
}
