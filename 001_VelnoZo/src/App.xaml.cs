/*
 * A named mutex picks the role of each launch: the first process keeps it, shows the one-time
 * disclaimer, opens PlayerWindow and serves a named pipe in a background loop, while a later
 * process writes its non-blank arguments to that pipe one per line and exits. Each batch read from
 * the pipe reaches the window on the UI thread, and an empty batch only activates the window.
 */
using System.IO.Pipes;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using Velopack;
using VelnoZo.Data;
using VelnoZo.Infrastructure;
using VelnoZo.Views;

namespace VelnoZo;

// 启动：先交给 Velopack 处理安装/更新钩子；只开一个实例，第二次打开把文件交给已经开着的窗口。
public partial class App : Application
{
    private const string InstanceName = "VelnoZo.SingleInstance";
    private const string PipeName = "VelnoZo.OpenFiles";
    private const string Disclaimer =
        "看看播放器只播放你自己有权观看的内容。磁力、网盘和网络来源由你自行选择，播放器不提供、不存储任何影视资源，"
        + "也不对第三方内容负责。继续使用即表示你同意以上说明。";

    /// <summary>
    /// Non-blank arguments of the first launch; a non-empty array makes the window skip resuming
    /// and open these paths instead.
    /// </summary>
    private readonly string[] _files;
    private PlayerWindow? _window;

    private App(string[] files)
    {
        _files = files;
    }

    [STAThread]
    public static void Main(string[] args)
    {
        VelopackApp.Build().Run();
        var files = args.Where(arg => !string.IsNullOrWhiteSpace(arg)).ToArray();
        // The mutex is held until Main returns, so for the whole of app.Run; first is false when
        // another process already owns the name.
        using var instance = new Mutex(true, InstanceName, out var first);
        if (!first)
        {
            // The client connects even when there are no files, so the running window gets an
            // empty batch and is only brought forward.
            HandOff(files);
            return;
        }
        var app = new App(files);
        app.InitializeComponent();
        app.Run();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // These handlers only log and never set Handled, so an exception on the UI thread still
        // ends the app.
        DispatcherUnhandledException += (_, args) => AppLog.Error("未处理的异常 " + args.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, args) => AppLog.Error("未处理的异常 " + args.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, args) => AppLog.Error("未处理的任务异常 " + args.Exception);

        // 免责声明没同意之前不进主窗口；只问一次。
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var settings = AppSettings.Load();
        if (!settings.HasAgreedToLicense)
        {
            if (!DarkNoticeWindow.Confirm(null, "免责声明", Disclaimer, "同意", "退出"))
            {
                Shutdown();
                return;
            }
            // The flag is saved only on agreement, so refusing shows the disclaimer again at the
            // next launch.
            settings.HasAgreedToLicense = true;
            settings.Save();
        }

        _window = new PlayerWindow(skipResume: _files.Length > 0);
        MainWindow = _window;
        // The mode changes only now because the disclaimer was the only window before this point,
        // and under the default mode closing it would have ended the app.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        _window.Show();
        if (_files.Length > 0) _window.AcceptExternalFiles(_files);
        // Until this listener is running, a second launch waits in its Connect call, which gives
        // up after 3000 ms.
        _ = Task.Run(ListenAsync);
    }

    // 后来的实例把命令行一行一个写进管道。
    private async Task ListenAsync()
    {
        while (true)
        {
            try
            {
                // The pipe allows one server instance, and a new server is created and disposed on
                // each pass, so another client waits for the next iteration.
                await using var pipe = new NamedPipeServerStream(PipeName, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync();
                using var reader = new StreamReader(pipe, Encoding.UTF8);
                var files = new List<string?>();
                while (await reader.ReadLineAsync() is { } line)
                {
                    if (line.Length > 0) files.Add(line);
                }
                await Dispatcher.InvokeAsync(() =>
                {
                    if (_window is null) return;
                    if (files.Count > 0) _window.AcceptExternalFiles(files);
                    else _window.ActivateFromExternal();
                });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                AppLog.Error("打开文件的管道出错 " + ex.Message);
                await Task.Delay(500);
            }
        }
    }

    private static void HandOff(string[] files)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // On timeout the paths are only logged and this process exits, so the files are never
            // opened.
            pipe.Connect(3000);
            using var writer = new StreamWriter(pipe, new UTF8Encoding(false));
            // Disposing the writer flushes and closes the pipe, which ends the server's
            // ReadLineAsync loop.
            foreach (var file in files) writer.WriteLine(file);
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
        {
            AppLog.Error("没有交给已经打开的看看播放器 " + ex.Message);
        }
    }
}
