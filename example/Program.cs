using System;
using Example;

// dotnet run --project example -- [--players N] [--with cardbarpatch] [--with jeustice]
// reads the example's commands from standard input, one a line.
int players = 2;
bool cardBarPatch = false, jeustice = false;
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--players")
    {
        players = int.Parse(args[i + 1]);
    }
    else if (args[i] == "--with")
    {
        cardBarPatch |= args[i + 1] == "cardbarpatch";
        jeustice |= args[i + 1] == "jeustice";
    }
}

var host = new Host(players, cardBarPatch, jeustice);
string line;
while ((line = Console.ReadLine()) != null)
{
    if (line.Trim().Length > 0)
    {
        Console.WriteLine("> " + line.Trim());
        Console.WriteLine(host.Run(line));
    }
}

Console.WriteLine("unloaded; square scales: " + host.Unload());
