// 替身：代替平台的 ICSharpCode.Core.LoggingService，每次调用向控制台写一行（级别和文本）。
using System;

namespace ICSharpCode.Core
{
    public static class LoggingService
    {
        public static void Debug(string message) { Write("DEBUG", message); }

        public static void Info(string message) { Write("INFO", message); }

        public static void Error(string message) { Write("ERROR", message); }

        private static void Write(string level, string message)
        {
            Console.WriteLine("[" + level + "] " + message);
        }
    }
}
