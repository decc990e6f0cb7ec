// Stands in for the game: Minecraft 26.3 on Java, started by LauncherCore.StartGame as
// runtime/bin/javaw.exe @"<game dir>/.launch-arguments.txt" with <game dir>/game as working directory.
// It writes its arguments and the response file's content to launch-record.txt in its working directory,
// then keeps running like a game until it is closed (killed).
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace GameStandIn
{
    static class Program
    {
        static void Main(string[] args)
        {
            var record = new StringBuilder();
            record.AppendLine("arguments:");
            foreach (var argument in args) record.AppendLine(argument);
            foreach (var argument in args)
            {
                if (!argument.StartsWith("@", StringComparison.Ordinal)) continue;
                record.AppendLine("response file " + argument.Substring(1) + ":");
                record.Append(File.ReadAllText(argument.Substring(1), Encoding.UTF8));
            }
            File.WriteAllText("launch-record.txt", record.ToString(), new UTF8Encoding(false));
            Console.WriteLine("Game stand-in running; launch recorded in " + Path.GetFullPath("launch-record.txt"));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
