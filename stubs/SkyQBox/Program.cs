// Runs the stand-in Sky Q box until the process is stopped.
using System;
using System.Threading;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: SkyQBox MODEL_NUMBER SERIAL_NUMBER");
    return 1;
}
new SkyQBox.StandInBox(args[0], args[1]).Start();
Console.WriteLine("Stand-in Sky Q box {0} ({1}) on 127.0.0.1: HTTP 9006, remote 49160 and 5900", args[0], args[1]);
Thread.Sleep(Timeout.Infinite);
return 0;
