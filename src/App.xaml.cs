/*
 * Enforces a single running instance with a session-local named mutex, then hooks global exception
 * logging and records startup and shutdown through a static file logger. OnStartup must win the
 * mutex before any logging is set up, and OnExit releases it only when this instance won it. The
 * logger puts every write behind one lock and halves the log file once it grows past its size cap.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;

namespace FenroVia
{
    public partial class App : System.Windows.Application
    {
        private const string MutexName = "Local\\FenroVia-058AF33A-71F4-445B-BB4F-C27443CDF5D4";
        private static Mutex? _mutex;
        /// <summary>
        /// Records whether this instance acquired the mutex, so OnExit never releases a mutex held
        /// by another instance.
        /// </summary>
        private bool _ownsMutex;

        protected override void OnStartup(StartupEventArgs e)
        {
            // Single instance guard
            _mutex = new Mutex(false, MutexName);
            try
            {
                // A zero timeout makes this a non-blocking probe that returns true only if no
                // other instance in the same session holds the mutex.
                _ownsMutex = _mutex.WaitOne(0, false);
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex means an earlier owner exited without releasing it; the wait
                // still grants ownership, so this instance carries on as the owner.
                _ownsMutex = true;
            }

            if (!_ownsMutex)
            {
                System.Windows.MessageBox.Show(
                    "ВАРЯГ Maps уже запущен.",
                    "ВАРЯГ Maps",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                // Returning here skips the logging hooks and base.OnStartup, so the duplicate sets
                // up nothing beyond the mutex handle that OnExit disposes.
                Shutdown();
                return;
            }

            Logger.HookGlobalExceptions();
            Logger.Info($"Startup · {Assembly.GetExecutingAssembly().GetName().Version}");
            base.OnStartup(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            Logger.Info($"Shutdown · exit code {e.ApplicationExitCode}");
            try
            {
                // Only the owner releases; any failure in the release is swallowed so that Dispose
                // below still runs.
                if (_ownsMutex)
                    _mutex?.ReleaseMutex();
            }
            catch { }
            _mutex?.Dispose();
            base.OnExit(e);
        }
    }

    /// <summary>
    /// Minimal file logger; trims at 512 KB to avoid unbounded growth.
    /// </summary>
    public static class Logger
    {
        private static readonly object _gate = new();
        private static readonly string LogDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "FenroVia", "logs");
        private static readonly string LogFile = Path.Combine(LogDir, "app.log");
        /// <summary>
        /// Equals 524288 bytes.
        /// </summary>
        private const long MaxBytes = 512 * 1024;

        public static void Info(string msg) => Write("INFO", msg);
        public static void Warn(string msg) => Write("WARN", msg);
        public static void Error(string msg) => Write("ERROR", msg);

        private static void Write(string level, string msg)
        {
            try
            {
                lock (_gate)
                {
                    Directory.CreateDirectory(LogDir);
                    // Size is checked before appending, so the file can pass MaxBytes by one line,
                    // and the next write trims it.
                    if (File.Exists(LogFile) && new FileInfo(LogFile).Length > MaxBytes)
                        TruncateInPlace();
                    var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {msg}{Environment.NewLine}";
                    File.AppendAllText(LogFile, line, System.Text.Encoding.UTF8);
                }
            }
            catch { /* logging must never throw */ }
        }

        private static void TruncateInPlace()
        {
            try
            {
                var bytes = File.ReadAllBytes(LogFile);
                // A 600000-byte file keeps its last 300000 bytes behind a one-line marker; with an
                // odd length, the extra byte is dropped from the front.
                int half = bytes.Length / 2;
                var tail = new byte[half];
                Array.Copy(bytes, bytes.Length - half, tail, 0, half);
                var header = System.Text.Encoding.UTF8.GetBytes(
                    $"--- truncated {DateTime.Now:yyyy-MM-dd HH:mm:ss} ---{Environment.NewLine}");
                // FileMode.Create overwrites the old file, so only the marker and the kept tail
                // remain.
                using var fs = new FileStream(LogFile, FileMode.Create, FileAccess.Write);
                fs.Write(header, 0, header.Length);
                fs.Write(tail, 0, tail.Length);
            }
            catch { }
        }

        public static void HookGlobalExceptions()
        {
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
                Error("UNHANDLED: " + ((e.ExceptionObject as Exception)?.ToString() ?? "<unknown>"));
            System.Windows.Application.Current.DispatcherUnhandledException += (_, e) =>
            {
                // Handled is left false, so WPF's default crash behaviour still follows the log
                // entry.
                Error("DISPATCHER: " + e.Exception?.ToString());
                // Do NOT swallow – let the app crash visibly rather than mask a real bug.
            };
        }
    }
}
