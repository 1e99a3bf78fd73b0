/*
 * Keeps the display and system awake while playback runs. SetPlaying ignores repeated states and
 * calls Apply only on a change. The Windows subclass maps that change to SetThreadExecutionState,
 * releasing the request when playback stops.
 */
using System.Runtime.InteropServices;

namespace VelnoZo.Infrastructure;

/// <summary>播放时不让屏幕变暗、系统睡眠；停下就放开。</summary>
public abstract class PlaybackWake
{
    private bool _playing;

    public void SetPlaying(bool playing)
    {
        // Repeated calls with the same state return early, so Apply runs only on a transition.
        if (_playing == playing) return;
        _playing = playing;
        Apply(playing);
    }

    protected abstract void Apply(bool awake);
}

public static class WindowsPlaybackWake
{
    public static PlaybackWake Create() => new ThreadState();

    private sealed class ThreadState : PlaybackWake
    {
        private const uint EsContinuous = 0x80000000;
        private const uint EsSystemRequired = 0x00000001;
        private const uint EsDisplayRequired = 0x00000002;

        protected override void Apply(bool awake)
        {
            try
            {
                // Continuous together with the requirement flags keeps the request in force;
                // continuous alone clears it.
                SetThreadExecutionState(awake ? EsContinuous | EsSystemRequired | EsDisplayRequired : EsContinuous);
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                AppLog.Info("没法保持屏幕常亮 " + ex.Message);
            }
        }

        [DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint flags);
    }
}
