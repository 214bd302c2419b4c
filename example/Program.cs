// The host's part: what a SIMPL+ module does with a Switcher on a processor. It creates one,
// assigns its delegates, opens the link, and calls the methods named on standard input.
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Crestron.SimplSharp;
using Janus.Crestron.AudioControl.CMSeries;

Switcher sw = new Switcher();

// Every delegate prints its name and values on one line.
foreach (PropertyInfo property in typeof(Switcher).GetProperties().Where(p => typeof(Delegate).IsAssignableFrom(p.PropertyType)))
{
    string name = property.Name;
    Delegate print = property.PropertyType == typeof(Switcher.TwoIntegerDelegate)
        ? new Switcher.TwoIntegerDelegate((a, b) => Console.WriteLine(name + " " + a + " " + b))
        : property.PropertyType == typeof(Switcher.IntegerDelegate)
            ? new Switcher.IntegerDelegate(a => Console.WriteLine(name + " " + a))
            : new Switcher.StringDelegate(s => Console.WriteLine(name + " " + s));
    property.SetValue(sw, print);
}

TcpClient serialPort = null;
if ((args.Length == 3) && (args[0] == "serial"))
{
    // A TCP link to the device plays the processor's COM port.
    serialPort = new TcpClient(args[1], int.Parse(args[2]));
    NetworkStream stream = serialPort.GetStream();
    sw.SerialTxDelegate = s => stream.Write(Encoding.ASCII.GetBytes(s.ToString()));
    sw.CreateSerialConnection();
    Thread reader = new Thread(() =>
    {
        byte[] buffer = new byte[4096];
        try
        {
            int count;
            while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                sw.SetSerialRx(Encoding.ASCII.GetString(buffer, 0, count));
        }
        catch (IOException) { }
    });
    reader.IsBackground = true;
    reader.Start();
}
else if (args.Length == 2)
{
    sw.CreateTCPConnection(args[0], ushort.Parse(args[1]));
}
else
{
    Console.WriteLine("usage: HOST PORT | serial HOST PORT");
    return 1;
}

// Each line: a public Switcher method and its arguments. A method whose one parameter is a
// string gets the rest of the line.
MethodInfo[] methods = typeof(Switcher).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
    .Where(m => !m.IsSpecialName).ToArray();
string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
        continue;
    string rest = line.Trim().Substring(words[0].Length).Trim();
    MethodInfo method = methods.FirstOrDefault(m => (m.Name == words[0]) && (m.GetParameters().Length == words.Length - 1 || IsText(m)));
    if (method == null)
    {
        Console.WriteLine("error: no method " + words[0] + " with " + (words.Length - 1) + " arguments");
        continue;
    }
    try
    {
        Type[] types = method.GetParameters().Select(p => p.ParameterType).ToArray();
        object[] values = IsText(method)
            ? new object[] { (types[0] == typeof(string)) ? rest : (SimplSharpString)rest }
            : types.Select((t, i) => Convert.ChangeType(words[i + 1], t)).ToArray();
        method.Invoke(sw, values);
    }
    catch (Exception ex)
    {
        Console.WriteLine("error: " + words[0] + ": " + (ex.InnerException ?? ex).Message);
    }
}

sw.Dispose();
serialPort?.Close();
return 0;

static bool IsText(MethodInfo method)
{
    ParameterInfo[] parameters = method.GetParameters();
    return (parameters.Length == 1)
        && ((parameters[0].ParameterType == typeof(string)) || (parameters[0].ParameterType == typeof(SimplSharpString)));
}
