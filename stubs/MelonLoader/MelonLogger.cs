// Stand-in for MelonLoader: the logger; each line goes to the console as "[HH:mm:ss.fff] [Melon Name] text".
using System;
using System.Globalization;

namespace MelonLoader
{
    public static class MelonLogger
    {
        private static readonly object Gate = new();

        internal static void Write(string name, string level, string text)
        {
            var time = DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);
            var line = level == null ? $"[{time}] [{name}] {text}" : $"[{time}] [{name}] [{level}] {text}";
            lock (Gate) Console.Out.WriteLine(line);
        }

        /// <summary>A named logger; a melon's is named after its Info.Name.</summary>
        public class Instance
        {
            public Instance(string name) { Name = name; }

            internal string Name { get; }

            public void Msg(string txt) => Write(Name, null, txt);
            public void Warning(string txt) => Write(Name, "WARNING", txt);
            public void Error(string txt) => Write(Name, "ERROR", txt);
        }
    }
}
