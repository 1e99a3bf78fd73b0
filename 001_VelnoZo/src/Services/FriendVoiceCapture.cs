/*
 * Records microphone audio through the Windows MCI string interface, using one fixed device alias
 * and static state, so only one capture exists per process. TryStart calls Close to end any
 * earlier session, creates the target folder, opens a new waveaudio device, asks for 16 kHz mono
 * 16-bit and starts recording. TryStop stops and saves to the stored path, measures elapsed
 * wall-clock time and checks the file; Cancel closes the device and deletes the file. TryStop and
 * Cancel both finish through Close, which clears the flag and the path. Failures come back as
 * false plus a user-facing message, not as exceptions.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using VelnoZo.Core;

namespace VelnoZo.Services;

/// <summary>
/// Windows MCI waveaudio only. No bundled recorder binary; missing microphone permission
/// returns a Chinese error instead of an exception dialog.
/// </summary>
internal static class FriendVoiceCapture
{
    /// <summary>
    /// Every MCI command names the device by this alias, so a new open needs the previous one
    /// closed first.
    /// </summary>
    private const string Alias = "kankanvoice";
    /// <summary>
    /// UTC start time; TryStop subtracts it from the current time to get the duration.
    /// </summary>
    private static DateTimeOffset _started;

    /// <summary>
    /// mciSendString returns 0 on success and a nonzero MCI error code otherwise; callers here only
    /// test for zero.
    /// </summary>
    [DllImport("winmm.dll", EntryPoint = "mciSendStringW", CharSet = CharSet.Unicode)]
    private static extern int mciSendString(string command, StringBuilder? returnString, int returnLength, nint hwndCallback);

    public static bool IsRecording { get; private set; }

    /// <summary>Start capturing microphone audio into the given path.</summary>
    public static bool TryStart(string path, out string error)
    {
        error = null!;
        // Releases a session left over from an unfinished earlier capture before a new open.
        Close();
        var target = (path ?? "").Trim();
        if (target.Length == 0)
        {
            error = "没有读到这段语音。";
            return false;
        }
        try
        {
            var directory = Path.GetDirectoryName(target);
            if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            error = "没有读到这段语音。";
            return false;
        }

        // Any nonzero result from opening the device is reported with the permission message.
        if (Send($"open new type waveaudio alias {Alias}") != 0)
        {
            error = "没有录音权限，请在系统设置里打开麦克风。";
            return false;
        }
        // Compact PCM: easy for recipients to play on every Windows machine.
        Send($"set {Alias} time format ms bitspersample 16 channels 1 samplespersec 16000");
        // The result of the format command above is not checked; success is judged only by whether
        // recording starts.
        if (Send($"record {Alias}") != 0)
        {
            // Recording never started, so Close releases the alias that was just opened.
            Close();
            error = "没有录音权限，请在系统设置里打开麦克风。";
            return false;
        }
        // The path is stored only after recording has started; TryStop saves to it.
        _path = target;
        _started = DateTimeOffset.UtcNow;
        IsRecording = true;
        return true;
    }

    /// <summary>Stop, save, and measure the capture.</summary>
    public static bool TryStop(out string path, out int seconds, out string error)
    {
        path = _path;
        seconds = 0;
        error = null!;
        if (!IsRecording)
        {
            error = "没有读到这段语音。";
            return false;
        }
        try
        {
            Send($"stop {Alias}");
            // Elapsed seconds rounded half away from zero: 2.5 s gives 3 and 0.4 s gives 0.
            var measured = (int)Math.Round(
                (DateTimeOffset.UtcNow - _started).TotalSeconds,
                MidpointRounding.AwayFromZero);
            // Double quotes are removed because the path is wrapped in quotes inside the MCI
            // command.
            var quoted = path.Replace("\"", "");
            // A blank path skips the save; the file check further down then fails the call.
            if (!string.IsNullOrWhiteSpace(path) && Send($"save {Alias} \"{quoted}\"") != 0)
            {
                error = "没有读到这段语音。";
                return false;
            }
            seconds = Math.Max(0, measured);
            // A zero measurement (under half a second) falls back to the WAV duration, floored at
            // 1 second when the file reports any positive length.
            if (seconds <= 0 && File.Exists(path))
            {
                // Fall back to the duration read from the saved WAV file.
                try
                {
                    var bytes = File.ReadAllBytes(path);
                    var fromFile = FriendChatVoice.DurationOf(bytes, "audio/wav");
                    if (fromFile > 0)
                    {
                        seconds = Math.Max(1, (int)Math.Round(fromFile, MidpointRounding.AwayFromZero));
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Keep the measured value.
                }
            }
            // Checked after saving, so a missing or empty file fails the call even when every MCI
            // command returned 0.
            if (!File.Exists(path) || new FileInfo(path).Length == 0)
            {
                error = "没有读到这段语音。";
                return false;
            }
            return true;
        }
        finally
        {
            // Runs on every return, success or failure, so the alias is closed and the stored path
            // cleared.
            Close();
        }
    }

    /// <summary>Stop without a file (user tapped the mic off to cancel).</summary>
    public static void Cancel()
    {
        // Read before Close, because Close blanks the stored path.
        var path = _path;
        Close();
        try
        {
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Best-effort temp cleanup.
        }
    }

    private static void Close()
    {
        if (IsRecording)
        {
            // Stop is sent only while recording; close is sent every time, even when nothing is
            // open, and its result is ignored.
            Send($"stop {Alias}");
        }
        Send($"close {Alias}");
        IsRecording = false;
        _path = "";
    }

    private static int Send(string command, StringBuilder? buffer = null)
    {
        // No callback window is given, and the buffer length is 0 when no return buffer is passed.
        return mciSendString(command, buffer, buffer?.Capacity ?? 0, nint.Zero);
    }

    /// <summary>
    /// Empty whenever no recording is active; Close resets it.
    /// </summary>
    private static string _path = "";
}
