using System.Text.Json;
using System.Windows.Controls;
using System.Windows.Threading;
using VelnoZo.Core;
using VelnoZo.Data;
using VelnoZo.Infrastructure;
using VelnoZo.Services;

namespace VelnoZo.Views;

// 账号菜单、人那一栏的状态，以及机器人开关：开着时从账号取指令，交给窗口的 *FromControl 执行。
public partial class PlayerWindow
{
    private const string BotPlatform = "windows";

    private ContextMenu? _accountMenu;
    private bool _peopleReady;
    private int _peopleTicket;
    private string _botGate = BotAccess.Login;
    private readonly DispatcherTimer _botTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    private bool _botBusy;

    // 启动时先清掉旧版本地集成留下的文件，再按账号定开关。
    private void PublishInitialBotGate()
    {
        LocalBotLeftover.Remove();
        RefreshBotGate();
    }

    private async void RefreshBotGate()
    {
        var session = AccountSession.TryLoad();
        if (session == null || _settings == null)
        {
            ApplyBotAccess(BotAccess.Login);
            return;
        }
        var me = await AccountClient.MeAsync(session.Token, _settings.ApiBaseUrl);
        if (_closing || !string.Equals(AccountSession.TryLoad()?.Token, session.Token, StringComparison.Ordinal)) return;
        ApplyBotAccess(BotAccess.Decide(true, me.Status == 401, me.Ok, me.GrokBotEnabled, _botGate == BotAccess.Open));
    }

    // 只有 open 时才取指令；登录、关闭、离线都停下。
    private void ApplyBotAccess(string state)
    {
        _botGate = string.IsNullOrWhiteSpace(state) ? BotAccess.Login : state;
        _botTimer.Tick -= BotTimer_Tick;
        if (_botGate != BotAccess.Open || _closing)
        {
            _botTimer.Stop();
            return;
        }
        _botTimer.Tick += BotTimer_Tick;
        _botTimer.Start();
    }

    private async void BotTimer_Tick(object? sender, EventArgs e)
    {
        var session = AccountSession.TryLoad();
        if (_botBusy || session == null || _settings == null) return;
        _botBusy = true;
        try
        {
            var api = _settings.ApiBaseUrl;
            var command = await AccountClient.PollBotAsync(session.Token, BotPlatform, api);
            if (command is not { } found || _closing || _botGate != BotAccess.Open) return;
            var (ok, result) = RunBotCommand(found.RequestDeviceKind);
            await AccountClient.FinishBotAsync(session.Token, found.Id, ok, result, api);
        }
        catch (Exception ex)
        {
            AppLog.Info("机器人指令没有完成 " + ex.Message);
        }
        finally
        {
            _botBusy = false;
        }
    }

    // 指令先按 BotCommand 的规矩收拾一遍，再交给对应的 *FromControl。
    private (bool Ok, string Result) RunBotCommand(string json)
    {
        string canonical;
        try
        {
            using var raw = JsonDocument.Parse(json);
            if (!BotCommand.TryNormalize(raw.RootElement, out var target, out canonical, out var error))
                return (false, Fail(error));
            if (!BotCommand.MatchesPlatform(target, BotPlatform))
                return (false, Fail("没有这个设备"));
        }
        catch (JsonException)
        {
            return (false, Fail("请求不是 JSON"));
        }

        using var doc = JsonDocument.Parse(canonical);
        var body = doc.RootElement;
        _controlFailed = false;
        _controlNote = "";
        var result = TextOf(body, "action") switch
        {
            "pause" => PauseFromControl(),
            "resume" => ResumeFromControl(),
            "toggle" => ToggleFromControl(),
            "stop" => StopFromControl(),
            "seek" => SeekFromControl(body),
            "next" => StepFromControl(1),
            "previous" => StepFromControl(-1),
            "volume" => VolumeFromControl(body),
            "playlist" => Ok(PlaylistObject()),
            "play" => PlayFromBot(body),
            _ => Ok(StatusObject()),
        };
        try
        {
            using var answer = JsonDocument.Parse(result);
            return (answer.RootElement.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True, result);
        }
        catch (JsonException)
        {
            return (false, result);
        }
    }

    // 播放：给了链接就加进片单再播；否则按片单里的序号或名字找。
    private string PlayFromBot(JsonElement body)
    {
        var index = IntOf(body, "playlistIndex") ?? -1;
        var source = TextOf(body, "source");
        var name = TextOf(body, "name");
        if (source.Length > 0)
        {
            var parsed = MediaSourceParser.Parse(source);
            if (!parsed.Ok || parsed.Item == null) return Fail(parsed.Error ?? "这个链接不能播放");
            index = AddMedia(parsed.Item);
            if (index < 0) return Fail("播放列表已满");
            SaveSettings();
        }
        else if (index < 0 && name.Length > 0)
        {
            index = _playlist.FindIndex(item => (item.DisplayName ?? "").Contains(name, StringComparison.OrdinalIgnoreCase));
            if (index < 0) return Fail("列表里没有这一条");
        }
        if (index < 0 || index >= _playlist.Count) return Fail("列表里没有这一条");
        PlayFileAtIndex(index, startupResume: false, fromControl: true);
        return _controlFailed ? Fail(_controlNote.Length > 0 ? _controlNote : "没有播起来") : Ok(StatusObject());
    }
}
