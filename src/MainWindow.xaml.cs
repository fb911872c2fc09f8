/*
 * Plays a video stored in a password-protected zip archive. A zip can arrive from the command
 * line, the open dialog or a drag-and-drop, and LoadZip lists its video entries using ZipPassword.
 * A single entry plays at once, while several fill a picker whose selection calls PlayEntry.
 * PlayEntry reopens the archive, extracts the chosen entry to a temporary file and points the
 * media element at it. A 250 ms timer mirrors the playback position into the seek slider and time
 * text, and pauses its updates while the user drags the thumb. Extracted files are recorded in
 * _tempFiles, and deletion is attempted when the window closes, after the player has been stopped
 * and closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using SharpCompress.Archives;
using SharpCompress.Archives.Zip;
using SharpCompress.Common;
using SharpCompress.Readers;

namespace SealTrainingViewer
{
    public partial class MainWindow : Window
    {
        // Path to a zip passed on the command line; consumed once the
        // window has finished loading and the control layout is settled.
        public string? PendingZipPath { get; set; }

        /// <summary>
        /// Paths of every fully extracted temp video; they stay on disk until CleanupTempFiles runs
        /// at close.
        /// </summary>
        private readonly List<string> _tempFiles = new();

        /// <summary>
        /// Used for both listing in LoadZip and extraction in PlayEntry; errors that
        /// IsBadPasswordException accepts are reported as an unlock failure.
        /// </summary>
        private const string ZipPassword = "ZIP_PASSWORD_PLACEHOLDER";

        /// <summary>
        /// Compared case-insensitively by IsVideoFile, so "Clip.MP4" matches.
        /// </summary>
        private static readonly string[] VideoExtensions =
            { ".mp4", ".m4v", ".mov", ".mkv", ".avi", ".wmv" };
        private readonly DispatcherTimer _positionTimer;
        /// <summary>
        /// True from the seek slider's drag start to its completion; PositionTimer_Tick skips while
        /// it is set so the thumb isn't pulled back from under the mouse.
        /// </summary>
        private bool _isSeekDragging;

        /// <summary>
        /// Window settings saved on entering fullscreen and read back only on leaving it.
        /// </summary>
        private WindowState _preFullscreenState;
        private WindowStyle _preFullscreenStyle;
        private ResizeMode _preFullscreenResizeMode;

        public MainWindow()
        {
            InitializeComponent();

            // Four ticks a second sets the refresh rate of the position text and slider; PlayEntry
            // starts it and StopPlayback, MediaFailed and Window_Closing stop it.
            _positionTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _positionTimer.Tick += PositionTimer_Tick;

            // Starts the player at the slider's initial volume; later changes go through
            // VolumeSlider_ValueChanged.
            Media.Volume = VolumeSlider.Value;
        }

        /// <summary>
        /// Runs once the window has finished loading, so the drop area and
        /// control layout are already in place when a command-line zip is
        /// queued via PendingZipPath.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // A blank path or one that no longer exists is ignored silently, leaving the empty
            // window.
            if (!string.IsNullOrWhiteSpace(PendingZipPath) && File.Exists(PendingZipPath))
                LoadZip(PendingZipPath);
        }

        #region Open / drag & drop

        private void OpenButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select training video archive",
                Filter = "Zip archives (*.zip)|*.zip|All files (*.*)|*.*"
            };

            if (dialog.ShowDialog(this) == true)
                LoadZip(dialog.FileName);
        }

        private void Window_DragOver(object sender, DragEventArgs e)
        {
            // Shows a copy effect for any file drop whatever its extension; the .zip filter is
            // applied only in Window_Drop.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
                ? DragDropEffects.Copy
                : DragDropEffects.None;
            e.Handled = true;
        }

        private void Window_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0)
                return;

            // Of several dropped files, the first ending in .zip in any case is loaded and the
            // rest are ignored; dropping notes.txt and Course.ZIP loads Course.ZIP.
            var zipPath = paths.FirstOrDefault(p =>
                Path.GetExtension(p).Equals(".zip", StringComparison.OrdinalIgnoreCase));

            if (zipPath is not null)
                LoadZip(zipPath);
            else
                ShowStatus("Drop a .zip file containing the training video.");
        }
        #endregion

        #region Zip loading

        private void LoadZip(string zipPath)
        {
            // Playback and the picker are reset before reading, so a failed load leaves the
            // controls disabled rather than on the previous video.
            StopPlayback();
            HideVideoPicker();
            ShowStatus("Opening archive...");

            try
            {
                using IArchive archive = ArchiveFactory.OpenArchive(zipPath,
                    new ReaderOptions { Password = ZipPassword });
                // Only non-directory entries whose key ends in a listed video extension qualify;
                // files in nested folders count too.
                var videoEntries = archive.Entries.OfType<ZipArchiveEntry>()
                    .Where(entry => !entry.IsDirectory && IsVideoFile(entry.Key))
                    .ToList();

                if (videoEntries.Count == 0)
                {
                    ShowStatus("No video file was found inside this archive.");
                    return;
                }

                // Exactly one video plays straight away, while two or more are listed by key. The
                // archive is disposed when this block ends, which is why PlayEntry reopens it by
                // path.
                if (videoEntries.Count == 1)
                    PlayEntry(zipPath, videoEntries[0].Key);
                else
                    ShowVideoPicker(zipPath, videoEntries.Select(v => v.Key).ToList());
            }
            catch (Exception ex) when (IsBadPasswordException(ex))
            {
                // This handler runs before the general one, so these two exception types get the
                // unlock wording while anything else shows its raw message.
                ShowStatus("Could not unlock this archive. The file may be damaged or was not created for this viewer.");
            }
            catch (Exception ex)
            {
                ShowStatus("Could not open this archive.\n" + ex.Message);
            }
        }

        private void ShowVideoPicker(string zipPath, List<string> entryNames)
        {
            // The archive path travels on the list's Tag so the selection handler knows which file
            // the entry names come from.
            VideoPickerList.Tag = zipPath;
            VideoPickerList.ItemsSource = entryNames;
            VideoPickerList.Visibility = Visibility.Visible;
            ShowStatus(null);
        }

        private void HideVideoPicker()
        {
            VideoPickerList.Visibility = Visibility.Collapsed;
            VideoPickerList.ItemsSource = null;
        }

        private void VideoPickerList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The type checks make any call with no selected string or stored path do nothing.
            if (VideoPickerList.SelectedItem is string entryName &&
                VideoPickerList.Tag is string zipPath)
            {
                HideVideoPicker();
                PlayEntry(zipPath, entryName);
            }
        }

        private void PlayEntry(string zipPath, string entryName)
        {
            ShowStatus("Extracting video...");

            string ext = Path.GetExtension(entryName);
            // A GUID in N format (32 hex digits) keeps names unique while the entry's extension is
            // kept; intro/Lesson1.mp4 becomes SealViewer_ plus 32 hex digits plus .mp4 in the temp
            // folder.
            string tempPath = Path.Combine(Path.GetTempPath(), $"SealViewer_{Guid.NewGuid():N}{ext}");

            try
            {
                using (IArchive archive = ArchiveFactory.OpenArchive(zipPath,
                    new ReaderOptions { Password = ZipPassword }))
                {
                    // The lookup is by exact key; First throws if no entry matches, and the catch
                    // below handles that.
                    var entry = archive.Entries.OfType<ZipArchiveEntry>()
                        .First(en => en.Key == entryName);

                    // Both streams are disposed when the inner block ends, so the temp file is
                    // closed before the media element opens it.
                    using var output = File.Create(tempPath);
                    using Stream stream = entry.OpenEntryStream();
                    stream.CopyTo(output);
                }

                // Recorded only after a complete copy, so failed extractions never enter the list.
                _tempFiles.Add(tempPath);
            }
            catch (Exception ex)
            {
                // A partly written file is removed; a delete error is swallowed so the extraction
                // error still reaches the status line.
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }

                ShowStatus(IsBadPasswordException(ex)
                    ? "Could not unlock this archive. The file may be damaged or was not created for this viewer."
                    : "Could not extract the video.\n" + ex.Message);
                return;
            }

            ShowStatus(null);
            // Duration is unknown at this point; Media_MediaOpened later sets the slider's range.
            Media.Source = new Uri(tempPath);
            Media.Play();

            PlayPauseButton.IsEnabled = true;
            StopButton.IsEnabled = true;
            PlayPauseButton.Content = "Pause";
            _positionTimer.Start();
        }

        /// <summary>
        /// Both SharpCompress types get the unlock message, so a damaged archive reads the same as
        /// a wrong password.
        /// </summary>
        private static bool IsBadPasswordException(Exception ex)
            => ex is SharpCompress.Common.CryptographicException or SharpCompress.Common.InvalidFormatException;

        private static bool IsVideoFile(string? name)
            => name is not null &&
               VideoExtensions.Contains(Path.GetExtension(name), StringComparer.OrdinalIgnoreCase);

        private void ShowStatus(string? message)
        {
            // Null or empty collapses the status text, which is how callers clear it.
            if (string.IsNullOrEmpty(message))
            {
                StatusText.Visibility = Visibility.Collapsed;
            }
            else
            {
                StatusText.Text = message;
                StatusText.Visibility = Visibility.Visible;
            }
        }
        #endregion

        #region Playback controls

        private void PlayPauseButton_Click(object sender, RoutedEventArgs e)
        {
            if (Media.Source is null) return;

            // The button caption holds the play state: "Pause" means the video is playing.
            if (PlayPauseButton.Content as string == "Pause")
            {
                Media.Pause();
                PlayPauseButton.Content = "Play";
            }
            else
            {
                Media.Play();
                PlayPauseButton.Content = "Pause";
            }
        }

        private void StopButton_Click(object sender, RoutedEventArgs e)
            => StopPlayback();

        private void StopPlayback()
        {
            // Stop is skipped when nothing has been loaded yet, as on the first LoadZip.
            if (Media.Source is not null)
                Media.Stop();

            _positionTimer.Stop();
            PlayPauseButton.Content = "Play";
            PlayPauseButton.IsEnabled = false;
            StopButton.IsEnabled = false;
            // The displays reset but Media.Source is kept, so Source checks elsewhere still pass
            // until a new file loads.
            SeekSlider.Value = 0;
            CurrentTimeText.Text = "00:00";
            TotalTimeText.Text = "00:00";
        }

        private void Media_MediaOpened(object sender, RoutedEventArgs e)
        {
            // Without a known length, the slider's Maximum stays unchanged.
            if (Media.NaturalDuration.HasTimeSpan)
            {
                SeekSlider.Maximum = Media.NaturalDuration.TimeSpan.TotalSeconds;
                TotalTimeText.Text = FormatTime(Media.NaturalDuration.TimeSpan);
            }
        }

        private void Media_MediaEnded(object sender, RoutedEventArgs e)
        {
            // The video rewinds and the caption shows "Play", so the next click restarts it; the
            // timer keeps running and shows 00:00.
            Media.Stop();
            PlayPauseButton.Content = "Play";
        }

        private void Media_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            _positionTimer.Stop();
            // ErrorException may be null, leaving only the first line.
            ShowStatus("This video could not be played.\n" + e.ErrorException?.Message);
        }

        private void PositionTimer_Tick(object? sender, EventArgs e)
        {
            if (_isSeekDragging || Media.Source is null)
                return;

            CurrentTimeText.Text = FormatTime(Media.Position);
            // Value and Maximum are both in seconds, so 90 s into a 600 s video puts the thumb at
            // 15% of the track.
            SeekSlider.Value = Media.Position.TotalSeconds;
        }

        private void SeekSlider_DragStarted(object sender, MouseButtonEventArgs e)
            => _isSeekDragging = true;

        private void SeekSlider_DragCompleted(object sender, MouseButtonEventArgs e)
        {
            _isSeekDragging = false;
            // The seek is applied once, on release, from the slider value in seconds.
            if (Media.Source is not null)
                Media.Position = TimeSpan.FromSeconds(SeekSlider.Value);
        }

        private void VolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
            => Media.Volume = e.NewValue;

        private void FullscreenButton_Click(object sender, RoutedEventArgs e)
        {
            // A borderless style acts as the fullscreen flag here.
            if (WindowStyle != WindowStyle.None)
            {
                _preFullscreenState = WindowState;
                _preFullscreenStyle = WindowStyle;
                _preFullscreenResizeMode = ResizeMode;

                WindowStyle = WindowStyle.None;
                ResizeMode = ResizeMode.NoResize;
                WindowState = WindowState.Maximized;
                FullscreenButton.Content = "Exit Fullscreen";
            }
            else
            {
                WindowStyle = _preFullscreenStyle;
                ResizeMode = _preFullscreenResizeMode;
                WindowState = _preFullscreenState;
                FullscreenButton.Content = "Fullscreen";
            }
        }

        private static string FormatTime(TimeSpan ts)
            => ts.Hours > 0 ? ts.ToString(@"hh\:mm\:ss") : ts.ToString(@"mm\:ss");
        #endregion

        #region Cleanup

        private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // The timer stops first so no tick reads the player while it is being closed.
            _positionTimer.Stop();
            try
            {
                Media.Stop();
                Media.Close();
            }
            catch
            {
                // ignore cleanup errors on shutdown
            }

            // Runs after Media.Close so the file last played is no longer held open by the player.
            CleanupTempFiles();
        }

        private void CleanupTempFiles()
        {
            // Each file is tried on its own; a failure leaves that file on disk and moves on.
            foreach (var file in _tempFiles)
            {
                try
                {
                    if (File.Exists(file))
                        File.Delete(file);
                }
                catch
                {
                    // best effort; file may still be in use
                }
            }
            // The list is emptied even for files that could not be deleted.
            _tempFiles.Clear();
        }
        #endregion
    }
}
