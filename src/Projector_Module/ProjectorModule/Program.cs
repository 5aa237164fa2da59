/*
 * Runs a console bridge that turns short text keywords from a central controller into projector
 * control strings and relays the projector's reply back over a shared message hub. Main loads
 * addresses, ports, timeout and projector family from the app settings into static fields, opens
 * the projector and central connections, registers a console control handler and then builds
 * MainProgram. MainProgram starts the central listener on its own thread and subscribes to
 * EventMessage. For each incoming keyword it picks the string for the configured family, sends it
 * on a fresh thread and publishes the reply. Main must fill the static fields before MainProgram
 * runs, because every handler reads them.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using TinyMessenger;

namespace ProjectorModule
{
    class Program
    {
        /// <summary>
        /// PJLink strings share the %1 prefix and end in a carriage return. They are also the
        /// fallback in the power branches when the configured family matches no other case.
        /// </summary>
        private static readonly string pjLinkCommand_powerOn = "%1POWR 1\r";
        private static readonly string pjLinkCommand_powerOff = "%1POWR 0\r";
        private static readonly string pjLinkCommand_powerStatus = "%1POWR ?\r";
        /// <summary>
        /// Canon strings end in a carriage return. Audio on maps to MUTE=OFF and audio off to
        /// MUTE=ON, and the volume and menu strings send remote-control keys. These strings are the
        /// fallback in the audio and volume branches.
        /// </summary>
        private static readonly string CanonCommand_powerOn = "POWER=ON\r";
        private static readonly string CanonCommand_powerOff = "POWER=OFF\r";
        private static readonly string CanonCommand_powerStatus = "GET=POWER\r";
        private static readonly string CanonCommand_audioOn = "MUTE=OFF\r";
        private static readonly string CanonCommand_audioOff = "MUTE=ON\r";
        private static readonly string CanonCommand_audioStatus = "GET=MUTE\r";
        private static readonly string CanonCommand_volumeUp = "RC=VOL_P\r";
        private static readonly string CanonCommand_volumeDown = "RC=VOL_M\r";
        private static readonly string CanonCommand_volumeStatus = "GET=AVOL\r";
        private static readonly string CanonCommand_lampStatus = "GET=LAMP\r";
        private static readonly string CanonCommand_inputHdmi1 = "INPUT=HDMI1\r";
        private static readonly string CanonCommand_inputHdmi2 = "INPUT=HDMI2\r";
        private static readonly string CanonCommand_menuUp = "RC=UP\r";
        private static readonly string CanonCommand_menuDown = "RC=DOWN\r";
        /// <summary>
        /// Sony strings end in a line feed rather than a carriage return, and the quoted argument
        /// is part of the text sent.
        /// </summary>
        private static readonly string SonyCommand_powerOn = "power \"on\"\n";
        private static readonly string SonyCommand_powerOff = "power \"off\"\n";
        private static readonly string SonyCommand_powerStatus = "power_status ?\n";
        private static readonly string SonyCommand_audioOn = "muting \"off\"\n";
        private static readonly string SonyCommand_audioOff = "muting \"on\"\n";
        private static readonly string SonyCommand_audioStatus = "GET=MUTE\n";
        private static readonly string SonyCommand_volumeUp = "key \"vol+\"\n";
        private static readonly string SonyCommand_volumeDown = "key \"vol-\"\n";
        private static readonly string SonyCommand_volumeStatus = "GET=AVOL\n";
        private static readonly string SonyCommand_lampStatus = "GET=LAMP\n";
        private static readonly string SonyCommand_inputHdmi1 = "input \"hdmi1\"\n";
        private static readonly string SonyCommand_inputHdmi2 = "input \"hdmi2\"\n";
        /// <summary>
        /// Appending the single byte 0x0D decoded as ASCII yields a carriage return, so each
        /// Panasonic string ends like the Canon ones. Audio on sends AMT:0 and audio off sends
        /// AMT:1.
        /// </summary>
        private static readonly string PanasonicCommand_powerOn = "00PON" + Encoding.ASCII.GetString(new byte[] { 0x0D });
        private static readonly string PanasonicCommand_powerOff = "00POF" + Encoding.ASCII.GetString(new byte[] { 0x0D });
        private static readonly string PanasonicCommand_powerStatus = "00QPW" + Encoding.ASCII.GetString(new byte[] { 0x0D });
        private static readonly string PanasonicCommand_audioOn = "00AMT:0" + Encoding.ASCII.GetString(new byte[] { 0x0D });
        private static readonly string PanasonicCommand_audioOff = "00AMT:1" + Encoding.ASCII.GetString(new byte[] { 0x0D });
        private static readonly string PanasonicCommand_audioStatus = "00QMT" + Encoding.ASCII.GetString(new byte[] { 0x0D });
        private static readonly string PanasonicCommand_volumeUp = "00AUU" + Encoding.ASCII.GetString(new byte[] { 0x0D });
        private static readonly string PanasonicCommand_volumeDown = "00AUD" + Encoding.ASCII.GetString(new byte[] { 0x0D });
        private static readonly string PanasonicCommand_inputHdmi1 = "00IIS:HD1" + Encoding.ASCII.GetString(new byte[] { 0x0D });
        private static readonly string PanasonicCommand_inputHdmi2 = "00IIS:HD2" + Encoding.ASCII.GetString(new byte[] { 0x0D });
        /// <summary>
        /// Epson strings use the same carriage-return suffix. On Epson the keystone branches send
        /// these VKEYSTONE strings, while Canon keystone requests send the menu up and down keys
        /// instead.
        /// </summary>
        private static readonly string EpsonCommand_powerOn = "PWR ON" + Encoding.ASCII.GetString(new byte[] { 0x0D });
        private static readonly string EpsonCommand_powerOff = "PWR OFF" + Encoding.ASCII.GetString(new byte[] { 0x0D });
        private static readonly string EpsonCommand_powerStatus = "PWR?" + Encoding.ASCII.GetString(new byte[] { 0x0D });
        private static readonly string EpsonCommand_lampStatus = "LAMP?" + Encoding.ASCII.GetString(new byte[] { 0x0D });
        private static readonly string EpsonCommand_keystoneUp = "VKEYSTONE INC" + Encoding.ASCII.GetString(new byte[] { 0x0D });
        private static readonly string EpsonCommand_keystoneDown = "VKEYSTONE DEC" + Encoding.ASCII.GetString(new byte[] { 0x0D });
        private static readonly string EpsonCommand_hdmi1 = "SOURCE 30" + Encoding.ASCII.GetString(new byte[] { 0x0D });
        private static readonly string EpsonCommand_hdmi2_dviD = "SOURCE A0" + Encoding.ASCII.GetString(new byte[] { 0x0D });



        /// <summary>
        /// Main fills these once from the app settings, and the message handler reads them on other
        /// threads. projectorConnectionType selects the command string and is compared
        /// case-sensitively against Sony, Canon, Panasonic, Epson and PJLink.
        /// </summary>
        public static string projectorConnectionType;
        public static string ipAddressProjector;
        public static int portProjector;
        public static string ipAddressThis;
        public static int portThis;
        /// <summary>
        /// Passed to each projector request and doubled for the central listener, so a setting of
        /// 5000 gives the listener 10000.
        /// </summary>
        public static int timeout;

        /// <summary>
        /// One projector connection is shared by all client threads. Each command runs on its own
        /// thread, but every one calls SendMessageWithResponse on this same object.
        /// </summary>
        public static TCP_ConnectionBeamer connectionToProjector;

        public static TCP_Connection connectionToCentral;

        /// <summary>
        /// Shared hub: requests arrive here as EventMessage and replies are published back on it,
        /// with the MainProgram instance as sender.
        /// </summary>
        public static TinyMessengerHub tinyMessengerHub = new TinyMessengerHub();

        #region signals
        /// <summary>
        /// Windows API that registers a routine to be called on console Ctrl-C, Ctrl-Break, close,
        /// logoff and shutdown events.
        /// </summary>
        [DllImport("Kernel32", EntryPoint = "SetConsoleCtrlHandler")]
        private static extern bool SetConsoleCtrlHandler(EventHandler handler, bool add);

        /// <summary>
        /// Kept in a static field so the delegate stays reachable while native code holds a pointer
        /// to it. A delegate passed only inline could be garbage-collected, and the native callback
        /// would then fail.
        /// </summary>
        private static EventHandler _handler;

        private delegate bool EventHandler(CtrlType sig);

        /// <summary>
        /// Prints two lines and ends the process with exit code -1 whatever the signal.
        /// Environment.Exit does not return, so the return true is never reached. The terminate
        /// keyword also calls this method directly.
        /// </summary>
        private static bool Handler(CtrlType sig)
        {
            Console.WriteLine("Exiting system due to external CTRL-C, or process kill, or shutdown");
            Console.WriteLine("Cleanup complete");

            Environment.Exit(-1);

            return true;
        }

        /// <summary>
        /// These values match the control codes Windows passes to the registered handler.
        /// </summary>
        private enum CtrlType
        {
            CTRL_C_EVENT = 0,
            CTRL_BREAK_EVENT = 1,
            CTRL_CLOSE_EVENT = 2,
            CTRL_LOGOFF_EVENT = 5,
            CTRL_SHUTDOWN_EVENT = 6
        }
        #endregion

        /// <summary>
        /// Settings are read in order. A missing or non-numeric portProjector, portThis or timeout
        /// makes int.Parse throw before any connection is created, while missing string settings
        /// stay null. Both connections are built before the handler is registered. MainProgram is
        /// constructed last because its handlers read every static field set here.
        /// </summary>
        static void Main(string[] args)
        {
            projectorConnectionType = ConfigurationManager.AppSettings["projectorConnectionType"];
            ipAddressProjector = ConfigurationManager.AppSettings["ipAddressProjector"];
            portProjector = int.Parse(ConfigurationManager.AppSettings["portProjector"]);
            ipAddressThis = ConfigurationManager.AppSettings["ipAddressThis"];
            portThis = int.Parse(ConfigurationManager.AppSettings["portThis"]);
            timeout = int.Parse(ConfigurationManager.AppSettings["timeout"]);

            connectionToProjector = new TCP_ConnectionBeamer(ipAddressProjector, portProjector);

            connectionToCentral = new TCP_Connection(portThis);

            _handler += new EventHandler(Handler);
            SetConsoleCtrlHandler(_handler, true);

            // The constructor does not return until Console.Read completes, so Main stays inside
            // it while requests are handled.
            MainProgram m = new MainProgram();
        }

        public class MainProgram
        {
            /// <summary>
            /// Starts the listener, subscribes to requests and then blocks on console input. The
            /// subscription keeps running on whatever threads publish to the hub.
            /// </summary>
            public MainProgram()
            {


                Console.WriteLine("Starting program");


                Console.WriteLine("Server | Starting server");
                // The listener runs on its own thread so the subscription below can be set up
                // while it waits for the central side.
                Thread t_server = new Thread( () => connectionToCentral.StartListening( timeout * 2 ));
                t_server.Start();


                // Subscribe
                var subscriptionToken = tinyMessengerHub.Subscribe<EventMessage>((m) =>
                {
                    // Each branch tests the lowercased content with Contains, so a keyword may
                    // appear anywhere in the text and the first matching branch wins. For example,
                    // "P_ON please" becomes "p_on please" and takes the power-on branch. Null
                    // content only logs an error and publishes nothing.
                    if (m.Content != null)
                    {
                        Thread t_client = null;


                        Console.WriteLine("Client | Starting Client");
                        Console.WriteLine("Client | Received from Server: {0}", m.Content);

                        // Declared inside the handler, so each delivery gets its own variable. The
                        // lambda on a client thread therefore captures the value chosen for this
                        // message, not one set by a later message.
                        string command = "";

                        if (m.Content.ToLowerInvariant().Contains("terminate"))
                        {
                            // Ends the process at once with exit code -1; no reply is published.
                            Handler(CtrlType.CTRL_CLOSE_EVENT);
                        }
                        else if (m.Content.ToLowerInvariant().Contains("b_type")) // query beamer type
                        {
                            switch (projectorConnectionType)
                            {
                                case "Sony":
                                    break;
                                case "Canon":
                                    break;
                                case "PJLink":
                                    break;
                            }
                        }
                        else if (m.Content.ToLowerInvariant().Contains("p_on")) // power on
                        {
                            // Unknown or unset families fall through to PJLink, so a null
                            // projectorConnectionType still sends %1POWR 1.
                            switch (projectorConnectionType)
                            {
                                case "Sony":
                                    command = SonyCommand_powerOn;
                                    break;
                                case "Canon":
                                    command = CanonCommand_powerOn;
                                    break;
                                case "Panasonic":
                                    command = PanasonicCommand_powerOn;
                                    break;
                                case "Epson":
                                    command = EpsonCommand_powerOn;
                                    break;
                                case "PJLink":
                                default:
                                    command = pjLinkCommand_powerOn;
                                    break;
                            }

                            // The send runs on a new thread so the hub callback returns at once.
                            // SendMessageWithResponse may block for up to timeout, and its result
                            // is then published with this as sender. The Sender != this filter at
                            // the end of Subscribe keeps that reply from being delivered back to
                            // this handler.
                            t_client = new Thread(()=>tinyMessengerHub.Publish(new EventMessage(this, connectionToProjector.SendMessageWithResponse(command,timeout))));
                            t_client.Start();
                        }
                        else if (m.Content.ToLowerInvariant().Contains("p_off")) // power off
                        {
                            switch (projectorConnectionType)
                            {
                                case "Sony":
                                    command = SonyCommand_powerOff;
                                    break;
                                case "Canon":
                                    command = CanonCommand_powerOff;
                                    break;
                                case "Panasonic":
                                    command = PanasonicCommand_powerOff;
                                    break;
                                case "Epson":
                                    command = EpsonCommand_powerOff;
                                    break;
                                case "PJLink":
                                default:
                                    command = pjLinkCommand_powerOff;
                                    break;
                            }

                            t_client = new Thread(() => tinyMessengerHub.Publish(new EventMessage(this, connectionToProjector.SendMessageWithResponse(command, timeout))));
                            t_client.Start();
                        }
                        else if (m.Content.ToLowerInvariant().Contains("p_status")) // request power status
                        {
                            // Status uses the same fallback as on and off. For example, Epson
                            // sends PWR? plus a carriage return, and an unlisted family sends
                            // %1POWR ?.
                            switch (projectorConnectionType)
                            {
                                case "Sony":
                                    command = SonyCommand_powerStatus;
                                    break;
                                case "Canon":
                                    command = CanonCommand_powerStatus;
                                    break;
                                case "Panasonic":
                                    command = PanasonicCommand_powerStatus;
                                    break;
                                case "Epson":
                                    command = EpsonCommand_powerStatus;
                                    break;
                                case "PJLink":
                                default:
                                    command = pjLinkCommand_powerStatus;
                                    break;
                            }

                            t_client = new Thread(() => tinyMessengerHub.Publish(new EventMessage(this, connectionToProjector.SendMessageWithResponse(command, timeout))));
                            t_client.Start();
                        }
                        else if (m.Content.ToLowerInvariant().Contains("a_on")) // sound on
                        {
                            // Only Sony and Panasonic have their own strings here. Every other
                            // family, including PJLink and Epson, gets the Canon mute string; for
                            // example, Epson with a_on sends MUTE=OFF.
                            switch (projectorConnectionType)
                            {
                                case "Sony":
                                    command = SonyCommand_audioOn;
                                    break;
                                case "Panasonic":
                                    command = PanasonicCommand_audioOn;
                                    break;
                                case "Canon":
                                default:
                                    command = CanonCommand_audioOn;
                                    break;
                            }

                            t_client = new Thread(() => tinyMessengerHub.Publish(new EventMessage(this, connectionToProjector.SendMessageWithResponse(command, timeout))));
                            t_client.Start();
                        }
                        else if (m.Content.ToLowerInvariant().Contains("a_off")) // sound off
                        {
                            // Mirrors audio on: Sony sends muting "on", Panasonic sends AMT:1, and
                            // all other families send MUTE=ON.
                            switch (projectorConnectionType)
                            {
                                case "Sony":
                                    command = SonyCommand_audioOff;
                                    break;
                                case "Panasonic":
                                    command = PanasonicCommand_audioOff;
                                    break;
                                case "Canon":
                                default:
                                    command = CanonCommand_audioOff;
                                    break;
                            }

                            t_client = new Thread(() => tinyMessengerHub.Publish(new EventMessage(this, connectionToProjector.SendMessageWithResponse(command, timeout))));
                            t_client.Start();
                        }
                        else if (m.Content.ToLowerInvariant().Contains("a_status") && projectorConnectionType == "Canon")
                        {
                            // Reached only for Canon. For any other family a_status fails this
                            // test, matches no later keyword and ends in the unsupported reply.
                            t_client = new Thread(() => tinyMessengerHub.Publish(new EventMessage(this, connectionToProjector.SendMessageWithResponse(CanonCommand_audioStatus, timeout))));
                            t_client.Start();
                        }
                        else if (m.Content.ToLowerInvariant().Contains("v_up")) // volume up
                        {
                            // Same fallback as the audio branches: families other than Sony and
                            // Panasonic send the Canon remote key RC=VOL_P.
                            switch (projectorConnectionType)
                            {
                                case "Sony":
                                    command = SonyCommand_volumeUp;
                                    break;
                                case "Panasonic":
                                    command = PanasonicCommand_volumeUp;
                                    break;
                                case "Canon":
                                default:
                                    command = CanonCommand_volumeUp;
                                    break;
                            }

                            t_client = new Thread(() => tinyMessengerHub.Publish(new EventMessage(this, connectionToProjector.SendMessageWithResponse(command, timeout))));
                            t_client.Start();
                        }
                        else if (m.Content.ToLowerInvariant().Contains("v_down")) // volume down
                        {
                            // Volume down follows volume up: Sony sends key "vol-", Panasonic
                            // sends AUD, and all others send RC=VOL_M.
                            switch (projectorConnectionType)
                            {
                                case "Sony":
                                    command = SonyCommand_volumeDown;
                                    break;
                                case "Panasonic":
                                    command = PanasonicCommand_volumeDown;
                                    break;
                                case "Canon":
                                default:
                                    command = CanonCommand_volumeDown;
                                    break;
                            }

                            t_client = new Thread(() => tinyMessengerHub.Publish(new EventMessage(this, connectionToProjector.SendMessageWithResponse(command, timeout))));
                            t_client.Start();
                        }
                        else if (m.Content.ToLowerInvariant().Contains("v_status") && projectorConnectionType == "Canon")
                        {
                            // A Canon-only query; any other family falls through to the
                            // unsupported reply, as with a_status.
                            t_client = new Thread(() => tinyMessengerHub.Publish(new EventMessage(this, connectionToProjector.SendMessageWithResponse(CanonCommand_volumeStatus, timeout))));
                            t_client.Start();
                        }
                        else if (m.Content.ToLowerInvariant().Contains("l_status") && projectorConnectionType == "Canon")
                        {
                            // The lamp query is also sent only for Canon, even though Epson and
                            // Sony lamp strings are declared above.
                            t_client = new Thread(() => tinyMessengerHub.Publish(new EventMessage(this, connectionToProjector.SendMessageWithResponse(CanonCommand_lampStatus, timeout))));
                            t_client.Start();
                        }
                        else if (m.Content.ToLowerInvariant().Contains("k_up") && (projectorConnectionType == "Canon" || projectorConnectionType == "Epson")) // keystone up
                        {
                            // The condition above limits this switch to Canon and Epson, so
                            // command is always assigned before the thread starts. Canon moves
                            // with the menu up key rather than a keystone command.
                            switch (projectorConnectionType)
                            {
                                case "Canon":
                                    command = CanonCommand_menuUp;
                                    break;
                                case "Epson":
                                    command = EpsonCommand_keystoneUp;
                                    break;

                            }

                            t_client = new Thread(() => tinyMessengerHub.Publish(new EventMessage(this, connectionToProjector.SendMessageWithResponse(command, timeout))));
                            t_client.Start();
                        }
                        else if (m.Content.ToLowerInvariant().Contains("k_down") && (projectorConnectionType == "Canon" || projectorConnectionType == "Epson")) // keystone down
                        {
                            // Same pairing as keystone up: Canon sends RC=DOWN and Epson sends
                            // VKEYSTONE DEC.
                            switch (projectorConnectionType)
                            {
                                case "Canon":
                                    command = CanonCommand_menuDown;
                                    break;
                                case "Epson":
                                    command = EpsonCommand_keystoneDown;
                                    break;
                            }

                            t_client = new Thread(() => tinyMessengerHub.Publish(new EventMessage(this, connectionToProjector.SendMessageWithResponse(command, timeout))));
                            t_client.Start();
                        }
                        else if (m.Content.ToLowerInvariant().Contains("i_hdmi1") && (projectorConnectionType == "Sony" || projectorConnectionType == "Panasonic" || projectorConnectionType == "Epson"))
                        {
                            // The condition limits this to Sony, Panasonic and Epson, so one case
                            // always assigns command. For Epson, HDMI1 is selected with SOURCE 30.
                            switch (projectorConnectionType)
                            {
                                case "Sony":
                                    command = SonyCommand_inputHdmi1;
                                    break;
                                case "Panasonic":
                                    command = PanasonicCommand_inputHdmi1;
                                    break;
                                case "Epson":
                                    command = EpsonCommand_hdmi1;
                                    break;

                            }

                            t_client = new Thread(() => tinyMessengerHub.Publish(new EventMessage(this, connectionToProjector.SendMessageWithResponse(command, timeout))));
                            t_client.Start();
                        }
                        else if (m.Content.ToLowerInvariant().Contains("i_hdmi2") && (projectorConnectionType == "Sony" || projectorConnectionType == "Panasonic" || projectorConnectionType == "Epson"))
                        {
                            // Same three families as HDMI1. For Epson, i_hdmi2 sends SOURCE A0.
                            switch (projectorConnectionType)
                            {
                                case "Sony":
                                    command = SonyCommand_inputHdmi2;
                                    break;
                                case "Panasonic":
                                    command = PanasonicCommand_inputHdmi2;
                                    break;
                                case "Epson":
                                    command = EpsonCommand_hdmi2_dviD;
                                    break;

                            }

                            t_client = new Thread(() => tinyMessengerHub.Publish(new EventMessage(this, connectionToProjector.SendMessageWithResponse(command, timeout))));
                            t_client.Start();
                        }
                        else // this command is not supported
                        {
                            // Reached for any unmatched keyword, or for a family excluded by a
                            // branch's condition. The text unsupported is published on a new
                            // thread, like a projector reply.
                            t_client = new Thread(() => tinyMessengerHub.Publish(new EventMessage(this, "unsupported")));
                            t_client.Start();
                        }

                        
                    }
                    else
                    {
                        // Logged when the message content is null; nothing is published.
                        Console.WriteLine("Server | Eventbus failed");
                    }

                }
               , (m) => m.Sender != this);

                // Blocks the constructor on console input. Once input arrives it returns to Main,
                // which then ends; the listener and client threads were started separately.
                Console.Read();
            }
        }
    }
}
