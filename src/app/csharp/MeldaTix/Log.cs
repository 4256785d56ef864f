using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Normezo.Viewer.Host {
    // One line per entry: "timestamp LEVEL message", appended to the file given to Init
    // (and echoed to the console when asked). Safe from several threads.
    internal static class Log {
        static readonly object sync = new object();
        static string path;
        static bool console;

        public static void Init(string file, bool echoToConsole) {
            lock (sync) {
                path = file;
                console = echoToConsole;
                var dir = Path.GetDirectoryName(Path.GetFullPath(file));
                if (!string.IsNullOrEmpty(dir))
                    try { Directory.CreateDirectory(dir); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        public static void Info(string msg) { Write("INFO", msg); }
        public static void Warn(string msg) { Write("WARN", msg); }
        public static void Error(string msg) { Write("ERROR", msg); }

        static void Write(string level, string msg) {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + level + " " + msg;
            lock (sync) {
                if (console) (level == "ERROR" ? Console.Error : Console.Out).WriteLine(line);
                if (path == null) return;
                try { File.AppendAllText(path, line + Environment.NewLine, new UTF8Encoding(false)); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }
}
