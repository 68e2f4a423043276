// Does the SIMPL+ module's part: creates the client, prints what its delegates receive,
// calls Initialise, then sends each line of standard input as a key code.
using System;
using Zenvatix.SimplSharp.Sky;

if (args.Length != 4)
{
    Console.Error.WriteLine("usage: Example IP_ADDRESS LICENCE HOLD_TIME REPEAT_PERIOD");
    return 1;
}
var client = new SkyQClient
{
    HandleSkyStateInformation = (found, model, serial) => Console.WriteLine("Sky Q found {0}: model {1}, serial {2}", found, model, serial),
    PowerStateChanged = power => Console.WriteLine("power {0}", power),
    LicenceStateChanged = licence => Console.WriteLine("licence {0}", licence),
    TrialStateChanged = trial => Console.WriteLine("trial {0}", trial)
};
client.Initialise(args[0], args[1], ushort.Parse(args[2]), ushort.Parse(args[3]));
string line;
while ((line = Console.ReadLine()) != null)
{
    if (!ushort.TryParse(line.Trim(), out var code))
    {
        Console.WriteLine("not a key code: {0}", line);
        continue;
    }
    client.SendCmd(code);
    Console.WriteLine("communication {0}, power {1}", client.IsCommunicationOk(), client.PowerIsOn);
}
return 0;
