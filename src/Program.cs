using System;
using System.IO;
using System.Threading;

namespace PRIDALIN.JalviRel
{
    /// <summary>
    /// The start: loads the texts, runs the configuration manager until its window is closed
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            Log log = new Log();
            LangItems texts = LangItems.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "texts.xml"));
            ConfigManager manager = new ConfigManager(texts, log);
            ManualResetEvent closed = new ManualResetEvent(false);

            manager.ClientMessage += delegate (object sender, string message) { Console.WriteLine(message); };
            manager.WindowClosed += delegate () { closed.Set(); };
            manager.Start();
            closed.WaitOne();
            manager.Stop();
        }
    }
}
