// Stand-in for the multi-zone amplifier/switcher that the library drives; it is not the device.
// It listens on 127.0.0.1 only, takes one client after another, prints each command, keeps each
// zone's state and answers from it, as ../shared/DESIGN.md ("The device stand-in's protocol") says.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

int port = int.Parse(args[0]);
string[] zoneNames = { "Z1", "Z2", "Z3", "Z4", "DXOa", "DXOb" };
string[] rowNames = { "Zone 1", "Zone 2", "Zone 3", "Zone 4", "Digital Out A", "Digital Out B" };
// Zones 1-2 are in group 1, zones 3-4 in group 2, the digital outputs in none.
Zone[] zones = zoneNames.Select((name, i) => new Zone { Group = (i < 4) ? i / 2 + 1 : 0, Source = "NX" + (i + 1) }).ToArray();
int[] shorts = new int[4];
int temperature = 95;
int voltage = 120;

TcpListener listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine("device stand-in listening on 127.0.0.1:" + port);
while (true)
{
    using TcpClient client = listener.AcceptTcpClient();
    Console.WriteLine("client connected");
    NetworkStream stream = client.GetStream();
    StringBuilder line = new StringBuilder();
    byte[] buffer = new byte[1024];
    try
    {
        int count;
        while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            foreach (char c in Encoding.ASCII.GetString(buffer, 0, count))
            {
                if (c != '\r')
                {
                    if (c != '\n')
                        line.Append(c);
                    continue;
                }
                string command = line.ToString();
                line.Clear();
                if (command.Length == 0)
                    continue;
                string reply;
                try { reply = Answer(command); } catch (FormatException) { reply = "ERR"; }
                Console.WriteLine(command + " -> " + reply.Replace("\r\n", " | "));
                stream.Write(Encoding.ASCII.GetBytes(reply + "\r\n"));
            }
        }
    }
    catch (IOException ex)
    {
        Console.WriteLine("client lost: " + ex.Message);
    }
    Console.WriteLine("client closed");
}

string Answer(string command)
{
    switch (command)
    {
        case "SYSTEMstat?":
            return SystemStat();
        case "INPUT?":
            return string.Join(" ", zones.Select(z => z.Source));
        case "SHORT?":
            return string.Join(" ", shorts);
        case "power1":
        case "power0":
            foreach (Zone z in zones)
                z.Power = (command == "power1");
            return "OK";
    }

    Match match = Regex.Match(command, "^(Z[1-4]|DXO[ab]|GRP[1-4])(on|off|unmute|mute|setvol|setbass|settreble|setlipsync|loudness|lipsync|eq|source)(.*)$");
    if (!match.Success)
        return "ERR";
    string target = match.Groups[1].Value;
    string action = match.Groups[2].Value;
    string value = match.Groups[3].Value;
    Zone[] targets = target.StartsWith("GRP")
        ? zones.Where(z => z.Group == target[3] - '0').ToArray()
        : new[] { zones[Array.IndexOf(zoneNames, target)] };

    if (value == "?")
    {
        Zone z = targets.FirstOrDefault();
        if (z == null)
            return "ERR";
        switch (action)
        {
            case "loudness": return z.Loudness ? "On" : "Off";
            case "mute": return z.Mute ? "1" : "0";
            case "lipsync": return "lipsync" + z.Lipsync;
            default: return "ERR";
        }
    }

    foreach (Zone z in targets)
    {
        switch (action)
        {
            case "on": z.Power = true; break;
            case "off": z.Power = false; break;
            case "mute": z.Mute = true; break;
            case "unmute": z.Mute = false; break;
            case "setvol": z.Volume = int.Parse(value); break;
            case "setbass": z.Bass = int.Parse(value); break;
            case "settreble": z.Treble = int.Parse(value); break;
            case "setlipsync": z.Lipsync = int.Parse(value); break;
            case "loudness": z.Loudness = (int.Parse(value) == 1); break;
            case "eq": z.Eq = int.Parse(value); break;
            case "source": z.Source = value; break;
            default: return "ERR";
        }
    }
    return "OK";
}

string SystemStat()
{
    StringBuilder stat = new StringBuilder();
    stat.Append("GLOBAL TEMP: " + temperature + " F & Normal\r\n");
    stat.Append("GLOBAL VOLTAGE: " + voltage + " & Normal\r\n");
    stat.Append("GLOBAL PROTECTION: Normal\r\n\r\n");
    stat.Append("Name,#,Power state,Input,Volume,Bass,Treble,EQ,Group,Temp Sens,Sig Sense");
    for (int i = 0; i < zones.Length; i++)
    {
        Zone z = zones[i];
        stat.Append("\r\n" + rowNames[i] + "," + (i + 1) + "," + (z.Power ? "on" : "off") + "," + z.Source + ","
            + z.Volume + "," + z.Bass + "," + z.Treble + ",EQ" + (z.Eq - 1) + "," + z.Group + ",Normal,0");
    }
    return stat.ToString();
}

class Zone
{
    public bool Power = true;
    public bool Mute;
    public bool Loudness;
    public int Volume = 30;
    public int Bass;
    public int Treble;
    public int Lipsync;
    public int Eq = 1;
    public int Group;
    public string Source = "";
}
