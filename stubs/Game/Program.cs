// The stand-in game program: reads the player's commands from standard input, one a line (so a
// file of commands works too), and hands each to the World. Start it with --dir <game folder>.
using System.Globalization;
using Game;

string folder = "game";
for (int i = 0; i + 1 < args.Length; i++)
    if (args[i] == "--dir") folder = args[i + 1];

var world = new World(folder);
Console.WriteLine(world.Opening);
const string Help = "commands: newgame, wait H, sleep H, time, weather clear|rain|snow|fog, tv on|off, computer, open NAME, "
                  + "screen, click TEXT [N], leave, citizens, goto ID, ask ID, key NAME, money, save NAME, load NAME, delete NAME, quit";

for (string line; (line = Console.ReadLine()) != null;)
{
    line = line.Trim();
    if (line.Length == 0 || line.StartsWith('#')) continue;
    if (Console.IsInputRedirected) Console.WriteLine("> " + line);
    int space = line.IndexOf(' ');
    string command = (space < 0 ? line : line[..space]).ToLowerInvariant(), rest = space < 0 ? "" : line[(space + 1)..].Trim();
    if (command == "quit") break;
    try
    {
        Console.WriteLine(command switch
        {
            "newgame" => world.NewGame(),
            "wait" => world.Wait(Hours(rest)),
            "sleep" => world.Sleep(Hours(rest)),
            "time" => world.Time(),
            "weather" => world.Weather(rest),
            "tv" => world.Tv(rest.Equals("on", StringComparison.OrdinalIgnoreCase)),
            "computer" => world.Computer(),
            "open" => world.Open(rest),
            "screen" => world.Screen(),
            "click" => Click(rest),
            "leave" => world.Leave(),
            "citizens" => world.Citizens(),
            "goto" => world.Goto(rest),
            "ask" => world.Ask(rest),
            "key" => world.Key(rest),
            "money" => world.Money(),
            "save" => world.Save(rest),
            "load" => world.Load(rest),
            "delete" => world.Delete(rest),
            _ => Help,
        });
    }
    catch (Exception e) { Console.WriteLine($"!! {command}: {e.Message}"); }
}

static double Hours(string text) => double.Parse(text, CultureInfo.InvariantCulture);

// "click TEXT N" clicks the N-th match when the last word is a number and at least N buttons hold TEXT.
string Click(string text)
{
    int space = text.LastIndexOf(' ');
    if (space > 0 && text[(space + 1)..].All(char.IsAsciiDigit) && int.TryParse(text[(space + 1)..], out int n))
    {
        var found = world.Click(text[..space], n);
        if (!found.StartsWith("no button")) return found;
    }
    return world.Click(text);
}
