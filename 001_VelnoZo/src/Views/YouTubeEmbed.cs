/*
 * Holds the page and script text used to play a YouTube video inside a WebView2 view. Html reads
 * the video ID, autoplay flag, start time and volume from its query string and loads the IFrame
 * API from the nocookie host. It reports ready, state, error and embed-blocked messages through
 * chrome.webview.postMessage, and it exposes fenverelCommand and fenverelQuery as globals for the
 * host to call. FrameScript is separate text that hides player overlays and forwards keys and
 * double-clicks to the host. Two further constants hold user-facing failure messages.
 */
using Microsoft.Web.WebView2.Core;

namespace VelnoZo.Views;

// 窗口里的 YouTube 播放页。
internal static class YouTubeEmbed
{
    /// <summary>
    /// A spinner cover stays up until the player first reaches the playing state (1), or paused (2)
    /// when autoplay is off, and then hides for good. The ended state (0) shows it again. An ID
    /// that is not exactly 11 letters, digits, dashes or underscores, a failed script load, or no
    /// API callback within 15 seconds calls fail, which runs once, hides the player and posts an
    /// error. Errors 101, 150, 152 and 153 post embed-blocked and leave the player uncovered.
    /// Volume is clamped to 0–100, where 0 mutes. A start time seeks only when it is above 1.
    /// </summary>
    internal const string Html = """
<!DOCTYPE html>
<html>
<head>
<meta charset="utf-8">
<meta name="referrer" content="strict-origin-when-cross-origin">
<style>
  html, body { margin: 0; height: 100%; background: #0E1014; overflow: hidden; scrollbar-width: none; }
  ::-webkit-scrollbar { width: 0; height: 0; display: none; }
  #stage { position: absolute; inset: 0; background: #0E1014; overflow: hidden; }
  #player, #stage iframe { position: absolute; inset: 0; width: 100% !important; height: 100% !important; border: 0 !important; background: #0E1014 !important; }
  #cover { position: absolute; inset: 0; z-index: 2; background: #0E1014; color: #E8E8E8; display: flex; align-items: center; justify-content: center; text-align: center; padding: 32px; font: 15px/1.6 "Microsoft YaHei UI", "Segoe UI", sans-serif; }
  #cover.hidden { display: none; }
  .spin { width: 22px; height: 22px; border-radius: 50%; border: 2px solid #2A3140; border-top-color: #E8E8E8; animation: fenverel-spin 0.8s linear infinite; margin: 0 auto 14px; }
  @keyframes fenverel-spin { to { transform: rotate(360deg); } }
</style>
</head>
<body>
<div id="stage">
  <div id="player"></div>
  <div id="cover"><div><div class="spin" id="spin"></div><div id="msg">正在打开</div></div></div>
</div>
<script>
var params = new URLSearchParams(location.search);
var videoId = params.get('v') || '';
var autoplay = params.get('autoplay') === '1';
var startAt = parseFloat(params.get('start') || '0');
var volume = parseInt(params.get('volume') || '80', 10);
var player = null;
var apiReady = false;
var sawPicture = false;
var failed = false;
function post(obj) { try { chrome.webview.postMessage(obj); } catch (e) {} }
function showCover(text, spinning) {
  var cover = document.getElementById('cover');
  cover.classList.remove('hidden');
  document.getElementById('msg').textContent = text;
  document.getElementById('spin').style.display = spinning ? 'block' : 'none';
}
function hideCover() {
  if (sawPicture) return;
  sawPicture = true;
  document.getElementById('cover').classList.add('hidden');
}
function fail(text) {
  if (failed) return;
  failed = true;
  try { if (player && player.stopVideo) player.stopVideo(); } catch (e) {}
  var host = document.getElementById('player');
  if (host) host.style.visibility = 'hidden';
  showCover(text, false);
  post({ type: 'error', text: text });
}
window.fenverelCommand = function (cmd, value, holdPause) {
  if (!player || !player.playVideo) return false;
  if (cmd === 'play') player.playVideo();
  else if (cmd === 'pause') player.pauseVideo();
  else if (cmd === 'toggle') {
    var state = player.getPlayerState();
    if (state === 1) player.pauseVideo(); else player.playVideo();
  }
  else if (cmd === 'seek') {
    player.seekTo(Number(value) || 0, true);
    if (holdPause) player.pauseVideo();
  }
  else if (cmd === 'volume') {
    var level = Math.max(0, Math.min(100, Number(value) || 0));
    if (level <= 0) player.mute(); else { player.unMute(); player.setVolume(level); }
  }
  else if (cmd === 'stop') { try { player.stopVideo(); } catch (e) {} }
  return true;
};
window.fenverelQuery = function () {
  if (!player || !player.getCurrentTime) return null;
  return { position: player.getCurrentTime() || 0, duration: player.getDuration() || 0, state: player.getPlayerState() };
};
function fit() {
  if (player && player.setSize) player.setSize(window.innerWidth, window.innerHeight);
}
function onReady() {
  try {
    fit();
    window.fenverelCommand('volume', volume);
    if (startAt > 1) player.seekTo(startAt, true);
    if (autoplay) player.playVideo(); else player.pauseVideo();
  } catch (e) {}
  post({ type: 'ready' });
}
function onState(e) {
  var state = e.data;
  post({ type: 'state', state: state });
  if (state === 1 || (state === 2 && !autoplay)) hideCover();
  if (state === 0) showCover('已播完', false);
}
function onError(e) {
  var code = e && e.data;
  if (code === 101 || code === 150 || code === 152 || code === 153) {
    post({ type: 'embed-blocked', code: code });
    return;
  }
  var text = '这条没有打开。';
  if (code === 100) text = '这条看不了。';
  fail(text);
}
function boot() {
  apiReady = true;
  if (!/^[A-Za-z0-9_-]{11}$/.test(videoId)) {
    fail('这条暂时没法在窗口里播。');
    return;
  }
  player = new YT.Player('player', {
    videoId: videoId,
    width: '100%',
    height: '100%',
    host: 'https://www.youtube-nocookie.com',
    playerVars: {
      autoplay: autoplay ? 1 : 0,
      controls: 0,
      rel: 0,
      modestbranding: 1,
      playsinline: 1,
      disablekb: 1,
      fs: 0,
      iv_load_policy: 3,
      cc_load_policy: 0,
      origin: window.location.origin,
      enablejsapi: 1,
      widget_referrer: window.location.href
    },
    events: { onReady: onReady, onStateChange: onState, onError: onError }
  });
}
window.addEventListener('resize', fit);
var tag = document.createElement('script');
tag.src = 'https://www.youtube-nocookie.com/iframe_api';
tag.onerror = function () { fail('这条没有打开。'); };
window.onYouTubeIframeAPIReady = boot;
document.head.appendChild(tag);
setTimeout(function () {
  if (!apiReady) fail('这条没有打开。');
}, 15000);
</script>
</body>
</html>
""";

    /// <summary>
    /// Tells the user this machine lacks a playback component and asks them to click again after
    /// installing it.
    /// </summary>
    internal const string RuntimeText = "这台电脑还缺播放组件，窗口里暂时播不了这条。装好后再点一次。";
    /// <summary>
    /// The same text the page's fail path shows when a video does not open.
    /// </summary>
    internal const string FailureText = "这条没有打开。";

    /// <summary>
    /// A self-invoking function keeps these variables out of the page scope. Its CSS hides the
    /// title, end-screen, card and pause overlays but forces the watermark to stay visible. Space,
    /// the arrow keys, Escape and f/F are captured before the player sees them and posted as key
    /// messages with a repeat flag. The context menu is suppressed. Double-clicks post a fullscreen
    /// request, except on the velnozo.local host, where they pass through.
    /// </summary>
    internal const string FrameScript = """
(function () {
  var style = document.createElement('style');
  style.textContent = 'html,body{background:#0E1014!important;overflow:hidden!important;} .ytp-pause-overlay,.ytp-endscreen-content,.ytp-ce-element,.ytp-cards-teaser,.ytp-suggestion-set,.ytp-chrome-top,.ytp-gradient-top,.ytp-title,.ytp-show-cards-title,.annotation{display:none!important;} .ytp-watermark{visibility:visible!important;opacity:1!important;}';
  (document.head || document.documentElement).appendChild(style);
  document.addEventListener('contextmenu', function (e) { e.preventDefault(); }, true);
  document.addEventListener('keydown', function (e) {
    var watched = e.key === ' ' || e.key === 'ArrowLeft' || e.key === 'ArrowRight' || e.key === 'ArrowUp' || e.key === 'ArrowDown' || e.key === 'Escape' || e.key === 'f' || e.key === 'F';
    if (!watched) return;
    e.preventDefault();
    e.stopPropagation();
    if (window.chrome && chrome.webview) chrome.webview.postMessage({ type: 'key', key: e.key, repeat: !!e.repeat });
  }, true);
  document.addEventListener('dblclick', function (e) {
    if ((location.hostname || '') === 'velnozo.local') return;
    e.preventDefault();
    e.stopPropagation();
    if (window.chrome && chrome.webview) chrome.webview.postMessage({ type: 'fullscreen' });
  }, true);
})();
""";
}
