/*
 * Runs Mrx7Client against a device over TCP, printing every callback and turning typed lines into
 * client calls. OnTx echoes each command and writes it to the socket under a lock. A background
 * thread feeds each line from the socket to parseData, so replies and the callbacks they raise
 * arrive on that thread while typed commands run on the main one. Delegates are wired before
 * initialize so its reports print.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Yamaha_Mrx7_V._1._2._0;

namespace Example
{
    /// <summary>
    /// Does the host's part: wires the client's delegates, carries its commands to the device over
    /// TCP and the device's lines back into parseData, and turns typed lines into the public calls.
    /// </summary>
    class Program
    {
        const string COMMANDS = "commands: connect | disconnect | set I V | pollarray F1 F2 ... | poll | autopoll 0|1 | preset N | recall";

        static void Main(string[] args)
        {
            string host = args.Length > 0 ? args[0] : "localhost";
            int port = args.Length > 1 ? int.Parse(args[1]) : 49280;
            // Keeps each echo and its socket write together, since OnTx can fire from the console
            // thread and, as the link tests show for keepalives, on the client's own timing.
            object writeLock = new object();
            StreamWriter writer = null;

            Mrx7Client client = new Mrx7Client();
            client.OnError = msg => Console.WriteLine("error: " + msg);
            client.OnMessage = msg => Console.WriteLine("message: " + msg);
            client.OnConnect = () => Console.WriteLine("connected");
            client.OnDisconnect = () => Console.WriteLine("disconnected");
            client.OnValueChange = (index, value) => Console.WriteLine("value " + index + " = " + value);
            client.OnBusy = () => Console.WriteLine("busy");
            client.OnIdle = () => Console.WriteLine("idle");
            client.OnPreset = preset => Console.WriteLine("preset " + preset);
            client.OnProtVersion = s => Console.WriteLine("protocol version: " + s);
            client.OnParamVersion = s => Console.WriteLine("paramset version: " + s);
            client.OnSerialNmbr = s => Console.WriteLine("serial number: " + s);
            client.OnDeviceId = s => Console.WriteLine("device id: " + s);
            client.OnTx = s =>
            {
                lock (writeLock)
                {
                    // Commands end in a newline, which is trimmed only for the echo, so a
                    // keepalive shows as a bare "> ".
                    Console.WriteLine("> " + s.ToString().TrimEnd('\n'));
                    try
                    {
                        writer.Write(s.ToString());
                    }
                    catch (IOException e)
                    {
                        // The device has gone: the client's own supervision reports the lost link.
                        Console.WriteLine("not sent: " + e.Message);
                    }
                }
            };
            client.initialize();
            // A single zero flag polls nothing until a pollarray command enables channels.
            client.setPollArray(new ushort[1]);

            TcpClient tcp = new TcpClient(host, port);
            // AutoFlush puts each command on the wire as soon as it is written, with no explicit
            // Flush.
            writer = new StreamWriter(tcp.GetStream()) { AutoFlush = true };
            StreamReader reader = new StreamReader(tcp.GetStream());
            // ReadLine strips the line ending before parseData sees the line, and the loop ends
            // when the device closes the stream. IsBackground lets the process exit while this
            // thread is still blocked.
            new Thread(() =>
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    Console.WriteLine("< " + line);
                    client.parseData(line);
                }
            }) { IsBackground = true }.Start();

            string input;
            while ((input = Console.ReadLine()) != null)
            {
                // RemoveEmptyEntries tolerates repeated spaces; an empty line gives no words and
                // falls through to the usage text.
                string[] words = input.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    runCommand(client, words);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    Console.WriteLine(COMMANDS);
                }
            }
            tcp.Close();
        }

        static void runCommand(Mrx7Client client, string[] words)
        {
            switch (words.Length > 0 ? words[0] : "")
            {
                case "connect":
                    // Only starts the handshake; "connected" prints later, from the reader thread,
                    // once the device has answered each step.
                    client.doConnect();
                    break;
                case "disconnect":
                    client.doDisconnect();
                    break;
                case "set":
                    client.setValue(ushort.Parse(words[1]), ushort.Parse(words[2]));
                    break;
                case "pollarray":
                    // Index 0 stays 0: the client skips it, so Fn lands at index n.
                    ushort[] flags = new ushort[words.Length];
                    for (int i = 1; i < words.Length; i++)
                        flags[i] = ushort.Parse(words[i]);
                    client.setPollArray(flags);
                    break;
                case "poll":
                    client.doPoll();
                    break;
                case "autopoll":
                    client.setAutoPoll(ushort.Parse(words[1]));
                    break;
                case "preset":
                    // Only picks the number; the tests expect recall to send ssrecall with the
                    // last number picked.
                    client.setNewPreset(ushort.Parse(words[1]));
                    break;
                case "recall":
                    client.recallPreset();
                    break;
                default:
                    Console.WriteLine(COMMANDS);
                    break;
            }
        }
    }
}
