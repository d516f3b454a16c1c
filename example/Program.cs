using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace Example
{
    /// <summary>
    /// The example game: `offline` (default), `server PORT` or `client PORT`, `--vanilla` without the
    /// plug-in, `--dir DIR` for the game folder (default ./game). One command a line on standard input.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string dir = "game";
            bool server = true, vanilla = false;
            int port = 0;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--dir": dir = args[++i]; break;
                    case "--vanilla": vanilla = true; break;
                    case "offline": break;
                    case "server": port = int.Parse(args[++i]); break;
                    case "client": server = false; port = int.Parse(args[++i]); break;
                    default: Console.Error.WriteLine("unknown argument: " + args[i]); return 2;
                }
            }
            Host host = Host.Start(Path.GetFullPath(dir), server, port, vanilla);
            host.Paced = true;
            var lines = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                    lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();
            // The game loop: about 20 frames a second, one command between two frames.
            while (true)
            {
                if (lines.TryTake(out string command, 0))
                {
                    if (!host.Execute(command, Console.Out))
                        break;
                }
                else if (lines.IsCompleted)
                    break;
                host.Frames(1);
            }
            host.Stop();
            return 0;
        }
    }
}
