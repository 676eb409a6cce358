using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using Windows.Media.Capture;
using Windows.Media.MediaProperties;
using Windows.Storage.Streams;

namespace MiviVel;

/// <summary>
/// Carries out what a paired phone asks of this PC: the command catalog, mouse and keyboard
/// input, screen, camera and clipboard.
/// </summary>
internal sealed class DesktopCommands(HostState state, Dispatcher dispatcher)
{
    public static readonly Command[] Catalog =
    [
        new("ping", "Bağlantıyı dene", "Temel", "PC'nin yanıt verip vermediğini dener.", Scope.Basics, true),
        new("lock", "PC'yi kilitle", "Temel", "Windows oturumunu kilitler.", Scope.Basics, true),
        new("power_cancel", "Güç sayacını iptal et", "Temel", "Bekleyen yeniden başlatma veya kapatmayı durdurur.", Scope.Basics, true),
        new("volume_up", "Sesi yükselt", "Masaüstü", "Ses düzeyini bir adım artırır.", Scope.Desktop, true),
        new("volume_down", "Sesi azalt", "Masaüstü", "Ses düzeyini bir adım azaltır.", Scope.Desktop, true),
        new("volume_mute", "Sesi kapat veya aç", "Masaüstü", "Sesi kapatır veya yeniden açar.", Scope.Desktop, true),
        new("media_play_pause", "Oynat veya duraklat", "Masaüstü", "Çalan medyayı oynatır veya duraklatır.", Scope.Desktop, true),
        new("clipboard", "PC panosunu al", "Pano", "PC panosundaki metni telefona gönderir.", Scope.Clipboard),
        new("sleep", "Uyku", "Güç", "PC'yi uyku moduna alır.", Scope.Power, true, true),
        new("restart", "Yeniden başlat", "Güç", "PC'yi 60 saniye sonra yeniden başlatır.", Scope.Power, true, true),
        new("shutdown", "Kapat", "Güç", "PC'yi 60 saniye sonra kapatır.", Scope.Power, true, true)
    ];

    private readonly HostState state = state;
    private readonly Dispatcher dispatcher = dispatcher;
    /// <summary>
    /// Open local approval dialogs; while any is open, the phone's mouse cannot answer it.
    /// </summary>
    private int approvals;
    /// <summary>
    /// 1 while a restart or shutdown countdown started here may still be pending.
    /// </summary>
    private int powerPending;

    public Action<string, string>? Toast { get; set; }
    public Func<string, CancellationToken, Task<bool>>? CameraConsent { get; set; }

    public async Task<CommandResult> RunAsync(Phone phone, string id, bool confirmed, CancellationToken cancellation, Action? beforeRun = null)
    {
        var command = Catalog.FirstOrDefault(item => item.Id == id) ?? throw new LinkError("Bu komut bulunamadı.", 404);
        state.Require(phone, command.Scope);
        if (command.Confirm && !confirmed) throw new LinkError("Bu komutu telefonda onaylayın.", 409);
        beforeRun?.Invoke();
        string text = command.Id switch
        {
            "ping" => Environment.MachineName + " yanıt veriyor.",
            "lock" => Done(NativeDesktop.Lock, "PC kilitlendi."),
            "power_cancel" => CancelPower(),
            "volume_up" => Done(() => NativeDesktop.Press(0xAF), "Ses yükseltildi."),
            "volume_down" => Done(() => NativeDesktop.Press(0xAE), "Ses azaltıldı."),
            "volume_mute" => Done(() => NativeDesktop.Press(0xAD), "Ses kapatıldı veya açıldı."),
            "media_play_pause" => Done(() => NativeDesktop.Press(0xB3), "Medya oynatıldı veya duraklatıldı."),
            "clipboard" => await ReadClipboardAsync(cancellation),
            "sleep" => Sleep(),
            "restart" => await StartPowerAsync("/r", "PC 60 saniye sonra yeniden başlayacak."),
            "shutdown" => await StartPowerAsync("/s", "PC 60 saniye sonra kapanacak."),
            _ => throw new LinkError("Bu komut bulunamadı.", 404)
        };
        if (!command.Routine)
        {
            string detail = phone.Name + " telefondan çalıştırdı.";
            state.AddEvent("command", command.Title, detail, null);
            _ = dispatcher.InvokeAsync(() => Toast?.Invoke(command.Title, detail));
        }
        return new CommandResult(text);
    }

    public string CancelPower()
    {
        if (Interlocked.Exchange(ref powerPending, 0) == 0) return "Bekleyen güç sayacı yok.";
        using var process = Shutdown("/a");
        process.WaitForExit();
        // A nonzero exit means Windows had no countdown left to stop.
        return process.ExitCode == 0 ? "Güç sayacı iptal edildi." : "Bekleyen güç sayacı yok.";
    }

    public async Task<bool> WithLocalApprovalAsync(Func<Task<bool>> approve)
    {
        Interlocked.Increment(ref approvals);
        try
        {
            return await approve();
        }
        finally
        {
            Interlocked.Decrement(ref approvals);
        }
    }

    public static void Open(string target, string arguments = "") =>
        Process.Start(new ProcessStartInfo(target, arguments) { UseShellExecute = true })?.Dispose();

    public void Input(Phone phone, InputRequest request)
    {
        state.Require(phone, Scope.Desktop);
        if (Volatile.Read(ref approvals) > 0)
            throw new LinkError("PC'de bir onay penceresi açık; yanıtlanana kadar fare ve klavye kullanılamaz.", 423);
        NativeDesktop.RequireInteractiveDesktop();
        switch (request.Type)
        {
            case "move":
                NativeDesktop.MoveBy(request.Dx, request.Dy);
                break;
            case "point":
                NativeDesktop.MoveTo(request.X, request.Y);
                break;
            case "scroll":
                NativeDesktop.Wheel(request.Steps);
                break;
            case "text":
                string text = request.Text ?? "";
                if (text.Length > 500) throw new LinkError("Metin en fazla 500 karakter olabilir.");
                NativeDesktop.Type(text);
                break;
            default:
                throw new LinkError("Bilinmeyen girdi türü.");
        }
        if (request.Click) NativeDesktop.Click();
    }

    public Task<byte[]> ScreenAsync(Phone phone)
    {
        state.Require(phone, Scope.Screen);
        NativeDesktop.RequireInteractiveDesktop();
        return Task.Run(NativeDesktop.CaptureScreen);
    }

    public async Task<byte[]> CameraAsync(Phone phone, CancellationToken cancellation)
    {
        state.Require(phone, Scope.Camera);
        bool consent = await WithLocalApprovalAsync(() =>
            CameraConsent is { } ask ? ask(phone.Name, cancellation) : Task.FromResult(false));
        if (!consent) throw new LinkError("Kamera isteği PC'de onaylanmadı.", 403);
        // Access may have been turned off while the dialog was open.
        state.Require(phone, Scope.Camera);
        byte[] photo;
        try
        {
            using var capture = new MediaCapture();
            await capture.InitializeAsync(new MediaCaptureInitializationSettings { StreamingCaptureMode = StreamingCaptureMode.Video })
                .AsTask(cancellation);
            using var image = new InMemoryRandomAccessStream();
            await capture.CapturePhotoToStreamAsync(ImageEncodingProperties.CreateJpeg(), image).AsTask(cancellation);
            using var buffer = new MemoryStream();
            using var input = image.GetInputStreamAt(0).AsStreamForRead();
            await input.CopyToAsync(buffer, cancellation);
            photo = buffer.ToArray();
        }
        catch (Exception exception) when (exception is not (LinkError or OperationCanceledException))
        {
            throw new LinkError("Kamera açılamadı. Windows kamera iznini ve bağlantısını kontrol edin.", 409);
        }
        state.AddEvent("camera", "Kamera fotoğrafı gönderildi", $"Tek bir kamera fotoğrafı {phone.Name} telefonuna gönderildi.", null);
        return photo;
    }

    public async Task SetClipboardAsync(Phone phone, string? text)
    {
        state.Require(phone, Scope.Clipboard);
        string value = HostState.Clean(text, 4000);
        if (value.Length == 0) throw new LinkError("Panoya gönderilecek metin boş.");
        try
        {
            await dispatcher.InvokeAsync(() => System.Windows.Clipboard.SetText(value));
        }
        catch (ExternalException)
        {
            throw new LinkError("PC panosu şu anda meşgul.", 409);
        }
        state.AddEvent("clipboard", "Pano güncellendi", phone.Name + " PC panosuna metin gönderdi.", null);
    }

    private async Task<string> ReadClipboardAsync(CancellationToken cancellation)
    {
        try
        {
            string text = await dispatcher.InvokeAsync(() =>
                System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : "",
                DispatcherPriority.Normal, cancellation);
            return text.Length == 0 ? "PC panosunda metin yok." : text;
        }
        catch (ExternalException)
        {
            throw new LinkError("PC panosu şu anda meşgul.", 409);
        }
    }

    private async Task<string> StartPowerAsync(string mode, string text)
    {
        using var process = Shutdown(mode + " /t 60");
        await process.WaitForExitAsync();
        // shutdown.exe refuses, for example, while another countdown is already pending.
        if (process.ExitCode != 0) throw new LinkError("Windows güç sayacını başlatmadı; bekleyen bir sayaç olabilir.", 409);
        Volatile.Write(ref powerPending, 1);
        return text;
    }

    /// <summary>
    /// Answers first; the PC sleeps a moment later so the reply can leave.
    /// </summary>
    private static string Sleep()
    {
        _ = Task.Run(async () =>
        {
            await Task.Delay(1500);
            NativeDesktop.Sleep();
        });
        return "PC uyku moduna geçiyor.";
    }

    private static Process Shutdown(string arguments) =>
        Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "shutdown.exe"), arguments)
        {
            CreateNoWindow = true,
            UseShellExecute = false
        })!;

    private static string Done(Action action, string text)
    {
        action();
        return text;
    }
}
