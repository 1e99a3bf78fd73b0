/*
 * Hosts web playback inside the player window by building a WebView2 control, writing a local
 * embed page to disk and steering that page with short scripts. EnsureYouTubeViewAsync creates or
 * reuses the control. The page reports back through web messages handled by
 * YouTubeMessageReceived. PollYouTubeProgress queries position, duration and state, and
 * ApplyYouTubeProgress copies them onto the slider and time labels. Outgoing commands do nothing
 * unless _youTubeActive is set, and _youTubeToken lets LeaveYouTubeSurface invalidate any creation
 * or poll that is still awaiting.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using VelnoZo.Infrastructure;
using Microsoft.Web.WebView2.Wpf;

namespace VelnoZo.Views
{
    public partial class PlayerWindow
    {
        /// <summary>
        /// Reuses the current control only when its core is initialized and it was built with the
        /// same proxy string. Browser arguments are fixed when the environment is created, so a
        /// different proxy forces a new control. token is the caller's snapshot of _youTubeToken.
        /// </summary>
        private async Task EnsureYouTubeViewAsync(int token, string proxy)
        {
            if (_youTubeView?.CoreWebView2 != null && _youTubeEnvKey == proxy)
            {
                return;
            }

            // The old view leaves the visual tree before it is disposed. A dispose failure is only
            // logged, so a replacement can still be built.
            if (_youTubeView != null)
            {
                if (PlaybackStage != null)
                {
                    PlaybackStage.Children.Remove(_youTubeView);
                }

                try
                {
                    _youTubeView.Dispose();
                }
                catch (Exception ex)
                {
                    AppLog.Info("旧的内嵌没有放开 " + ex.Message);
                }

                _youTubeView = null;
            }

            // Starts collapsed, and this method never makes it visible.
            WebView2 view = new WebView2
            {
                DefaultBackgroundColor = System.Drawing.Color.FromArgb(255, 14, 16, 20),
                Visibility = Visibility.Collapsed,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                VerticalAlignment = System.Windows.VerticalAlignment.Stretch
            };
            if (PlaybackStage == null)
            {
                throw new InvalidOperationException("播放区还没准备好。");
            }

            // Inserting at the notice's index puts the view before PlaybackNotice, so the notice
            // draws above it. If the notice is null or not in the stage, the view is appended.
            int insertAt = PlaybackNotice == null
                ? -1
                : PlaybackStage.Children.IndexOf(PlaybackNotice);
            if (insertAt >= 0)
            {
                PlaybackStage.Children.Insert(insertAt, view);
            }
            else
            {
                PlaybackStage.Children.Add(view);
            }

            // Browser data lives under the per-user local app data folder in "profile", and the
            // page lives in "site". embed.html is rewritten on every build, so it always matches
            // YouTubeEmbed.Html.
            string dataDir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "VelnoZo",
                "WebView2");
            string profile = System.IO.Path.Combine(dataDir, "profile");
            string site = System.IO.Path.Combine(dataDir, "site");
            Directory.CreateDirectory(profile);
            Directory.CreateDirectory(site);
            System.IO.File.WriteAllText(
                System.IO.Path.Combine(site, "embed.html"),
                YouTubeEmbed.Html);

            // The autoplay flag lets the page start sound without a click. The proxy flag is added
            // only for a non-empty string, giving for example
            // "--autoplay-policy=no-user-gesture-required --proxy-server=host:port".
            string browserArgs = "--autoplay-policy=no-user-gesture-required";
            if (proxy.Length > 0)
            {
                browserArgs += " --proxy-server=" + proxy;
            }

            Microsoft.Web.WebView2.Core.CoreWebView2EnvironmentOptions envOptions =
                new Microsoft.Web.WebView2.Core.CoreWebView2EnvironmentOptions(browserArgs);
            // A null browser folder selects the installed runtime. After each await, a changed
            // token or a closing window discards the new view, and _youTubeView stays null.
            Microsoft.Web.WebView2.Core.CoreWebView2Environment env =
                await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, profile, envOptions);
            if (token != _youTubeToken || _closing)
            {
                PlaybackStage.Children.Remove(view);
                view.Dispose();
                return;
            }

            await view.EnsureCoreWebView2Async(env);
            // This second check also covers a core that failed to initialize.
            if (token != _youTubeToken || _closing || view.CoreWebView2 == null)
            {
                PlaybackStage.Children.Remove(view);
                view.Dispose();
                return;
            }

            Microsoft.Web.WebView2.Core.CoreWebView2 core = view.CoreWebView2;
            // These settings strip browser behaviour from the surface. With the built-in error
            // page off, a failed load shows nothing, and YouTubeNavigationCompleted puts up the
            // app's own notice instead.
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.Settings.IsSwipeNavigationEnabled = false;
            core.Settings.IsPinchZoomEnabled = false;
            core.Settings.IsBuiltInErrorPageEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            // The frame script is registered before any navigation, so it runs in every document
            // loaded afterwards.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(YouTubeEmbed.FrameScript);
            // 这页是写在磁盘上的，origin 就是 velnozo.local。
            core.SetVirtualHostNameToFolderMapping(
                "velnozo.local",
                site,
                Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.Deny);

            // Marking a new-window request handled without supplying a window drops the popup.
            core.NewWindowRequested += (_, args) => { args.Handled = true; };
            core.ContextMenuRequested += (_, args) => { args.Handled = true; };
            core.NavigationCompleted += YouTubeNavigationCompleted;
            core.NavigationStarting += YouTubeNavigationStarting;
            // Downloads are cancelled outright.
            core.DownloadStarting += (_, args) =>
            {
                args.Cancel = true;
                args.Handled = true;
            };
            core.ContainsFullScreenElementChanged += (_, _) => YouTubeElementFullscreen(core);
            // A crashed browser process is only logged and reported. The view is not rebuilt here.
            core.ProcessFailed += (_, args) =>
            {
                AppLog.Error("内嵌进程停了 " + args.ProcessFailedKind.ToString());
                ShowYouTubeNotice("这条没有打开。");
            };
            core.WebMessageReceived += YouTubeMessageReceived;
            // Both fields are set last, so a cancelled or failed setup never leaves a
            // half-configured control for the reuse check at the top.
            _youTubeView = view;
            _youTubeEnvKey = proxy;
        }

        /// <summary>
        /// Reports failures only for the local page. Success, an inactive embed, a closing window,
        /// an empty source, about: pages and any other host are ignored, such as the about:blank
        /// load in LeaveYouTubeSurface. Reading Source can throw once the core is gone, and that is
        /// treated as an empty source.
        /// </summary>
        private void YouTubeNavigationCompleted(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs args)
        {
            if (args.IsSuccess || !_youTubeActive || _closing)
            {
                return;
            }

            string source = "";
            try
            {
                source = _youTubeView?.CoreWebView2?.Source ?? "";
            }
            catch (InvalidOperationException)
            {
            }

            if (source.Length == 0
                || source.StartsWith("about:", StringComparison.OrdinalIgnoreCase)
                || source.IndexOf("velnozo.local", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return;
            }

            // Clearing _youTubeActive makes later commands, seeks and polls return early.
            _youTubeActive = false;
            ShowYouTubeNotice("这条没有打开。");
        }

        private void YouTubeNavigationStarting(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs args)
        {
            if (!args.IsUserInitiated)
            {
                return;
            }

            if (string.IsNullOrEmpty(args.Uri))
            {
                return;
            }

            if (args.Uri.StartsWith("https://velnozo.local/", StringComparison.OrdinalIgnoreCase)
                || args.Uri.Equals("about:blank", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            args.Cancel = true;
        }

        /// <summary>
        /// Runs on both entering and leaving page fullscreen, and leaving returns at the first
        /// check. It toggles the player only when it is not already fullscreen, and the 500 ms
        /// window limits bursts: events at 0 ms and 300 ms toggle at most once.
        /// </summary>
        private void YouTubeElementFullscreen(Microsoft.Web.WebView2.Core.CoreWebView2? core)
        {
            // 用户按内嵌里的全屏键，在它变成真的全进程全屏之前改回播放器自己那个全屏。
            if (core == null || !core.ContainsFullScreenElement)
            {
                return;
            }

            try
            {
                core.ExecuteScriptAsync("(function(){if(document.fullscreenElement&&document.exitFullscreen)document.exitFullscreen();})()");
            }
            catch (Exception ex)
            {
                AppLog.Info("退出页面全屏 " + ex.Message);
            }

            // _youTubeFullscreenUtc is shared with NoteEmbedFullscreen, so a toggle from either
            // path briefly blocks the other.
            if ((DateTime.UtcNow - _youTubeFullscreenUtc).TotalMilliseconds < 500)
            {
                return;
            }

            _youTubeFullscreenUtc = DateTime.UtcNow;
            if (!_isFullScreen)
            {
                ToggleFullScreen();
            }
        }

        /// <summary>
        /// Dispatches JSON messages by their "type" field: ready, state, embed-blocked, error,
        /// fullscreen and key. Unknown types are ignored. A non-string "type" or "text" makes
        /// GetString throw InvalidOperationException, which is logged below together with parse
        /// errors.
        /// </summary>
        private void YouTubeMessageReceived(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs args)
        {
            if (_closing)
            {
                return;
            }

            try
            {
                using System.Text.Json.JsonDocument document = System.Text.Json.JsonDocument.Parse(args.WebMessageAsJson);
                System.Text.Json.JsonElement root = document.RootElement;
                if (!root.TryGetProperty("type", out System.Text.Json.JsonElement kind))
                {
                    return;
                }

                string type = kind.GetString() ?? "";
                // Volume is pushed only while active, with 80 as the fallback when no slider
                // exists.
                if (type == "ready" && _youTubeActive)
                {
                    // 音量一进来就定下来，不然内嵌会按自己的默认响起来才变。
                    int currentVolume = VolumeSlider == null ? 80 : (int)VolumeSlider.Value;
                    YouTubeCommand("volume", currentVolume);
                    return;
                }

                if (type == "state" && root.TryGetProperty("state", out System.Text.Json.JsonElement st)
                    && st.TryGetInt32(out int state))
                {
                    ApplyYouTubeState(state);
                    return;
                }

                if (type == "embed-blocked")
                {
                    OnEmbedBlocked();
                    return;
                }

                if (type == "error")
                {
                    string text = root.TryGetProperty("text", out System.Text.Json.JsonElement t) ? t.GetString() ?? "" : "";
                    // An error whose text contains the can't-embed phrase takes the same hop path
                    // as an embed-blocked message.
                    if (text.Contains("不能嵌", StringComparison.Ordinal))
                    {
                        OnEmbedBlocked();
                        return;
                    }

                    // Any other error ends playback. An empty text leaves the current notice as it
                    // is.
                    _youTubeActive = false;
                    _youTubePlaying = false;
                    SetPlayGlyph(false);
                    if (text.Length > 0)
                    {
                        ShowYouTubeNotice(text);
                    }

                    return;
                }

                if (type == "fullscreen")
                {
                    NoteEmbedFullscreen();
                    return;
                }

                if (type == "key")
                {
                    string embedKey = root.TryGetProperty("key", out System.Text.Json.JsonElement k) ? k.GetString() ?? "" : "";
                    bool repeat = root.TryGetProperty("repeat", out System.Text.Json.JsonElement rep)
                        && rep.ValueKind == System.Text.Json.JsonValueKind.True;
                    HandleTransportKey(embedKey, repeat);
                }
            }
            catch (Exception ex) when (ex is System.Text.Json.JsonException || ex is InvalidOperationException)
            {
                AppLog.Info("内嵌消息没有读上 " + ex.Message);
            }
        }

        /// <summary>
        /// Uses a 400 ms debounce. Unlike YouTubeElementFullscreen, it toggles whatever the current
        /// state is, so it can also leave fullscreen.
        /// </summary>
        private void NoteEmbedFullscreen()
        {
            if ((DateTime.UtcNow - _youTubeFullscreenUtc).TotalMilliseconds < 400)
            {
                return;
            }

            _youTubeFullscreenUtc = DateTime.UtcNow;
            ToggleFullScreen();
        }

        /// <summary>
        /// Handles keys the page forwards, so shortcuts keep working while focus is inside the
        /// embed. Space and F ignore auto-repeat so holding them does not flip state over and over,
        /// while arrows repeat. Volume moves in steps of 10 within 0 to 100, so 95 plus a step
        /// gives 100. Escape leaves fullscreen first, and otherwise restores a maximized window.
        /// </summary>
        private void HandleTransportKey(string key, bool repeat)
        {
            if (!_youTubeActive || string.IsNullOrEmpty(key))
            {
                return;
            }

            switch (key)
            {
                case " ":
                case "Spacebar":
                    if (!repeat)
                    {
                        TogglePlayPause();
                    }

                    break;
                case "ArrowLeft":
                    SeekYouTube(-5);
                    break;
                case "ArrowRight":
                    SeekYouTube(5);
                    break;
                case "ArrowUp":
                    if (VolumeSlider != null)
                    {
                        VolumeSlider.Value = Math.Min(100, VolumeSlider.Value + 10);
                    }

                    break;
                case "ArrowDown":
                    if (VolumeSlider != null)
                    {
                        VolumeSlider.Value = Math.Max(0, VolumeSlider.Value - 10);
                    }

                    break;
                case "Escape":
                    if (_isFullScreen)
                    {
                        ToggleFullScreen();
                    }
                    else if (WindowState == WindowState.Maximized)
                    {
                        WindowState = WindowState.Normal;
                    }

                    break;
                case "f":
                case "F":
                    if (!repeat)
                    {
                        NoteEmbedFullscreen();
                    }

                    break;
            }
        }

        /// <summary>
        /// With a known duration and a position within half a second of the end, it restarts from
        /// zero: duration 120 and position 119.6 send seek 0 and then play. Otherwise it sends
        /// toggle and flips the local flag ahead of time, and the next state report corrects it.
        /// </summary>
        private void ToggleYouTubePlayback()
        {
            if (_youTubeDuration > 0 && _youTubePosition >= _youTubeDuration - 0.5)
            {
                // 放到头了再按，从头放一遍。
                _youTubePosition = 0;
                YouTubeCommand("seek", 0);
                YouTubeCommand("play", 0);
                _youTubePlaying = true;
                SetPlayGlyph(true);
            }
            else
            {
                YouTubeCommand("toggle", 0);
                _youTubePlaying = !_youTubePlaying;
                SetPlayGlyph(_youTubePlaying);
                if (!_youTubePlaying)
                {
                    ShowPauseMark(false);
                }
            }

            _progressTimer.Start();
        }

        /// <summary>
        /// Clamps the relative target to 0 and the known duration. For example, position 3 with
        /// delta -5 gives 0.
        /// </summary>
        private void SeekYouTube(double delta)
        {
            if (!_youTubeActive)
            {
                return;
            }

            double target = _youTubePosition + delta;
            if (target < 0)
            {
                target = 0;
            }

            if (_youTubeDuration > 0 && target > _youTubeDuration)
            {
                target = _youTubeDuration;
            }

            SeekYouTubeTo(target);
        }

        /// <summary>
        /// Skips to the next playlist entry once. _embedHopUsed stops a chain through several
        /// blocked entries: at index 3 of 5 it plays 4, and if 4 is blocked too, it resets the flag
        /// and shows the notice. At the last index it shows the notice right away.
        /// </summary>
        private void OnEmbedBlocked()
        {
            int next = _currentIndex + 1;
            if (!_embedHopUsed && next >= 0 && next < _playlist.Count)
            {
                _embedHopUsed = true;
                _autoEmbedHop = true;
                ShowOsd("这条没法在窗口里播，换下一条。", 1600);
                PlayFileAtIndex(next, false, false);
                return;
            }

            _embedHopUsed = false;
            _youTubeActive = false;
            _youTubePlaying = false;
            SetPlayGlyph(false);
            ShowYouTubeNotice("这条没法在窗口里播。");
        }

        /// <summary>
        /// A null keepPaused keeps the current state, so a paused embed stays paused. NaN, infinite
        /// and negative targets become 0, and a target past a known duration becomes the duration.
        /// </summary>
        private void SeekYouTubeTo(double seconds, bool? keepPaused = null)
        {
            if (!_youTubeActive)
            {
                return;
            }

            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0)
            {
                seconds = 0;
            }

            if (_youTubeDuration > 0 && seconds > _youTubeDuration)
            {
                seconds = _youTubeDuration;
            }

            bool hold = keepPaused ?? !_youTubePlaying;
            _youTubePosition = seconds;
            SendYouTubeSeek(seconds, hold);
            if (hold)
            {
                _youTubePlaying = false;
                // For the next four reports, a playing state makes ApplyYouTubeProgress send pause
                // again, so a seek cannot leave a held embed playing.
                _pauseReassertTicks = 4;
                SetPlayGlyph(false);
            }
            // The slider and time label update at once, without waiting for the next poll.
            if (ProgressSlider != null && _youTubeDuration > 0)
            {
                ProgressSlider.Maximum = _youTubeDuration;
                ProgressSlider.Value = seconds;
            }
            if (CurrentTimeText != null)
            {
                CurrentTimeText.Text = FormatTime(seconds);
            }
        }

        /// <summary>
        /// The invariant culture keeps '.' as the decimal point, so 12.5 cannot become "12,5" and
        /// split into two script arguments. The script is not awaited.
        /// </summary>
        private void SendYouTubeSeek(double seconds, bool keepPaused)
        {
            if (!_youTubeActive || _youTubeView?.CoreWebView2 == null)
            {
                return;
            }

            string script = "window.fenverelCommand && window.fenverelCommand('seek',"
                + seconds.ToString(CultureInfo.InvariantCulture)
                + "," + (keepPaused ? "true" : "false") + ")";
            try
            {
                _youTubeView.ExecuteScriptAsync(script);
            }
            catch (InvalidOperationException ex)
            {
                AppLog.Info("内嵌跳转没有发出 " + ex.Message);
            }
        }

        /// <summary>
        /// _youTubePollBusy keeps at most one query in flight. The token snapshot lets a result
        /// that arrives after LeaveYouTubeSurface be dropped.
        /// </summary>
        private void PollYouTubeProgress()
        {
            if (_youTubePollBusy || !_youTubeActive || _closing || _youTubeView?.CoreWebView2 == null)
            {
                return;
            }

            _youTubePollBusy = true;
            int token = _youTubeToken;
            _ = PollYouTubeAsync(token);
        }

        private async Task PollYouTubeAsync(int token)
        {
            try
            {
                if (_youTubeView?.CoreWebView2 == null)
                {
                    return;
                }

                // The result is JSON text and is the literal "null" when the query function is
                // absent.
                string raw = await _youTubeView.ExecuteScriptAsync("window.fenverelQuery ? window.fenverelQuery() : null");
                if (token != _youTubeToken || !_youTubeActive || _closing || string.IsNullOrWhiteSpace(raw) || raw == "null")
                {
                    return;
                }

                using System.Text.Json.JsonDocument document = System.Text.Json.JsonDocument.Parse(raw);
                System.Text.Json.JsonElement root = document.RootElement;
                // Missing or mistyped fields fall back to position 0, duration 0 and state -1.
                double position = root.TryGetProperty("position", out System.Text.Json.JsonElement p) && p.TryGetDouble(out double pv) ? pv : 0;
                double duration = root.TryGetProperty("duration", out System.Text.Json.JsonElement d) && d.TryGetDouble(out double dv) ? dv : 0;
                int state = root.TryGetProperty("state", out System.Text.Json.JsonElement st) && st.TryGetInt32(out int sv) ? sv : -1;
                ApplyYouTubeProgress(position, duration, state);
            }
            catch (Exception ex) when (ex is System.Text.Json.JsonException
                || ex is InvalidOperationException
                || ex is TaskCanceledException)
            {
            }
            finally
            {
                // Clearing the flag in finally means early returns and swallowed errors never
                // block later polls.
                _youTubePollBusy = false;
            }
        }

        /// <summary>
        /// With no positive duration, only the state is applied. Otherwise position is clamped into
        /// 0 to duration, and each report spends one reassert tick. A report of state 1 also sends
        /// pause: with 4 ticks and reports 1, 1, 2, 2, two pauses go out and the counter reaches 0.
        /// </summary>
        private void ApplyYouTubeProgress(double position, double duration, int state)
        {
            if (duration > 0)
            {
                if (position < 0)
                {
                    position = 0;
                }

                if (position > duration)
                {
                    position = duration;
                }

                _youTubeDuration = duration;
                if (_pauseReassertTicks > 0 && state == 1)
                {
                    _pauseReassertTicks--;
                    YouTubeCommand("pause", 0);
                    _youTubePlaying = false;
                    SetPlayGlyph(false);
                }
                else if (_pauseReassertTicks > 0)
                {
                    _pauseReassertTicks--;
                }

                // The slider and labels are left alone while the user drags or while
                // SliderHoldActive returns true for this position.
                if (!_isDraggingSlider && !SliderHoldActive(position))
                {
                    _youTubePosition = position;
                    if (ProgressSlider != null)
                    {
                        ProgressSlider.Maximum = duration;
                        ProgressSlider.Value = position;
                    }

                    if (CurrentTimeText != null)
                    {
                        CurrentTimeText.Text = FormatTime(position);
                    }

                    if (TotalTimeText != null)
                    {
                        TotalTimeText.Text = FormatTime(duration);
                    }

                    RememberDuration(duration);
                }
            }

            ApplyYouTubeState(state);
        }

        /// <summary>
        /// States 1 and 3 count as playing, and 2 and 0 as stopped. While reassert ticks remain, a
        /// 1 is shown as paused. Any other value, including the -1 fallback, changes no flags and
        /// only calls SyncPlaybackWake.
        /// </summary>
        private void ApplyYouTubeState(int state)
        {
            if (_pauseReassertTicks > 0 && state == 1)
            {
                _youTubePlaying = false;
                SetPlayGlyph(false);
                return;
            }

            if (state == 1 || state == 3)
            {
                _youTubePlaying = true;
                SetPlayGlyph(true);
                return;
            }

            if (state == 2 || state == 0)
            {
                _youTubePlaying = false;
                SetPlayGlyph(false);
                return;
            }

            SyncPlaybackWake();
        }

        /// <summary>
        /// Serializing the command produces a quoted, escaped script string, so ("volume", 80)
        /// becomes window.fenverelCommand("volume",80). Failures are swallowed, and the script is
        /// not awaited.
        /// </summary>
        private void YouTubeCommand(string command, double value)
        {
            if (!_youTubeActive || _youTubeView?.CoreWebView2 == null || string.IsNullOrEmpty(command))
            {
                return;
            }

            string script = "window.fenverelCommand && window.fenverelCommand("
                + System.Text.Json.JsonSerializer.Serialize(command)
                + "," + value.ToString(CultureInfo.InvariantCulture) + ")";
            try
            {
                _youTubeView.ExecuteScriptAsync(script);
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Hides the embed, VideoHost and the empty placeholder, then shows the notice. A null text
        /// becomes empty. Playback flags are not changed here.
        /// </summary>
        private void ShowYouTubeNotice(string text)
        {
            if (_youTubeView != null)
            {
                _youTubeView.Visibility = Visibility.Collapsed;
            }

            if (VideoHost != null)
            {
                VideoHost.Visibility = Visibility.Collapsed;
            }

            if (PlaybackEmpty != null)
            {
                PlaybackEmpty.Visibility = Visibility.Collapsed;
            }

            if (PlaybackNoticeText != null)
            {
                PlaybackNoticeText.Text = text ?? "";
            }

            if (PlaybackNotice != null)
            {
                PlaybackNotice.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Bumping the token first invalidates any creation or poll still awaiting. The stop script
        /// is sent directly because YouTubeCommand would return early once _youTubeActive is
        /// cleared. The view is hidden but kept, so EnsureYouTubeViewAsync can reuse it.
        /// </summary>
        private void LeaveYouTubeSurface()
        {
            if (!_youTubeActive && _youTubeView == null)
            {
                return;
            }

            _youTubeToken++;
            bool wasActive = _youTubeActive;
            _youTubeActive = false;
            _youTubePlaying = false;
            SyncPlaybackWake();
            if (_youTubeView != null)
            {
                _youTubeView.Visibility = Visibility.Collapsed;
                if (wasActive && _youTubeView.CoreWebView2 != null)
                {
                    // 离开前先把内嵌掐掉，不然它还在后台接着放声音。
                    try
                    {
                        _youTubeView.ExecuteScriptAsync("window.fenverelCommand && window.fenverelCommand('stop',0)");
                        _youTubeView.CoreWebView2.Navigate("about:blank");
                    }
                    catch (Exception ex)
                    {
                        AppLog.Info("收起内嵌 " + ex.Message);
                    }
                }
            }

            if (PlaybackNotice != null)
            {
                PlaybackNotice.Visibility = Visibility.Collapsed;
            }

            // Focus returns to the window so its own key handling applies again. An
            // InvalidOperationException from Focus is ignored.
            try
            {
                Focus();
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// An empty version string, or an exception from the lookup, means no usable runtime.
        /// </summary>
        private static bool WebView2RuntimeInstalled()
        {
            try
            {
                return !string.IsNullOrWhiteSpace(
                    Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString());
            }
            catch (Exception ex)
            {
                AppLog.Info("没有 WebView2 运行时 " + ex.GetType().Name);
                return false;
            }
        }

        /// <summary>
        /// Walks the inner-exception chain, so a missing runtime or DLL still counts when it is
        /// wrapped in another exception.
        /// </summary>
        private static bool WebView2Missing(Exception ex)
        {
            for (Exception? cur = ex; cur != null; cur = cur.InnerException)
            {
                if (cur is Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException
                    || cur is DllNotFoundException)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
