/*
 * Drives MpvPlayerService through libmpv on Linux. The static constructor writes an ALSA config
 * whose default output is a null device and maps the "libmpv-2" import to libmpv.so.2. The tests
 * then play a generated WAV and a generated Y4M clip, polling the player through WaitFor. They
 * check duration, seeking, pausing, subtitle listing and the on-screen width of the picture.
 */
using System.Buffers.Binary;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using VelnoZo.Infrastructure;

namespace VelnoZo.Tests.App;

// The play job through the real engine: Debian's libmpv stands for libmpv-2.dll, ALSA plays into a null device.
public sealed class MpvPlayerServiceTests : IDisposable
{
    /// <summary>
    /// Shared by both tests; the static field initializer runs before the static constructor body.
    /// </summary>
    private static readonly string Folder = Directory.CreateTempSubdirectory("velnozo-mpv-").FullName;

    static MpvPlayerServiceTests()
    {
        var alsa = Path.Combine(Folder, "asound.conf");
        File.WriteAllText(alsa, "pcm.!default { type null }\n");
        // setenv from libc changes the native process environment that ALSA reads. On Unix,
        // Environment.SetEnvironmentVariable changes only .NET's own copy.
        setenv("ALSA_CONFIG_PATH", alsa, 1);
        NativeLibrary.SetDllImportResolver(typeof(MpvPlayerService).Assembly, (name, assembly, path) =>
            name == "libmpv-2" ? NativeLibrary.Load("libmpv.so.2") : IntPtr.Zero);
    }

    /// <summary>
    /// xUnit makes a new class instance per test, so each test gets its own player, released in
    /// Dispose.
    /// </summary>
    private readonly MpvPlayerService _player = new(hardwareDecoding: false);

    public void Dispose() => _player.Dispose();

    [Fact]
    public void PlaysSeeksPausesAndResumesAWavFile()
    {
        var wav = Path.Combine(Folder, "tone.wav");
        WriteTone(wav, seconds: 3);

        _player.Play(wav, startPaused: true);
        Assert.True(WaitFor(() => _player.GetDuration() > 0), "no duration");
        Assert.InRange(_player.GetDuration(), 2.9, 3.1);
        Assert.False(_player.IsPlaying());

        _player.Seek(1.5);
        // The position is polled until it is within 0.05 s of 1.5, rather than read once.
        Assert.True(WaitFor(() => Math.Abs(_player.GetPosition() - 1.5) < 0.05), "position " + _player.GetPosition());

        _player.Resume();
        Assert.True(WaitFor(() => _player.IsPlaying()), "did not resume");
        _player.Pause();
        Assert.False(_player.IsPlaying());
        // The first sleep lets the pause settle. The position must then stay the same, to three
        // decimals, over the next 300 ms.
        Thread.Sleep(200);
        var paused = _player.GetPosition();
        Thread.Sleep(300);
        Assert.Equal(paused, _player.GetPosition(), 3);
    }

    [Fact]
    public void FitKeepsTheFileAspectAndSameNameSubtitlesAreListedOnce()
    {
        // 64x48 with 4:3 pixels: a 16:9 picture, 85 px wide on screen.
        var clip = Path.Combine(Folder, "clip.y4m");
        // A 4:2:0 frame is 64*48 luma bytes plus half as much again for chroma, 4608 bytes.
        // Twenty-five such frames at 25 fps make one second.
        var frame = new byte[64 * 48 * 3 / 2];
        File.WriteAllBytes(clip, [.. "YUV4MPEG2 W64 H48 F25:1 Ip A4:3 C420jpeg\n"u8,
            .. Enumerable.Repeat<byte[]>([.. "FRAME\n"u8, .. frame], 25).SelectMany(f => f)]);
        foreach (var name in new[] { "clip.srt", "clip_cn.srt" })
            File.WriteAllText(Path.Combine(Folder, name), "1\n00:00:00,000 --> 00:00:01,000\n你好\n");

        // Loading the same clip four times checks that reloading never lists a subtitle file
        // twice. The count must reach 2 and still be 2 after 300 ms.
        for (var run = 0; run < 4; run++)
        {
            _player.Play(clip, startPaused: true);
            _player.SetVideoFit("fit");
            _player.TryLoadSubtitleAutomatically(clip);
            Assert.True(WaitFor(() => _player.GetSubtitleTracks().Count >= 2), "subtitles missing in run " + run);
            Thread.Sleep(300);
            Assert.Equal(2, _player.GetSubtitleTracks().Count);
        }
        var shot = Path.Combine(Folder, "fit.png");
        Assert.True(WaitFor(() => _player.TakeScreenshot(shot)), "no picture");
        // A PNG's IHDR width is the big-endian int at byte 16. 64 pixels times 4/3 is 85.3, so a
        // width of 85 shows that fit kept the pixel aspect.
        Assert.Equal(85, BinaryPrimitives.ReadInt32BigEndian(File.ReadAllBytes(shot).AsSpan(16, 4)));
    }

    /// <summary>
    /// Polls every 50 ms for up to 10 s, then checks once more so a late success still counts.
    /// </summary>
    private static bool WaitFor(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        while (DateTime.UtcNow < until)
        {
            if (done()) return true;
            Thread.Sleep(50);
        }
        return done();
    }

    private static void WriteTone(string path, int seconds) => File.WriteAllBytes(path, Tone(seconds));

    /// <summary>A 440 Hz mono 16-bit WAV of the given length.</summary>
    internal static byte[] Tone(int seconds)
    {
        const int rate = 8000;
        var samples = rate * seconds;
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream, Encoding.ASCII);
        writer.Write("RIFF"u8);
        // The RIFF size is 36 header bytes plus the data. For 2 s at 8000 samples per second that
        // is 16000 samples, 32000 data bytes and 32036 here.
        writer.Write(36 + samples * 2);
        writer.Write("WAVEfmt "u8);
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(rate);
        // The byte rate is rate * 2 for one 16-bit channel, with a block align of 2 bytes.
        writer.Write(rate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(samples * 2);
        for (var i = 0; i < samples; i++)
            writer.Write((short)(Math.Sin(2 * Math.PI * 440 * i / rate) * 8000));
        writer.Flush();
        return stream.ToArray();
    }

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);
}
