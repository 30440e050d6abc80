// Stand-in for the audio processor, which these machines lack: a plain TCP server on 127.0.0.1
// that answers the commands Mrx7Client sends, one client at a time. Lines typed on its standard
// input go to the connected client as they are, to play device-side events by hand.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Device
{
    class Program
    {
        static readonly object writeLock = new object();
        static readonly Dictionary<string, string> identity = new Dictionary<string, string>
        {
            { "protocolver", "3.0.0" },
            { "paramsetver", "1.0.0" },
            { "serialno", "STANDIN0001" },
            { "deviceid", "stand-in" }
        };
        static readonly Dictionary<string, string> values = new Dictionary<string, string>();
        static string preset = "1";
        static StreamWriter writer;

        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 49280;
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:" + port);
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                    send(line);
            }) { IsBackground = true }.Start();

            while (true)
            {
                using (TcpClient tcp = listener.AcceptTcpClient())
                {
                    Console.WriteLine("client connected");
                    StreamReader reader = new StreamReader(tcp.GetStream());
                    lock (writeLock)
                        writer = new StreamWriter(tcp.GetStream()) { AutoFlush = true };
                    try
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            Console.WriteLine("< " + line);
                            foreach (string reply in answer(line))
                                send(reply);
                        }
                    }
                    catch (IOException)
                    { }
                    lock (writeLock)
                        writer = null;
                    Console.WriteLine("client left");
                }
            }
        }

        static void send(string line)
        {
            lock (writeLock)
            {
                if (writer == null)
                {
                    Console.WriteLine("no client: " + line);
                    return;
                }
                try
                {
                    writer.Write(line + "\n");
                    Console.WriteLine("> " + line);
                }
                catch (IOException)
                {
                    Console.WriteLine("lost client: " + line);
                }
            }
        }

        static string[] answer(string line)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string command = words.Length > 0 ? words[0] : "";
            if (line == "devstatus runmode")
                return new[] { "OK devstatus runmode \"normal\"" };
            if (command == "scpmode")
                return new[] { "OK " + line };
            if (command == "devinfo" && words.Length == 2 && identity.ContainsKey(words[1]))
                return new[] { "OK devinfo " + words[1] + " \"" + identity[words[1]] + "\"" };
            if (command == "setn" && words.Length == 5 && words[1].StartsWith("MTX:Index_"))
            {
                values[words[1]] = words[4];
                return new[] { "OK " + line };
            }
            if (command == "getn" && words.Length == 4 && words[1].StartsWith("MTX:Index_"))
            {
                string value;
                if (!values.TryGetValue(words[1], out value))
                    value = "0";
                return new[] { "OK " + line + " " + value };
            }
            if (line == "sscurrent")
                return new[] { "OK sscurrent " + preset };
            if (command == "ssrecall" && words.Length == 2)
            {
                preset = words[1];
                return new[] { "OK " + line, "NOTIFY sscurrent " + preset };
            }
            return new[] { "ERROR unknown command" };
        }
    }
}
