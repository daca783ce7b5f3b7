/*
 * Checks a logger that appends timestamped, level-tagged lines to a log file and trims that file
 * once it grows too large. The static constructor sets XDG_CONFIG_HOME to a new temporary folder
 * before any test runs, so both tests write to the same app.log. The first test checks only the
 * last three lines. The second test overwrites the file first.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace FenroVia.Tests
{
    public class LoggerTests
    {
        private static readonly string LogFile;

        static LoggerTests()
        {
            // Logger resolves ApplicationData once; point it at a temporary folder before its first call.
            var home = Path.Combine(Path.GetTempPath(), "fenrovia-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            LogFile = Path.Combine(home, "FenroVia", "logs", "app.log");
        }

        [Fact]
        public void EachLevelAppendsATimestampedLine()
        {
            Logger.Info("map opened");
            Logger.Warn("slow tiles");
            Logger.Error("tile failed");

            var lines = File.ReadAllLines(LogFile);
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} \[INFO\] map opened$", lines[^3]);
            Assert.EndsWith(" [WARN] slow tiles", lines[^2]);
            Assert.EndsWith(" [ERROR] tile failed", lines[^1]);
        }

        [Fact]
        public void PastTheLimitTheNextWriteKeepsTheNewerHalf()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogFile)!);
            var old = new StringBuilder();
            // Each entry is 17 characters, and the loop stops once the text passes 512 * 1024
            // characters.
            for (int i = 0; old.Length <= 512 * 1024; i++)
                old.Append($"old entry {i:D6}\n");
            File.WriteAllText(LogFile, old.ToString());

            Logger.Info("after trim");

            var text = File.ReadAllText(LogFile);
            var header = Regex.Match(text, @"^--- truncated \d{4}-\d\d-\d\d \d\d:\d\d:\d\d ---" + Environment.NewLine);
            Assert.True(header.Success, text.Substring(0, 80));
            var rest = text.Substring(header.Length);
            // Only the second half of the old text, floor(length / 2) characters, should survive
            // the trim, directly after the header.
            var tail = old.ToString(old.Length - old.Length / 2, old.Length / 2);
            Assert.StartsWith(tail, rest);
            // The pattern accepts both \n and \r\n line endings.
            Assert.Matches(@"^\S+ \S+ \[INFO\] after trim\r?\n$", rest.Substring(tail.Length));
        }
    }
}
