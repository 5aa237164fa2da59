// Stand-in for a projector (a device), for running and testing the module: listens on 127.0.0.1 and
// answers one command a connection as a PJLink, Sony, Canon, Panasonic or Epson projector does,
// keeping its power, mute and volume so that a status query answers what earlier commands set.
// Start: Projector <PJLink|Sony|Canon|Panasonic|Epson> <port>
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Projector
{
    /// <summary>
    /// A real PJLink projector also reports 2 (cooling) and 3 (warming up) for power status; this
    /// stub answers only 1 or 0, switching at once with no warm-up or cool-down.
    /// </summary>
    class Program
    {
        private static bool m_powerOn;
        private static bool m_muted;
        private static int m_volume = 20;
        private static readonly Stopwatch m_lamp = new Stopwatch();

        static void Main(string[] args)
        {
            string type = args[0];
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[1]));
            listener.Start();
            Console.WriteLine("Projector | {0} listening on 127.0.0.1:{1}", type, args[1]);
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    try
                    {
                        Serve(type, client.GetStream());
                    }
                    catch (IOException e)
                    {
                        Console.WriteLine("Projector | Connection lost: {0}", e.Message);
                    }
                }
            }
        }

        private static void Serve(string type, NetworkStream stream)
        {
            switch (type)
            {
                case "PJLink":
                    Write(stream, "PJLINK 0\r");
                    break;
                case "Sony":
                    Write(stream, "NOKEY\r\n");
                    break;
                case "Panasonic":
                    Write(stream, "NTCONTROL 0\r");
                    break;
                case "Epson":
                    // ESC/VP.net handshake: header, version 0x10, type 0x03 (connect), reserved, status, header count
                    byte[] handshake = new byte[16];
                    stream.ReadExactly(handshake);
                    if (Encoding.ASCII.GetString(handshake, 0, 12) != "ESC/VP.net\u0010\u0003")
                    {
                        Console.WriteLine("Projector | No ESC/VP.net handshake");
                        return;
                    }
                    Write(stream, "ESC/VP.net\u0010\u0003\0\0\u0020\0");
                    break;
            }
            // Each connection carries one command and one answer here and is then closed, while a
            // real PJLink projector keeps the session open for further commands until it times
            // out.
            string command = ReadCommand(stream);
            Console.WriteLine("Projector | Received: {0}", command);
            string answer = Answer(type, command);
            Console.WriteLine("Projector | Answered: {0}", answer.Trim());
            Write(stream, answer);
        }

        private static string Answer(string type, string command)
        {
            switch (type)
            {
                case "PJLink":
                    switch (command)
                    {
                        case "%1POWR 1":
                        case "%1POWR 0":
                            Power(command == "%1POWR 1");
                            return "%1POWR=OK\r";
                        case "%1POWR ?":
                            return "%1POWR=" + (m_powerOn ? "1" : "0") + "\r";
                        default:
                            // undefined command
                            return command.Split(' ')[0] + "=ERR1\r";
                    }
                case "Sony":
                    switch (command)
                    {
                        case "power \"on\"":
                        case "power \"off\"":
                            Power(command == "power \"on\"");
                            break;
                        case "muting \"on\"":
                        case "muting \"off\"":
                            m_muted = command == "muting \"on\"";
                            break;
                        case "key \"vol+\"":
                        case "key \"vol-\"":
                            m_volume += command == "key \"vol+\"" ? 1 : -1;
                            break;
                        case "input \"hdmi1\"":
                        case "input \"hdmi2\"":
                            break;
                        case "power_status ?":
                            return (m_powerOn ? "\"on\"" : "\"standby\"") + "\r\n";
                        default:
                            return "err_cmd\r\n";
                    }
                    return "ok\r\n";
                case "Canon":
                    switch (command)
                    {
                        case "POWER=ON":
                        case "POWER=OFF":
                            Power(command == "POWER=ON");
                            break;
                        case "MUTE=ON":
                        case "MUTE=OFF":
                            m_muted = command == "MUTE=ON";
                            break;
                        case "RC=VOL_P":
                        case "RC=VOL_M":
                            m_volume += command == "RC=VOL_P" ? 1 : -1;
                            break;
                        case "GET=POWER":
                            return "g:POWER=" + (m_powerOn ? "ON" : "OFF") + "\r";
                        case "GET=MUTE":
                            return "g:MUTE=" + (m_muted ? "ON" : "OFF") + "\r";
                        case "GET=AVOL":
                            return "g:AVOL=" + m_volume + "\r";
                        case "GET=LAMP":
                            // lamp hours
                            return "g:LAMP=" + (int)m_lamp.Elapsed.TotalHours + "\r";
                        default:
                            // other remote keys and inputs
                            if (!command.StartsWith("RC=") && !command.StartsWith("INPUT="))
                            {
                                return "e:0001\r";
                            }
                            break;
                    }
                    return "i:OK\r";
                case "Panasonic":
                    switch (command)
                    {
                        case "00PON":
                        case "00POF":
                            Power(command == "00PON");
                            break;
                        case "00AMT:0":
                        case "00AMT:1":
                            m_muted = command == "00AMT:1";
                            break;
                        case "00AUU":
                        case "00AUD":
                            m_volume += command == "00AUU" ? 1 : -1;
                            break;
                        case "00IIS:HD1":
                        case "00IIS:HD2":
                            break;
                        case "00QPW":
                            return "00" + (m_powerOn ? "001" : "000") + "\r";
                        default:
                            return "00ER401\r";
                    }
                    return command + "\r";
                case "Epson":
                    switch (command)
                    {
                        case "PWR ON":
                        case "PWR OFF":
                            Power(command == "PWR ON");
                            break;
                        case "VKEYSTONE INC":
                        case "VKEYSTONE DEC":
                        case "SOURCE 30":
                        case "SOURCE A0":
                            break;
                        // Real Epson projectors report further states such as 02 (warming up) and
                        // 03 (cooling down); this stub answers only 01 when on and 04 in standby.
                        case "PWR?":
                            return "PWR=" + (m_powerOn ? "01" : "04") + "\r:";
                        default:
                            return "ERR\r:";
                    }
                    return ":";
                default:
                    return "";
            }
        }

        private static void Power(bool on)
        {
            m_powerOn = on;
            if (on)
            {
                m_lamp.Start();
            }
            else
            {
                m_lamp.Stop();
            }
        }

        private static string ReadCommand(NetworkStream stream)
        {
            // a command ends with CR (Sony: LF)
            StringBuilder command = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) != -1 && b != '\r' && b != '\n')
            {
                command.Append((char)b);
            }
            return command.ToString();
        }

        private static void Write(NetworkStream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
