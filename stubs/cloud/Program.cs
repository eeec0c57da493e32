// Stand-in for the GalvoRo cloud API: dotnet run --project stubs/cloud -- <port> <folder> <key,key,...>
using System;
using System.Threading;
using Cloud;

if (args.Length < 3)
{
    Console.WriteLine("usage: cloud <port> <folder> <key,key,...>");
    return 2;
}

var stub = new CloudStub(int.Parse(args[0]), args[1], args[2].Split(','));
stub.Start();
Console.WriteLine($"Cloud stand-in listening on http://127.0.0.1:{args[0]}/ storing under {args[1]}");

var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Set();
stop.Wait();
stub.Stop();
return 0;
