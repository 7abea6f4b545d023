/*
 * Runs a launcher window that, once loaded, downloads a version manifest, checks each listed file
 * against the local copy by existence and MD5, and downloads replacements into the application
 * folder while updating a progress bar and status text. A file that cannot be overwritten because
 * this process holds it is staged beside its target as a ".new" file. A generated batch script
 * swaps these files in after the process exits and then restarts the launcher with --focus. A
 * one-permit semaphore keeps the Loaded handler and the retry button from running updates at the
 * same time. btnDangNhap is enabled only when the last run set updateCompleted. Other handlers
 * start executables whose paths are kept in an ini-backed AutoConfig, load news from trangchu,
 * open links and animate a dashed border.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;

namespace AutoUpdate
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Base URL that version.xml and relative manifest entries are combined onto. It is static
        /// and mutable: TryUpdateLinkTaiUpdateFromGithubAsync replaces it for the rest of the
        /// process once the first manifest download fails.
        /// </summary>
        private static string linktaiupdate = "https://launcher-host.example/update/";
        /// <summary>
        /// Width of imgLoadingFill at 100 percent; both progress setters scale it linearly, so 50
        /// percent gives 222.5.
        /// </summary>
        private const double LoadingMaxWidth = 445.0;
        private readonly MainViewModel vm = new MainViewModel();
        private readonly AutoConfig autoConfig;
        private readonly string autoConfigPath;
        private readonly string baseDir;
        /// <summary>
        /// Border size and stroke thickness used by StartGoldenTrail to work out the perimeter the
        /// dash patterns run along.
        /// </summary>
        private const double GridWidthPx = 582.0;
        private const double GridHeightPx = 377.0;
        private const double StrokeThicknessPx = 2.0;
        /// <summary>
        /// Set true only when CheckAndUpdateAsync reaches its success path; read afterwards to
        /// enable btnDangNhap.
        /// </summary>
        private bool updateCompleted;
        /// <summary>
        /// True when the process was started with --focus, which the restart script always passes.
        /// </summary>
        private readonly bool focusOnStart;
        /// <summary>
        /// Single permit; RunUpdateAsync takes it with a zero timeout, so a second concurrent call
        /// returns at once instead of queuing.
        /// </summary>
        private readonly SemaphoreSlim updateSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Used to build the desktop shortcut file name and passed to ShortcutHelper.CreateLnk.
        /// </summary>
        private readonly string tenvolam = "Sample Server";
        /// <summary>
        /// Page fetched by LoadNoiDungTinTuc for news and opened by
        /// TrangChuGrid_MouseLeftButtonDown.
        /// </summary>
        private readonly string trangchu = "https://homepage.example/";
        /// <summary>
        /// Text file whose whole trimmed content becomes the new linktaiupdate when the current
        /// base URL fails.
        /// </summary>
        private static readonly string linkgithub = "https://mirror-host.example/linktaiupdateduphong.ini";

        public MainWindow()
        {
            // The config is read and its missing keys are filled before InitializeComponent builds
            // the UI.
            baseDir = AppDomain.CurrentDomain.BaseDirectory;
            autoConfigPath = Path.Combine(baseDir, "auto_config.ini");
            autoConfig = AutoConfig.Load(autoConfigPath);
            EnsureAutoConfigDefaults();

            InitializeComponent();
            DataContext = vm;
            EnsureDesktopShortcut();

            // Stays disabled until an update run succeeds; AutoUpdate_Loaded and RunUpdateAsync
            // set it from updateCompleted.
            btnDangNhap.IsEnabled = false;

            // Element 0 is the executable path, so it never equals --focus; the match ignores
            // case.
            var args = Environment.GetCommandLineArgs();
            focusOnStart = args.Any(a => string.Equals(a, "--focus", StringComparison.OrdinalIgnoreCase));
            if (focusOnStart)
                ContentRendered += MainWindow_ContentRendered;
        }

        /// <summary>
        /// Brings the restarted launcher to the front after its first render.
        /// </summary>
        private void MainWindow_ContentRendered(object? sender, EventArgs e)
        {
            try
            {
                // Unsubscribes first so the handler runs only once.
                ContentRendered -= MainWindow_ContentRendered;
                if (WindowState == WindowState.Minimized)
                    WindowState = WindowState.Normal;
                Show();
                Activate();
                // Turning Topmost on and then off raises the window above others without leaving
                // it pinned on top.
                Topmost = true;
                Topmost = false;
                Focus();
            }
            catch
            {
            }
        }

        private static string GetVersionXmlUrl(string updateBaseUrl)
        {
            return Updater.CombineUrl(updateBaseUrl, "version.xml");
        }

        /// <summary>
        /// Trims the input and appends a slash when one is missing. Null or blank input yields an
        /// empty string, and " host/upd " becomes "host/upd/".
        /// </summary>
        private static string NormalizeBaseUrl(string raw)
        {
            var s = (raw ?? "").Trim();
            if (s.Length == 0) return s;
            return s.EndsWith("/") ? s : s + "/";
        }

        /// <summary>
        /// Fetches the fallback file and, if its trimmed content is not blank, stores it as
        /// linktaiupdate. Any request failure returns false and leaves the old base URL in place.
        /// </summary>
        private static async Task<bool> TryUpdateLinkTaiUpdateFromGithubAsync(HttpClient http)
        {
            if (string.IsNullOrWhiteSpace(linkgithub))
                return false;
            try
            {
                var content = await http.GetStringAsync(linkgithub);
                var newBaseUrl = NormalizeBaseUrl(content);
                if (string.IsNullOrWhiteSpace(newBaseUrl))
                    return false;
                linktaiupdate = newBaseUrl;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sets vm.StatusText from any thread; null or whitespace becomes an empty string. With
        /// flushUi, the Invoke at Render priority gives queued items of that priority or higher a
        /// chance to run. This lets the new text be drawn before a blocking step such as a
        /// MessageBox or shutdown.
        /// </summary>
        private void SetStatus(string text, bool flushUi = false)
        {
            var v = string.IsNullOrWhiteSpace(text) ? "" : text.Trim();
            if (Dispatcher.CheckAccess())
            {
                vm.StatusText = v;
                if (flushUi)
                    Dispatcher.Invoke(() => { }, DispatcherPriority.Render);
            }
            else if (flushUi)
            {
                Dispatcher.Invoke(() => vm.StatusText = v, DispatcherPriority.Render);
            }
            else
            {
                Dispatcher.Invoke(() => vm.StatusText = v);
            }
        }

        /// <summary>
        /// Returns the first standalone run of three digits in the exception message, then in the
        /// inner exception's message, otherwise "UNKNOWN". Only one inner level is checked. For a
        /// message "Lỗi tải version.xml (404)" the result is "404", so a code survives being
        /// rewrapped into a new message.
        /// </summary>
        private static string GetSafeErrorCode(Exception ex)
        {
            var s = ex.Message ?? "";
            var m = Regex.Match(s, @"\b(\d{3})\b");
            if (m.Success) return m.Groups[1].Value;
            if (ex.InnerException != null)
            {
                s = ex.InnerException.Message ?? "";
                m = Regex.Match(s, @"\b(\d{3})\b");
                if (m.Success) return m.Groups[1].Value;
            }
            return "UNKNOWN";
        }

        /// <summary>
        /// Tries version.xml under the current base URL. On any failure it refreshes the base URL
        /// from linkgithub and retries once. The thrown code comes from the retry when it ran,
        /// otherwise from the first failure.
        /// </summary>
        private async Task<byte[]> DownloadVersionXmlWithFallbackAsync(HttpClient http)
        {
            Exception? lastError = null;
            try
            {
                var url = GetVersionXmlUrl(linktaiupdate);
                SetStatus("Đang tải version.xml...");
                return await http.GetByteArrayAsync(url);
            }
            catch (Exception ex)
            {
                lastError = ex;
            }

            if (await TryUpdateLinkTaiUpdateFromGithubAsync(http))
            {
                try
                {
                    var url = GetVersionXmlUrl(linktaiupdate);
                    SetStatus("Đang đổi link update... (GitHub)");
                    return await http.GetByteArrayAsync(url);
                }
                catch (Exception ex)
                {
                    var code = GetSafeErrorCode(ex);
                    throw new Exception("Lỗi tải version.xml (" + code + ")");
                }
            }

            // Reaching this line means the first attempt failed and the fallback gave no new URL;
            // lastError holds that first failure.
            var finalCode = lastError != null ? GetSafeErrorCode(lastError) : "UNKNOWN";
            throw new Exception("Lỗi tải version.xml (" + finalCode + ")");
        }

        /// <summary>
        /// async void Loaded handler: the fade-in is awaited before the update starts, so status
        /// and progress changes appear on a visible window.
        /// </summary>
        private async void AutoUpdate_Loaded(object sender, RoutedEventArgs e)
        {
            ApplyResponsiveScale();
            StartGoldenTrail();
            await PlayFadeInAsync();
            await RunUpdateAsync();
            // If RunUpdateAsync returned early because another run held the permit, this reflects
            // whatever updateCompleted holds at that moment.
            btnDangNhap.IsEnabled = updateCompleted;
        }

        /// <summary>
        /// Scales the UI to fit the work area against an 800 by 900 reference and never enlarges
        /// it. A 1366 by 728 work area gives sx 1.708 and sy 0.809, so the scale is 0.809. Failures
        /// leave the scale unchanged.
        /// </summary>
        private void ApplyResponsiveScale()
        {
            try
            {
                var work = SystemParameters.WorkArea;
                if (work.Width <= 0 || work.Height <= 0) return;
                var sx = work.Width / 800.0;
                var sy = work.Height / 900.0;
                var s = Math.Min(1.0, Math.Min(sx, sy));
                UiScale.ScaleX = s;
                UiScale.ScaleY = s;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns a task that completes when a copy of FadeInStoryboard finishes. FindResource
        /// throws for a missing key, so the early return only covers a resource that is not a
        /// Storyboard. The copy is unfrozen, so a Completed handler can be attached; the handler
        /// removes itself before completing the task.
        /// </summary>
        private Task PlayFadeInAsync()
        {
            if (FindResource("FadeInStoryboard") is not Storyboard storyboard) return Task.CompletedTask;

            var tcs = new TaskCompletionSource<bool>();
            var sb = storyboard.Clone();
            EventHandler? completedHandler = null;
            completedHandler = (_, _) =>
            {
                sb.Completed -= completedHandler;
                tcs.TrySetResult(true);
            };
            sb.Completed += completedHandler;
            sb.Begin(this, true);
            return tcs.Task;
        }

        /// <summary>
        /// Sets up dash patterns that travel around the border. With w 580 and h 375, the perimeter
        /// is 1910 and total is 955; half and gap are both 477.5, so each pattern repeats twice per
        /// lap. TrailFar and TrailMid share one random phase. TrailNear and TrailHead share
        /// another, and the head is a 40-unit dash followed by a 955 gap. WPF measures these dash
        /// values in multiples of each path's stroke thickness.
        /// </summary>
        private void StartGoldenTrail()
        {
            var w = GridWidthPx - StrokeThicknessPx;
            var h = GridHeightPx - StrokeThicknessPx;
            var perimeter = 2.0 * (w + h);
            var total = perimeter / 2.0;
            var half = total / 2.0;
            var gap = total - half;

            var rnd = new Random();
            var offset = rnd.NextDouble() * total;
            var seconds = 13.2;

            StartLayer(TrailFar, half, gap, offset, seconds);
            StartLayer(TrailMid, half, gap, offset, seconds);

            offset = rnd.NextDouble() * total;
            StartLayer(TrailNear, half, gap, offset, seconds);
            StartLayer(TrailHead, 40.0, total, offset, seconds);
        }

        /// <summary>
        /// Shifts the offset by exactly one pattern length per cycle, repeating forever, so the
        /// loop has no visible jump. For the head, 40 plus 955 gives 995 units every 13.2 seconds.
        /// </summary>
        private void StartLayer(System.Windows.Shapes.Path path, double dashUnits, double gapUnits, double startOffset, double seconds)
        {
            path.StrokeDashArray = new DoubleCollection { dashUnits, gapUnits };
            path.StrokeDashOffset = startOffset;

            var anim = new DoubleAnimation
            {
                From = startOffset,
                To = startOffset - (dashUnits + gapUnits),
                Duration = TimeSpan.FromSeconds(seconds),
                RepeatBehavior = RepeatBehavior.Forever
            };
            path.BeginAnimation(System.Windows.Shapes.Shape.StrokeDashOffsetProperty, anim);
        }

        /// <summary>
        /// Fills vm.News from trangchu while vm.IsLoading drives the loading state. Clearing first
        /// means a failed load leaves the list empty. The URL check only fires when trangchu is
        /// blank.
        /// </summary>
        private async void LoadNoiDungTinTuc(object sender, RoutedEventArgs e)
        {
            var url = trangchu;
            if (string.IsNullOrWhiteSpace(url))
            {
                MessageBox.Show("Vui lòng nhập URL", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            try
            {
                vm.IsLoading = true;
                vm.News.Clear();
                var news = await NewsParser.GetNewsAsync(url);
                foreach (var item in news)
                    vm.News.Add(item);

                if (vm.News.Count == 0)
                {
                    MessageBox.Show("Không tìm thấy bài viết nào. Có thể trang này cần selector riêng.");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi: " + ex.Message, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                vm.IsLoading = false;
            }
        }

        /// <summary>
        /// Opens the item's Url through the shell, which chooses the default handler for it.
        /// </summary>
        private void NewsItem_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is NewsItem item)
            {
                try
                {
                    Process.Start(new ProcessStartInfo { FileName = item.Url, UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Không mở được link: " + ex.Message, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Returns true on success and false on any failure; every exception is caught here, shown
        /// with a short code, and clears updateCompleted.
        /// </summary>
        private async Task<bool> CheckAndUpdateAsync()
        {
            try
            {
                SetLoadingPercentImmediate(0);
                SetStatus("Đang kiểm tra cập nhật...");

                // The manifest is written next to the executable, overwriting any earlier copy,
                // and is then parsed from disk.
                var versionXmlPath = Path.Combine(baseDir, "version.xml");
                // Full path of the running executable. It is used to find files this process holds
                // open and to restart it. When empty, both the skip rule and the restart are
                // disabled.
                var selfExePath = Process.GetCurrentProcess().MainModule?.FileName ?? "";
                selfExePath = string.IsNullOrWhiteSpace(selfExePath) ? "" : Path.GetFullPath(selfExePath);
                var appFilePaths = GetAppFilePaths(selfExePath);
                var launcherBaseName = string.IsNullOrWhiteSpace(selfExePath) ? "" : Path.GetFileNameWithoutExtension(selfExePath);
                // Under .NET Framework, the launcher's own .dll, .deps.json and
                // .runtimeconfig.json manifest entries are skipped.
                var isNetFramework = RuntimeInformation.FrameworkDescription.IndexOf(".NET Framework", StringComparison.OrdinalIgnoreCase) >= 0;
                // Targets whose new content was staged as ".new" because this process holds them;
                // they are swapped in after exit.
                var pendingReplaces = new List<(string targetPath, string newPath)>();

                // One client with a ten-minute timeout serves the manifest and every file.
                using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
                byte[] versionXmlBytes;
                try
                {
                    versionXmlBytes = await DownloadVersionXmlWithFallbackAsync(http);
                }
                catch (Exception ex)
                {
                    var code = GetSafeErrorCode(ex);
                    SetStatus("Lỗi tải version.xml (" + code + ")", flushUi: true);
                    throw new Exception("Lỗi tải version.xml (" + code + ")");
                }
                File.WriteAllBytes(versionXmlPath, versionXmlBytes);

                SetStatus("Đang đọc version.xml...");
                var remoteFiles = await Updater.ParseVersionXmlAsync(versionXmlPath);
                // An empty manifest counts as already up to date.
                if (remoteFiles.Count == 0)
                {
                    updateCompleted = true;
                    SetStatus("Đã mới nhất.");
                    return true;
                }

                for (var i = 0; i < remoteFiles.Count; i++)
                {
                    var remote = remoteFiles[i];

                    if (isNetFramework && !string.IsNullOrWhiteSpace(launcherBaseName) && ShouldSkipNetFrameworkArtifacts(remote.RelativePath, launcherBaseName))
                    {
                        // Skipped entries still advance the bar, so it reaches 100 percent at the
                        // last entry.
                        var percentSkip = (i + 1) * 100.0 / remoteFiles.Count;
                        SetLoadingPercentAnimated(percentSkip);
                        continue;
                    }

                    // Path.Combine returns a rooted entry unchanged, and ".." segments are
                    // resolved by IsInsideBaseDir. Any entry landing outside baseDir aborts the
                    // whole run.
                    var targetPath = Path.Combine(baseDir, remote.RelativePath);
                    if (!IsInsideBaseDir(targetPath))
                        throw new Exception("Đường dẫn không hợp lệ: " + remote.RelativePath);
                    // A file is fetched when it is missing or, if the entry has an MD5, when the
                    // local hash differs (remote value trimmed, case ignored). Without an MD5, an
                    // existing file is kept.
                    var needDownload = !File.Exists(targetPath);

                    if (!needDownload && !string.IsNullOrWhiteSpace(remote.Md5))
                    {
                        var localMd5 = await Updater.ComputeMd5Async(targetPath);
                        needDownload = !string.Equals(localMd5, remote.Md5.Trim(), StringComparison.OrdinalIgnoreCase);
                    }

                    if (needDownload)
                    {
                        SetStatus("Đang tải: " + remote.RelativePath);
                        var targetDir = Path.GetDirectoryName(targetPath);
                        if (!string.IsNullOrWhiteSpace(targetDir))
                            Directory.CreateDirectory(targetDir);

                        // An absolute UrlOrLink is used as is. Otherwise the link, or the relative
                        // path when no link is given, is combined onto linktaiupdate, which may
                        // already have been replaced by the fallback.
                        var linkOrUrl = !string.IsNullOrWhiteSpace(remote.UrlOrLink) ? remote.UrlOrLink : remote.RelativePath;
                        var url = Uri.TryCreate(linkOrUrl, UriKind.Absolute, out var absolute) ? absolute.ToString() : Updater.CombineUrl(linktaiupdate, linkOrUrl);

                        // Writing to ".tmp" first means the target is touched only after a
                        // complete, hash-checked download.
                        var tmpPath = targetPath + ".tmp";
                        byte[] bytes;
                        try
                        {
                            bytes = await http.GetByteArrayAsync(url);
                        }
                        catch (Exception ex)
                        {
                            var code = GetSafeErrorCode(ex);
                            SetStatus("Lỗi tải: " + remote.RelativePath + " (" + code + ")", flushUi: true);
                            throw new Exception("Lỗi tải file: " + remote.RelativePath + " (" + code + ")");
                        }

                        File.WriteAllBytes(tmpPath, bytes);

                        if (!string.IsNullOrWhiteSpace(remote.Md5))
                        {
                            SetStatus("Đang kiểm tra MD5: " + remote.RelativePath);
                            var downloadedMd5 = await Updater.ComputeMd5Async(tmpPath);
                            // On an MD5 mismatch the temp file is removed and the run aborts,
                            // leaving the old target in place.
                            if (!string.Equals(downloadedMd5, remote.Md5.Trim(), StringComparison.OrdinalIgnoreCase))
                            {
                                try { File.Delete(tmpPath); } catch { }
                                throw new Exception("MD5 không khớp: " + remote.RelativePath);
                            }
                        }

                        // A locked target raises one of these two exceptions. HandleLockedTarget
                        // then either stages the file or throws, which ends the run.
                        try
                        {
                            if (File.Exists(targetPath))
                                File.Delete(targetPath);
                            File.Move(tmpPath, targetPath);
                        }
                        catch (UnauthorizedAccessException)
                        {
                            HandleLockedTarget(targetPath, tmpPath, appFilePaths, pendingReplaces);
                        }
                        catch (IOException)
                        {
                            HandleLockedTarget(targetPath, tmpPath, appFilePaths, pendingReplaces);
                        }
                    }

                    // Progress is the share of entries processed so far; the 2nd of 8 gives 25
                    // percent.
                    var percent = (i + 1) * 100.0 / remoteFiles.Count;
                    SetLoadingPercentAnimated(percent);
                }

                // Shutdown does not end this method, so updateCompleted and the final status are
                // still set before the application exits.
                if (pendingReplaces.Count > 0 && !string.IsNullOrWhiteSpace(selfExePath))
                {
                    SetStatus("Đang khởi động lại để thay file...", flushUi: true);
                    RestartWithPendingReplaces(selfExePath, pendingReplaces);
                }

                updateCompleted = true;
                SetStatus("Cập nhật xong.");
                return true;
            }
            catch (Exception ex)
            {
                var code = GetSafeErrorCode(ex);
                SetStatus("Lỗi update (" + code + ")", flushUi: true);
                MessageBox.Show("Lỗi update (" + code + ")", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                updateCompleted = false;
                return false;
            }
        }

        /// <summary>
        /// Both paths are normalised, and the root gets a trailing separator so a sibling folder
        /// such as "C:\Game2" does not pass for the root "C:\Game". The comparison ignores case.
        /// </summary>
        private bool IsInsideBaseDir(string path)
        {
            var root = Path.GetFullPath(baseDir);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(path);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True only when the file name starts with launcherBaseName plus a dot and ends in one of
        /// three suffixes. For "Launcher", "Launcher.dll" matches while "Launcher.exe" and
        /// "Other.dll" do not.
        /// </summary>
        private static bool ShouldSkipNetFrameworkArtifacts(string relativePath, string launcherBaseName)
        {
            var fileName = Path.GetFileName(relativePath);
            if (string.IsNullOrWhiteSpace(fileName)) return false;
            if (!fileName.StartsWith(launcherBaseName + ".", StringComparison.OrdinalIgnoreCase)) return false;

            return fileName.EndsWith(".runtimeconfig.json", StringComparison.OrdinalIgnoreCase)
                || fileName.EndsWith(".deps.json", StringComparison.OrdinalIgnoreCase)
                || fileName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Collects full paths this process may hold open: the executable, its .pdb and .exe.config
        /// siblings, and every loaded assembly that has a location. Assemblies whose Location
        /// throws or is empty are skipped. The set ignores case to match HandleLockedTarget's
        /// lookup.
        /// </summary>
        private static HashSet<string> GetAppFilePaths(string selfExePath)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(selfExePath))
            {
                set.Add(selfExePath);
                var name = Path.GetFileNameWithoutExtension(selfExePath);
                var dir = Path.GetDirectoryName(selfExePath) ?? "";
                if (!string.IsNullOrWhiteSpace(name) && Directory.Exists(dir))
                {
                    set.Add(Path.Combine(dir, name + ".pdb"));
                    set.Add(Path.Combine(dir, name + ".exe.config"));
                }
            }

            try
            {
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    string? loc = null;
                    try { loc = asm.Location; } catch { }
                    if (string.IsNullOrWhiteSpace(loc)) continue;
                    try { set.Add(Path.GetFullPath(loc)); } catch { }
                }
            }
            catch { }

            return set;
        }

        /// <summary>
        /// A locked file that belongs to this process is staged for after restart. Any other locked
        /// file aborts the run after its temp copy is removed and the user is told which file to
        /// close.
        /// </summary>
        private void HandleLockedTarget(string targetPath, string tmpPath, HashSet<string> appFilePaths, List<(string targetPath, string newPath)> pendingReplaces)
        {
            var full = Path.GetFullPath(targetPath);
            var isApp = appFilePaths.Contains(full);
            if (isApp)
            {
                ScheduleReplaceAfterRestart(targetPath, tmpPath, pendingReplaces);
                return;
            }

            try
            {
                File.Delete(tmpPath);
            }
            catch { }

            MessageBox.Show(
                "Không thể ghi đè file đang được mở:\n" + full + "\n\nVui lòng đóng file/chương trình đang dùng file này rồi chạy lại launcher.",
                "File đang bị khóa",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            throw new InvalidOperationException("File bị khóa: " + full);
        }

        /// <summary>
        /// Moves the temp file to target plus ".new", replacing an earlier staged copy, and records
        /// the pair for the restart script.
        /// </summary>
        private static void ScheduleReplaceAfterRestart(string targetPath, string tmpPath, List<(string targetPath, string newPath)> pendingReplaces)
        {
            var newPath = targetPath + ".new";
            if (File.Exists(newPath))
                File.Delete(newPath);

            File.Move(tmpPath, newPath);
            pendingReplaces.Add((targetPath, newPath));
        }

        /// <summary>
        /// Writes a batch script that checks every second whether this PID still appears in
        /// tasklist and waits until it is gone. It then moves each ".new" over its target, starts
        /// the launcher with --focus and deletes itself via %~f0. Shutdown ends this process so the
        /// wait can finish. On failure the error is shown and rethrown to CheckAndUpdateAsync.
        /// </summary>
        private void RestartWithPendingReplaces(string selfExePath, List<(string targetPath, string newPath)> pendingReplaces)
        {
            try
            {
                var pid = Process.GetCurrentProcess().Id;
                var batPath = Path.Combine(baseDir, "update_self.bat");
                var sb = new StringBuilder();
                sb.AppendLine("@echo off");
                sb.AppendLine("setlocal");
                sb.AppendLine($"set PID={pid}");
                sb.AppendLine("set APP=\"" + selfExePath + "\"");
                sb.AppendLine("");
                sb.AppendLine(":wait");
                sb.AppendLine("tasklist /FI \"PID eq %PID%\" | find \"%PID%\" >nul");
                sb.AppendLine("if not errorlevel 1 (");
                sb.AppendLine("  timeout /t 1 /nobreak >nul");
                sb.AppendLine("  goto wait");
                sb.AppendLine(")");
                sb.AppendLine("");

                foreach (var (targetPath, newPath) in pendingReplaces)
                {
                    sb.AppendLine("if exist \"" + newPath + "\" (");
                    sb.AppendLine("  move /Y \"" + newPath + "\" \"" + targetPath + "\" >nul");
                    sb.AppendLine(")");
                }

                sb.AppendLine("");
                sb.AppendLine("start \"\" %APP% --focus");
                sb.AppendLine("del \"%~f0\"");

                File.WriteAllText(batPath, sb.ToString());
                Process.Start(new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/c \"" + batPath + "\"",
                    WorkingDirectory = baseDir,
                    CreateNoWindow = true,
                    UseShellExecute = false
                });
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Không thể cập nhật và khởi động lại: " + ex.Message, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
                throw;
            }
        }

        /// <summary>
        /// WaitAsync(0) returns false at once when a run already holds the permit. The finally
        /// block re-enables btnThuLai and releases the permit even when the update throws.
        /// </summary>
        private async Task RunUpdateAsync()
        {
            if (!await updateSemaphore.WaitAsync(0)) return;
            try
            {
                btnThuLai.IsEnabled = false;
                btnDangNhap.IsEnabled = false;
                SetLoadingPercentImmediate(0);
                await CheckAndUpdateAsync();
                btnDangNhap.IsEnabled = updateCompleted;
            }
            finally
            {
                btnThuLai.IsEnabled = true;
                updateSemaphore.Release();
            }
        }

        private async void btnThuLai_Click(object sender, RoutedEventArgs e)
        {
            await RunUpdateAsync();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btnMinimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// DragMove throws unless the left button is down, hence the check.
        /// </summary>
        private void AutoUpdate_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed) DragMove();
        }

        /// <summary>
        /// Creates the shortcut in the first usable desktop folder, checking the user's desktop
        /// before the common one. An existing shortcut with the same name in a folder stops the
        /// search, and a failure in one folder moves on to the next. Distinct drops a repeated
        /// folder, and every error is ignored.
        /// </summary>
        private void EnsureDesktopShortcut()
        {
            try
            {
                var desiredName = SanitizeFileName(tenvolam) + ".lnk";
                if (string.IsNullOrWhiteSpace(desiredName) || desiredName == ".lnk") return;

                var selfExePath = Process.GetCurrentProcess().MainModule?.FileName ?? "";
                if (string.IsNullOrWhiteSpace(selfExePath) || !File.Exists(selfExePath)) return;

                var workDir = Path.GetDirectoryName(selfExePath) ?? "";
                var desktopDirs = new[]
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)
                }
                .Where(d => !string.IsNullOrWhiteSpace(d))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

                foreach (var desktopDir in desktopDirs)
                {
                    try
                    {
                        var lnkPath = Path.Combine(desktopDir, desiredName);
                        if (File.Exists(lnkPath)) return;
                        ShortcutHelper.CreateLnk(lnkPath, selfExePath, workDir, tenvolam, selfExePath);
                        return;
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Replaces each invalid file-name character with '_' and falls back to "TenVoLam" when the
        /// result is blank, so "A:B" becomes "A_B".
        /// </summary>
        private static string SanitizeFileName(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return "TenVoLam";
            var invalid = Path.GetInvalidFileNameChars();
            var chars = input.Trim().ToCharArray();
            for (var i = 0; i < chars.Length; i++)
            {
                if (invalid.Contains(chars[i])) chars[i] = '_';
            }
            var cleaned = new string(chars).Trim();
            return string.IsNullOrWhiteSpace(cleaned) ? "TenVoLam" : cleaned;
        }

        /// <summary>
        /// Clamps the value to 0–100 and animates the fill from its current width over 200 ms; the
        /// text shows the whole-number percentage.
        /// </summary>
        private void SetLoadingPercentAnimated(double percent)
        {
            if (percent < 0) percent = 0;
            if (percent > 100) percent = 100;

            var width = LoadingMaxWidth * (percent / 100.0);
            var animation = new DoubleAnimation
            {
                To = width,
                Duration = TimeSpan.FromMilliseconds(200)
            };

            imgLoadingFill.BeginAnimation(WidthProperty, animation);
            txtPercent.Text = $"{percent:0}%";
        }

        private void SetLoadingPercentImmediate(double percent)
        {
            if (percent < 0) percent = 0;
            if (percent > 100) percent = 100;

            // Clearing the running animation first lets the local Width below take effect;
            // otherwise the animated value would keep overriding it.
            imgLoadingFill.BeginAnimation(WidthProperty, null);

            var width = LoadingMaxWidth * (percent / 100.0);
            imgLoadingFill.Width = width;
            txtPercent.Text = $"{percent:0}%";
        }

        private void TrangChuGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = trangchu,
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Each launch button passes a config key, a default path relative to baseDir, a dialog
        /// title and a name for the error text.
        /// </summary>
        private void btnDangNhap_Click(object sender, RoutedEventArgs e)
        {
            LaunchConfiguredExe("GameExe", "game.exe", "Chọn game.exe", "game.exe");
        }

        private void btnCauHinh_Click(object sender, RoutedEventArgs e)
        {
            LaunchConfiguredExe("ConfigExe", "config.exe", "Chọn config.exe", "config.exe");
        }

        private void btnAutoKeoxe_Click(object sender, RoutedEventArgs e)
        {
            LaunchConfiguredExe("AutoKeoxeExe", Path.Combine("Auto", "AutoServer", "AutoServer.exe"), "Chọn AutoServer.exe", "Auto\\AutoServer\\AutoServer.exe");
        }

        private void btnAutoVLBS_Click(object sender, RoutedEventArgs e)
        {
            LaunchConfiguredExe("AutoVLBSExe", Path.Combine("Auto", "AutoVLBS", "VLBS_Launcher.exe"), "Chọn VLBS_Launcher.exe", "Auto\\AutoVLBS\\VLBS_Launcher.exe");
        }

        /// <summary>
        /// Reads the path from the config, writing the default when it is blank, and resolves it
        /// against baseDir. If the file is missing, the user may pick one, and that choice is
        /// saved. The program is started through the shell with its own folder as the working
        /// directory.
        /// </summary>
        private void LaunchConfiguredExe(string configKey, string defaultRelativePath, string dialogTitle, string errorDisplayName)
        {
            var rel = autoConfig.Get(configKey);
            if (string.IsNullOrWhiteSpace(rel))
            {
                // Nếu thiếu thì tự set default và lưu
                autoConfig.Set(configKey, defaultRelativePath);
                autoConfig.Save(autoConfigPath);
                rel = defaultRelativePath;
            }

            var fullPath = ResolvePath(rel);
            if (!File.Exists(fullPath))
            {
                var answer = MessageBox.Show(
                    "Không tìm thấy `" + errorDisplayName + "`.\n\nBạn có muốn chọn lại file không?",
                    "Thiếu file",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (answer != MessageBoxResult.Yes)
                    return;

                var dlg = new OpenFileDialog
                {
                    Title = dialogTitle,
                    Filter = "Executable (*.exe)|*.exe|All files (*.*)|*.*",
                    CheckFileExists = true,
                    Multiselect = false,
                    InitialDirectory = Directory.Exists(Path.GetDirectoryName(fullPath) ?? "") ? Path.GetDirectoryName(fullPath) : baseDir
                };

                // A cancelled dialog returns without launching or changing the config.
                if (dlg.ShowDialog(this) == true)
                {
                    var chosen = dlg.FileName;
                    autoConfig.Set(configKey, MakeRelativeIfPossible(chosen));
                    autoConfig.Save(autoConfigPath);
                    fullPath = chosen;
                }
                else
                {
                    return;
                }
            }

            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = fullPath,
                    WorkingDirectory = Path.GetDirectoryName(fullPath) ?? baseDir,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Không khởi chạy được chương trình: " + ex.Message, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Saves when any key was added or when the file does not exist yet, so the first run
        /// always writes the ini.
        /// </summary>
        private void EnsureAutoConfigDefaults()
        {
            // Nếu file/keys bị thiếu => tự tạo default
            var changed = false;

            changed |= EnsureKeyDefault("GameExe", "game.exe");
            changed |= EnsureKeyDefault("ConfigExe", "config.exe");
            changed |= EnsureKeyDefault("AutoKeoxeExe", Path.Combine("Auto", "AutoServer", "AutoServer.exe"));
            changed |= EnsureKeyDefault("AutoVLBSExe", Path.Combine("Auto", "AutoVLBS", "VLBS_Launcher.exe"));

            if (changed || !File.Exists(autoConfigPath))
                autoConfig.Save(autoConfigPath);
        }

        /// <summary>
        /// Returns true only when it wrote a default, which is OR-ed into changed.
        /// </summary>
        private bool EnsureKeyDefault(string key, string defaultValue)
        {
            var v = autoConfig.Get(key);
            if (!string.IsNullOrWhiteSpace(v)) return false;
            autoConfig.Set(key, defaultValue);
            return true;
        }

        /// <summary>
        /// Blank input gives an empty string, which File.Exists rejects, so the user is prompted.
        /// Rooted paths are returned unchanged; anything else is combined with baseDir.
        /// </summary>
        private string ResolvePath(string maybeRelativeOrAbsolute)
        {
            if (string.IsNullOrWhiteSpace(maybeRelativeOrAbsolute)) return "";
            var p = maybeRelativeOrAbsolute.Trim();
            if (Path.IsPathRooted(p)) return p;
            return Path.Combine(baseDir, p);
        }

        /// <summary>
        /// The value is stored unchanged, and ResolvePath returns rooted paths as is, so a chosen
        /// path round-trips.
        /// </summary>
        private string MakeRelativeIfPossible(string absolutePath)
        {
            // Giữ nguyên đường dẫn tuyệt đối.
            return absolutePath;
        }
    }
}
