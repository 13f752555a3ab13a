// Stand-in for MelonLoader (mod loader): MelonLogger, which here keeps every line and writes it to the console.
using System;
using System.Collections.Generic;

namespace MelonLoader
{
    public static class MelonLogger
    {
        // Every logged line, e.g. "[Warning] text".
        public static readonly List<string> Lines = new List<string>();

        public static void Warning(string text) => Write("Warning", null, text);

        private static void Write(string level, string source, string text)
        {
            string line = "[" + level + "] " + text;
            lock (Lines) Lines.Add(line);
            Console.WriteLine(source == null ? line : "[" + source + "] " + line);
        }

        public class Instance
        {
            private readonly string _name;
            public Instance(string name) { _name = name; }

            public void Msg(string text) => Write("Msg", _name, text);
            public void Warning(string text) => Write("Warning", _name, text);
            public void Error(string text) => Write("Error", _name, text);
        }
    }
}
