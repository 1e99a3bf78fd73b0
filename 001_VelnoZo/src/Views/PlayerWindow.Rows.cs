using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using GongSolutions.Wpf.DragDrop;
using VelnoZo.Core;
using VelnoZo.Services;
using WinForms = System.Windows.Forms;

namespace VelnoZo.Views
{
    public partial class PlayerWindow : Window, IDropTarget
    {
        /// <summary>
        /// One card per magnet task, identified by Hash. Fraction starts at 0 and Listed starts
        /// false until code elsewhere changes them.
        /// </summary>
        private sealed class MagnetTaskRow
        {
            public string Hash;
            public Border Card;
            public TextBlock Title;
            public TextBlock Percent;
            public TextBlock Status;
            public Border Fill;
            public FrameworkElement Track;
            public StackPanel Files;
            public Button Pause;
            public Button Resume;
            public double Fraction = 0.0;
            public bool Listed = false;
        }

        private static readonly SolidColorBrush MagnetTrackBrush = FreezeBrush(Color.FromRgb(0x2A, 0x30, 0x3C));
        private static readonly SolidColorBrush MagnetFillBrush = FreezeBrush(Color.FromRgb(0x3A, 0x7B, 0xD5));
        private static readonly SolidColorBrush MagnetInkBrush = FreezeBrush(Color.FromRgb(0xF2, 0xF4, 0xF8));
        private static readonly SolidColorBrush MagnetMutedBrush = FreezeBrush(Color.FromRgb(0x9A, 0xA3, 0xB2));
        private static readonly SolidColorBrush MagnetFaintBrush = FreezeBrush(Color.FromRgb(0x6E, 0x78, 0x88));
        private static readonly string[] VideoFitModes = new[] { "fit", "16:9", "fill", "original" };
        /// <summary>
        /// Matching ignores case, so ".MKV" counts as well as ".mkv". The audio entries repeat
        /// PlaylistRow.AudioExtensions, so a format added to one set is not seen by the other.
        /// </summary>
        private static readonly HashSet<string> DropMediaExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".mp4", ".mkv", ".avi", ".mov", ".flv", ".wmv", ".webm", ".ts", ".m4v", ".mpg", ".mpeg", ".rmvb",
            ".mp3", ".flac", ".wav", ".aac", ".m4a", ".ogg", ".opus", ".wma", ".ape", ".aiff", ".alac"
        };

        private static readonly Color ShellBackground = Color.FromRgb(0x0E, 0x10, 0x14);

        private static string ProxyServerArgument(string proxy)
        {
            if (string.IsNullOrWhiteSpace(proxy)
                || !Uri.TryCreate(proxy.Trim(), UriKind.Absolute, out var uri)
                || uri.Port <= 0)
            {
                return "";
            }

            // IdnHost gives an IPv6 address without brackets, so they are added back; otherwise
            // the host:port join would be ambiguous.
            var host = uri.HostNameType == UriHostNameType.IPv6 ? "[" + uri.IdnHost + "]" : uri.Host;
            return uri.Scheme.ToLowerInvariant() + "://" + host + ":" + uri.Port.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Wraps a raw window handle as a WinForms IWin32Window, so a WinForms dialog can take a
        /// window known only by its handle as its owner.
        /// </summary>
        private sealed class NativeDialogOwner : WinForms.IWin32Window
        {
            internal NativeDialogOwner(IntPtr handle) => Handle = handle;

            public IntPtr Handle { get; }
        }

        /// <summary>
        /// Binding wrapper around a MediaItem. Name, KindGlyph and FormatLabel are fixed at
        /// construction, so a change to the item's name or source is not reflected afterwards.
        /// </summary>
        private sealed class PlaylistRow : INotifyPropertyChanged
        {
            private bool _isPlaying;

            public PlaylistRow(MediaItem item)
            {
                Item = item;
                Name = BuildName(item);
                KindGlyph = BuildKind(item);
                FormatLabel = BuildFormat(item);
            }

            public MediaItem Item { get; }

            public string Name { get; }

            public string KindGlyph { get; }

            /// <summary>
            /// The source kind for links, otherwise the upper-cased file
            /// extension.
            /// </summary>
            public string FormatLabel { get; }

            public bool IsPlaying
            {
                get => _isPlaying;
                set
                {
                    // Skips the notification when the value is unchanged, so re-setting the same
                    // playing state does not refresh bound views.
                    if (_isPlaying == value)
                    {
                        return;
                    }

                    _isPlaying = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsPlaying)));
                }
            }

            /// <summary>
            /// Length · format · the share notice when one applies.
            /// </summary>
            public string Meta
            {
                get
                {
                    // Joins whichever of length, format and share notice are non-empty with " · ".
                    // For example, 95 seconds on an mp4 with no notice gives "01:35 · MP4".
                    var length = Clock(Item.DurationSeconds);
                    var notice = FriendShare.DisabledCopy(Item.ShareState);
                    if (length.Length > 0 && FormatLabel.Length > 0 && notice.Length > 0)
                    {
                        return length + " · " + FormatLabel + " · " + notice;
                    }

                    if (length.Length > 0 && FormatLabel.Length > 0)
                    {
                        return length + " · " + FormatLabel;
                    }

                    if (length.Length > 0 && notice.Length > 0)
                    {
                        return length + " · " + notice;
                    }

                    if (FormatLabel.Length > 0 && notice.Length > 0)
                    {
                        return FormatLabel + " · " + notice;
                    }

                    if (length.Length > 0)
                    {
                        return length;
                    }

                    // Only one piece, or none, is non-empty here, so this returns that piece or an
                    // empty string.
                    return notice.Length > 0 ? notice : FormatLabel;
                }
            }

            /// <summary>
            /// A duration landing after the row was built — folded into the
            /// length piece of Meta.
            /// </summary>
            public void NotifyDuration() => NotifyMeta();

            public void NotifyMeta() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Meta)));

            public event PropertyChangedEventHandler PropertyChanged;

            private static readonly HashSet<string> AudioExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                ".mp3", ".flac", ".wav", ".aac", ".m4a", ".ogg", ".opus", ".wma", ".ape", ".aiff", ".alac"
            };

            private static string BuildName(MediaItem item)
            {
                // For a file DisplayName is usually just the file name, so
                // trim the extension here too.
                var name = item.DisplayName;
                if (string.IsNullOrWhiteSpace(name))
                {
                    // With no display name, a local file falls back to the file name of its path
                    // and any other kind to the raw source.
                    name = item.Kind == PlaybackSourceKind.LocalFile
                        ? Path.GetFileName(item.Source)
                        : item.Source;
                }

                if (item.Kind == PlaybackSourceKind.LocalFile && !string.IsNullOrWhiteSpace(name))
                {
                    // A name such as ".mkv" has an empty stem, so the check lets it fall through
                    // and show ".mkv" rather than nothing.
                    var stem = Path.GetFileNameWithoutExtension(name);
                    if (!string.IsNullOrWhiteSpace(stem))
                    {
                        return stem;
                    }
                }

                if (!string.IsNullOrWhiteSpace(name))
                {
                    return name;
                }

                // Reached only when the name is still blank, so the raw source, possibly empty, is
                // the last resort.
                return item.Source;
            }

            private static string BuildKind(MediaItem item)
            {
                // Every kind other than a local file, magnets and remote files included, gets the
                // link glyph without looking at the extension.
                if (item.Kind != PlaybackSourceKind.LocalFile)
                {
                    return "link";
                }

                return AudioExtensions.Contains(Extension(item))
                    ? "audio"
                    : "video";
            }

            private static string BuildFormat(MediaItem item)
            {
                // Link, HLS, magnet and remote sources get fixed labels. A local file, or any kind
                // not listed, falls through to the extension.
                switch (item.Kind)
                {
                    case PlaybackSourceKind.HttpUrl:
                        return "链接";
                    case PlaybackSourceKind.HlsUrl:
                        return "HLS";
                    case PlaybackSourceKind.Magnet:
                        return "磁力";
                    case PlaybackSourceKind.RemoteFile:
                        return "远程";
                }

                var extension = Extension(item);
                // "movie.mkv" gives "MKV". A file with no extension gets the fixed fallback label
                // instead of an empty string.
                return extension.Length == 0 ? "视频" : extension.TrimStart('.').ToUpperInvariant();
            }

            private static string Extension(MediaItem item)
            {
                string extension = "";
                // Fall back to DisplayName when Source yields no extension,
                // then to no extension at all.
                try
                {
                    // GetExtension can throw ArgumentException on characters it rejects in a path.
                    // Catching it leaves the extension empty so the DisplayName fallback is tried.
                    extension = Path.GetExtension(item.Source ?? "");
                }
                catch (ArgumentException)
                {
                }

                if (string.IsNullOrEmpty(extension))
                {
                    try
                    {
                        extension = Path.GetExtension(item.DisplayName ?? "");
                    }
                    catch (ArgumentException)
                    {
                    }
                }

                return extension ?? "";
            }

            private static string Clock(double seconds)
            {
                // Durations of one second or less, NaN or infinity are treated as unknown and
                // shown as nothing.
                if (seconds <= 1 || double.IsNaN(seconds) || double.IsInfinity(seconds))
                {
                    return "";
                }

                var span = TimeSpan.FromSeconds(seconds);
                // Hours come from TotalHours and are not padded. So 3725 s gives "1:02:05" and
                // 90000 s gives "25:00:00", while anything under an hour is mm:ss, such as 95 s
                // giving "01:35".
                return span.TotalHours >= 1
                    ? string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}", (int)span.TotalHours, span.Minutes, span.Seconds)
                    : string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}", span.Minutes, span.Seconds);
            }
        }
    }
}
