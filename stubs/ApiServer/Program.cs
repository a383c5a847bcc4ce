// Starts the stand-in institute server: ApiServer --port N [--data file.json] [--content DIR] [--theme FILE] [--inst CODE]
using System;
using System.IO;
using System.Threading;

namespace ApiServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var server = new InstituteServer();
            int port = 0;
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--data": server.LoadData(args[i + 1]); break;
                    case "--content": server.AddContentFolder(args[i + 1]); break;
                    case "--theme": server.Theme = File.ReadAllText(args[i + 1]); break;
                    case "--inst": server.InstCode = args[i + 1]; break;
                    default:
                        Console.Error.WriteLine("usage: ApiServer --port N [--data file.json] [--content DIR] [--theme FILE] [--inst CODE]");
                        return 2;
                }
            }
            server.Start(port);
            Console.WriteLine("Listening on " + server.BaseUrl + " (api " + server.ApiUrl + ", storage " + server.StorageUrl + ")");
            var done = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; done.Set(); };
            done.Wait();
            server.Stop();
            return 0;
        }
    }
}
