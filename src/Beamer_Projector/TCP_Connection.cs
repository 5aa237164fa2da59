/*
 * Bridges a TCP control client and a projector link over the shared TinyMessenger hub.
 * StartListening accepts one client at a time, reads each command as ASCII and publishes it as an
 * EventMessage. It then waits up to the given timeout for an EventMessage from another sender and
 * turns that reply into a short ASCII code with ResolveContentReceived and StatusMessage.
 * SendMessage and SendMessageWithResponse are the outgoing side: each call opens a fresh TCP
 * connection to the configured address and port, and the latter collects and cleans the device's
 * reply. Which reply branch applies depends on the shared Program.projectorConnectionType string.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ProjectorModule
{
    /// <summary>
    /// Holds one endpoint: both fields are readonly, so the address and port set by a constructor
    /// are the ones every send uses, while the listener reads only the port.
    /// </summary>
    public class TCP_Connection
    {
        /// <summary>
        /// Stays null with the port-only constructor; the send methods then hit an
        /// ArgumentNullException from TcpClient, which they catch and log.
        /// </summary>
        private readonly string m_ipAddress;
        private readonly int m_port;

        /// <summary>
        /// The address is validated before the port is stored, so an invalid address throws
        /// ArgumentException and no instance is created.
        /// </summary>
        public TCP_Connection(string ipAddress, int port) //Provides the IP address to connect
        {
            m_ipAddress = ipAddress;
            if (!ValidateIPv4(m_ipAddress))
            {
                throw new ArgumentException("The given IP Address is not valid", "ipAddress");
            }
            m_port = port;
        }
        public TCP_Connection(int port) //Does not provide the IP address to connect (Server remains open)
        {
            m_port = port;
        }
        /// <summary>
        /// Runs on the calling thread and never returns normally: the outer loop is endless and the
        /// only exit is Environment.Exit after a SocketException. ProjectorResponseTimeOut is in
        /// seconds and is checked in 100 ms steps.
        /// </summary>
        public void StartListening(int ProjectorResponseTimeOut)
        {
            //Starts listening and processing requests sent to the open port (from MRS Central or any other client)
            TcpListener server = null;
            try
            {
                //Opens the server
                server = new TcpListener(IPAddress.Any, m_port);
                // Binds all local interfaces; if the port is already in use, Start throws a
                // SocketException that jumps to the catch below and ends the process.
                server.Start();

                //Buffer for reading data
                Byte[] bytes = new Byte[1024];
                string data = null;

                //Waits for a client to connect (from MRS Central or any other client)
                while (true)
                {
                    Console.WriteLine("Server | Start listening");
                    // Blocks until a client connects; clients are served one at a time, and the
                    // next is accepted only after this one disconnects.
                    TcpClient client = server.AcceptTcpClient();
                    data = null;
                    NetworkStream stream = client.GetStream();

                    int i;
                    // Cleared when Read returns 0 because the peer closed, or when an IOException
                    // occurs, which ends this client's session.
                    bool clientAlive = true;
                    //Reads the stream of commands sent
                    while (clientAlive)
                    {
                        try
                        {
                            // A single Read takes at most 1024 bytes, so each chunk the stream
                            // delivers is treated as one whole command.
                            if ((i = stream.Read(bytes, 0, bytes.Length)) != 0)
                            {
                                //Translates the command into something a projector can read
                                data = System.Text.Encoding.ASCII.GetString(bytes, 0, i);
                                Console.WriteLine("Server | Received from Central: {0}", data);


                                //Waits a bit (just as long as the ProjectorResponseTimeOut) to see if the Projector Client has setup a connection with a response
                                bool projectorConnectionAnswered = false;
                                string contentReceived = null;
                                // The subscription is made before publishing so a reply delivered
                                // while Publish is still running is not missed. The filter
                                // m.Sender != this drops the request this object publishes itself,
                                // so only another component's EventMessage counts as the answer.
                                // The handler writes the two captured locals that the wait loop
                                // below polls.
                                var subscriptionProjectorResponse = Program.tinyMessengerHub.Subscribe<EventMessage>((m) =>
                                {
                                    if (m.Content != null)
                                    {
                                        Console.WriteLine("Server | Received from Client: {0}", m.Content);
                                        contentReceived = m.Content;
                                    }
                                    else
                                    {
                                        Console.WriteLine("Server | Eventbus failed");
                                    }

                                    // Set even when the content is null, so a null reply ends the
                                    // wait early and ResolveContentReceived then treats it as a
                                    // timeout.
                                    projectorConnectionAnswered = true;
                                }, m => m.Sender != this);

                                // Publishes the request
                                Program.tinyMessengerHub.Publish(new EventMessage(this, data));

                                int timeoutCounter = 0;
                                // With 100 ms per poll the limit is ProjectorResponseTimeOut × 10
                                // polls: a value of 5 waits at most 50 polls, about 5 seconds.
                                // With 0 there is no wait, and only a reply delivered during
                                // Publish is seen.
                                while (projectorConnectionAnswered == false && timeoutCounter < (ProjectorResponseTimeOut * 10))
                                {
                                    Thread.Sleep(100);
                                    timeoutCounter++;
                                }
                                // Disposing the token unsubscribes the handler, so a reply
                                // arriving after the timeout no longer reaches it and handlers do
                                // not pile up on the hub with each command.
                                subscriptionProjectorResponse.Dispose();

                                //Check what the answer was
                                bool statusCommand = false;
                                // Any request containing "status" in any letter case counts as a
                                // status query, so "P_STATUS" does as well.
                                if (data.ToLowerInvariant().Contains("status"))
                                {
                                    statusCommand = true;
                                }
                                byte[] reply = ResolveContentReceived(contentReceived, statusCommand, data);
                                // The reply is a few ASCII bytes such as "0", "1", "2" or "1 3",
                                // written back on the same connection before the next read.
                                stream.Write(reply, 0, reply.Length);
                            }
                            else //Stops reading if client stream is empty
                            {
                                clientAlive = false;
                            }
                        }
                        catch (IOException)
                        {
                            clientAlive = false;
                        }
                    }
                    client.Close();
                }
            }
            catch (SocketException e)
            {
                // Only a SocketException from Start or AcceptTcpClient lands here, because errors
                // inside a session are handled as IOException in the inner loop.
                Console.WriteLine("Server | SocketException: {0}", e);
            }
            //When this part is reached, there is a stream closed/disconnected
            server.Stop();

            //Exit and restart the server (because if this part is reached, there is no connection with MRS Central (anymore))
            Environment.Exit(0);
        }

        /// <summary>
        /// Maps a projector reply to the code sent back to the client: 0 failed, 1 success, 2
        /// unsupported, as the log lines label them. The checks run top to bottom and the first
        /// match wins, so the generic unsupported, timeout and error checks come before the
        /// per-type success branches. The null-or-empty test comes first so that no later
        /// ToLowerInvariant call sees null. data is the original request.
        /// </summary>
        public byte[] ResolveContentReceived(string contentReceived, bool statusCommand, string data)
        {
            byte[] reply = null;
            if (contentReceived == null || contentReceived == string.Empty)
            {
                Console.WriteLine("Server | Timeout to Projector Client");
                reply = System.Text.Encoding.ASCII.GetBytes("0");
                Console.WriteLine("Server | Sent to Central: {0}", "0 (failed)");
            }
            else if (contentReceived.ToLowerInvariant().Contains("unsupported"))
            {
                reply = System.Text.Encoding.ASCII.GetBytes("2");
                Console.WriteLine("Server | Sent to Central: {0}", "2 (unsupported)");
            }
            else if (contentReceived.ToLowerInvariant().Contains("timeout"))
            {
                // Catches the "timeout" string that SendMessageWithResponse returns when no
                // connection could be made in time.
                reply = System.Text.Encoding.ASCII.GetBytes("0");
                Console.WriteLine("Server | Sent to Central: {0}", "0 (failed)");
            }
            else if (contentReceived.ToLowerInvariant().Contains("err") && (Program.projectorConnectionType == "PJLink" || Program.projectorConnectionType == "Epson"))
            {
                // Only PJLink and Epson treat a reply containing "err" as failure; for other types
                // such a reply falls through to the later branches.
                reply = System.Text.Encoding.ASCII.GetBytes("0");
                Console.WriteLine("Server | Sent to Central: {0}", "0 (failed)");
            }
            else if (Program.projectorConnectionType == "PJLink")
            {
                // For PJLink every reply that got past the checks above counts as success. A
                // status query appends a space and the mapped code, so "POWR=1" gives "1 1".
                reply = System.Text.Encoding.ASCII.GetBytes("1");
                if (statusCommand)
                {
                    var statusMessage = StatusMessage(contentReceived);
                    reply = JoinArrays(reply, System.Text.Encoding.ASCII.GetBytes(" " + statusMessage));
                    Console.WriteLine("Server | Sent to Central: {0} {1}", "1", statusMessage + " (succes)");
                }
                else
                {
                    Console.WriteLine("Server | Sent to Central: {0}", "1 (succes)");
                }
            }
            else if (Program.projectorConnectionType == "Sony" && contentReceived.ToLowerInvariant() != "nokey" && !contentReceived.ToLowerInvariant().Contains("internal"))
            {
                // Sony replies equal to "nokey" or containing "internal" skip this branch and fall
                // through to the later checks.
                reply = System.Text.Encoding.ASCII.GetBytes("1");
                // (only) Sony replies to status queries
                if (statusCommand)
                {
                    var statusMessage = StatusMessage(contentReceived);
                    // A Sony status reply replaces the "1" with the bare code, so "standby" sends
                    // only "0", although the log line still prints a leading 1.
                    reply = System.Text.Encoding.ASCII.GetBytes(statusMessage);
                    Console.WriteLine("Server | Sent to Central: {0} {1}", "1", statusMessage + " (succes)");
                }
                else
                {
                    Console.WriteLine("Server | Sent to Central: {0}", "1 (succes)");
                }
            }
            else if (contentReceived.ToLowerInvariant().Contains("g:") || contentReceived.ToLowerInvariant().Contains("i:") && Program.projectorConnectionType == "Canon" || Program.projectorConnectionType == "Epson" && contentReceived.ToLowerInvariant().Contains("pwr="))
            {
                // Because && binds tighter than ||, the condition above holds when the reply
                // contains "g:" for any type, "i:" for Canon, or "pwr=" for Epson. A status query
                // then sends only the mapped code, so an Epson "PWR=03" gives "3".
                reply = System.Text.Encoding.ASCII.GetBytes("1");
                // Canon replies to status queries
                if (statusCommand)
                {
                    var statusMessage = StatusMessage(contentReceived);
                    reply = System.Text.Encoding.ASCII.GetBytes(statusMessage);
                    Console.WriteLine("Server | Sent to Central: {0} {1}", "1", statusMessage + " (succes)");
                }
                else
                {
                    Console.WriteLine("Server | Sent to Central: {0}", "1 (succes)");
                }
            }
            else if (contentReceived.ToLowerInvariant().Contains("1011") && Program.projectorConnectionType == "Canon")
            {
                //Error codes
                Console.WriteLine("Server | Command successful, but unable to execute");
                // Canon replies containing "1011" that did not match "g:" or "i:" are still
                // reported as success.
                reply = System.Text.Encoding.ASCII.GetBytes("1");
                Console.WriteLine("Server | Sent to Central: {0}", "1 (succes)");
            }
            else if (contentReceived.ToLowerInvariant().Contains("e:") && Program.projectorConnectionType == "Canon")
            {
                // Any other Canon reply containing "e:" is reported as failure.
                reply = System.Text.Encoding.ASCII.GetBytes("0");
                Console.WriteLine("Server | Sent to Central: {0}", "0 (failed)");
            }
            else if (Program.projectorConnectionType == "Panasonic" && (data.ToLowerInvariant().Contains("p_status")))
            {
                // Panasonic status requests forward the projector's reply text itself instead of a
                // code.
                reply = System.Text.Encoding.ASCII.GetBytes(contentReceived);
                Console.WriteLine("Server | Sent to Central: {0}", contentReceived + " (succes)");
            }
            else
            {
                // In the fallback, Canon requests containing "p_on" count as success whatever
                // non-empty reply came back.
                if (Program.projectorConnectionType == "Canon" && (data.ToLowerInvariant().Contains("p_on")))
                {
                    Console.WriteLine("Server | MU500 'Power On' command (assuming succes)");
                    reply = System.Text.Encoding.ASCII.GetBytes("1");
                    Console.WriteLine("Server | Sent to Central: {0}", "1 (succes)");
                }
                else if ((Program.projectorConnectionType == "Epson") && (contentReceived.ToLowerInvariant().Contains(":")))
                {
                    // Epson replies containing a colon that matched nothing above count as
                    // success; everything else gets 0.
                    reply = System.Text.Encoding.ASCII.GetBytes("1");
                    Console.WriteLine("Server | Sent to Central: {0}", "1 (succes)");
                }
                else
                {
                    Console.WriteLine("Server | Empty response or unrecognised from Projector (assuming failed)");
                    reply = System.Text.Encoding.ASCII.GetBytes("0");
                    Console.WriteLine("Server | Sent to Central: {0}", "0 (failed)");
                }
            }
            return reply;
        }


        /// <summary>
        /// Maps a raw reply to a state code chosen by Program.projectorConnectionType, where 0
        /// means off. Matching looks for substrings in the lowercased reply, so the order of the
        /// checks decides overlapping cases. Sony and PJLink turn an unmatched reply into -1, while
        /// Canon and Epson return the raw reply unchanged.
        /// </summary>
        public string StatusMessage(string data)
        {
            //Translate the message into a defined code back to Central (on/off/error)
            //Code -1 = error (turns projector to IDLE mode)
            //Code 1 = boot
            //Code 2 = wait
            //Code 3 = cool

            var message = data;
            switch (Program.projectorConnectionType)
            {
                case "Sony":
                    if (message.ToLowerInvariant().Contains("off") || message.ToLowerInvariant().Contains("standby"))
                    {
                        message = "0";
                        return message;
                    }
                    else if (message.ToLowerInvariant().Contains("on"))
                    {
                        message = "1";
                        return message;
                    }
                    else
                    {
                        message = "-1";
                        return message;
                    }
                case "Canon":
                    // The transition states are tested first because "off2on" and "on2off" also
                    // contain "off" and "on": "ON2OFF" gives "3", not "0".
                    if (message.ToLowerInvariant().Contains("off2on"))
                    {
                        message = "2";
                    }
                    else if (message.ToLowerInvariant().Contains("on2off"))
                    {
                        message = "3";
                    }
                    else if (message.ToLowerInvariant().Contains("off"))
                    {
                        message = "0";
                    }
                    else if (message.ToLowerInvariant().Contains("on"))
                    {
                        message = "1";
                    }
                    return message;
                case "Epson":
                    //Lamp timer: Known statuses (idle_state>status are)
                    //000 = Sleeping, 100/200 = Powering up, 02:xxxx = Warmup cycle, 0500 = Power on, 04:0000 = Soft Off, 03:xxxx = Cooldown
                    if (message.ToLowerInvariant().Contains("02"))
                    {
                        // Two-digit substrings are matched anywhere in the reply, in the order 02,
                        // 03, 00/04, 01, so "PWR=01" gives "1".
                        message = "2";
                    }
                    else if (message.ToLowerInvariant().Contains("03"))
                    {
                        message = "3";
                    }
                    else if (message.ToLowerInvariant().Contains("00") || message.ToLowerInvariant().Contains("04"))
                    {
                        message = "0";
                    }
                    else if (message.ToLowerInvariant().Contains("01"))
                    {
                        message = "1";
                    }
                    return message;
                // PJLink value 2 maps to code 3 (cool) and value 3 maps to code 2 (wait), in line
                // with the code list above; "POWR=2" gives "3", and anything without a known value
                // gives -1.
                case "PJLink":
                    //Power status: 0 = standby, 1 = on, 2 = cooling down, 3 = warming up
                    if (message.ToLowerInvariant().Contains("powr=0"))
                    {
                        message = "0";
                    }
                    else if (message.ToLowerInvariant().Contains("powr=1"))
                    {
                        message = "1";
                    }
                    else if (message.ToLowerInvariant().Contains("powr=2"))
                    {
                        message = "3";
                    }
                    else if (message.ToLowerInvariant().Contains("powr=3"))
                    {
                        message = "2";
                    }
                    else
                    {
                        message = "-1";
                    }
                    return message;
                // Any other connection type, including null, returns -1.
                default:
                    return "-1";
            }
        }


        /// <summary>
        /// Opens a blocking connection, writes the message as ASCII and closes without reading a
        /// reply; non-ASCII characters become '?'. Only ArgumentNullException and SocketException
        /// are caught, and other exceptions reach the caller.
        /// </summary>
        public void SendMessage(string message)
        {
            //Sends a message to a Listener (message can include its parameters) ("listener")
            try
            {
                // Create a TcpClient.
                TcpClient client = new TcpClient(m_ipAddress, m_port);

                // Translate the passed message into ASCII and store it as a Byte array.
                Byte[] data = System.Text.Encoding.ASCII.GetBytes(message);

                // Get a client stream for reading and writing.
                NetworkStream stream = client.GetStream();

                // Send the message to the connected TcpServer.
                stream.Write(data, 0, data.Length);
                Console.WriteLine("Sent: {0}", message);

                // Close everything.
                stream.Close();
                client.Close();
            }
            catch (ArgumentNullException e)
            {
                Console.WriteLine("ArgumentNullException: {0}", e);
            }
            catch (SocketException e)
            {
                Console.WriteLine("SocketException: {0}", e);
            }
        }


        /// <summary>
        /// Returns the cleaned reply, "timeout" when no connection is made in time, or null after a
        /// caught exception. responseTimeout is in seconds and bounds three separate waits: the
        /// connect, the Connected poll and the first reply byte.
        /// </summary>
        public string SendMessageWithResponse(string message, int responseTimeout)
        {
            //Sends a message to a Listener (message can include its parameters) ("client")
            //Returns the response from the Listener
            try
            {
                // Create a TcpClient.
                TcpClient client = new TcpClient();
                // The asynchronous connect lets the attempt be bounded by responseTimeout; the
                // wait handle is signalled when the attempt finishes, whether or not it succeeded.
                var result = client.BeginConnect(m_ipAddress, m_port, null, null);
                if (!result.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(responseTimeout)))
                {
                    Console.WriteLine("Client | Connection timeout to Projector");
                    return "timeout";
                }
                else
                {
                    //Wait for Connection completion
                    if (!client.Connected)
                    {
                        // Connected can still be false after the handle is signalled, for example
                        // when the attempt failed, so it is polled every 100 ms for up to
                        // responseTimeout × 10 polls before "timeout" is returned.
                        Thread.Sleep(10);
                        int connectTimeout = 0;
                        // repeat till connection established
                        while (!client.Connected && (connectTimeout < responseTimeout * 10))
                        {
                            Thread.Sleep(100);
                            connectTimeout++;
                        }
                        if (!client.Connected)
                        {
                            Console.WriteLine("Client | Connection timeout to Projector");
                            return "timeout";
                        }
                    }

                    // Translate the passed message into ASCII and store it as a Byte array.
                    Byte[] data = System.Text.Encoding.ASCII.GetBytes(message);

                    // Get a client stream for reading and writing.
                    NetworkStream stream = client.GetStream();

                    // Send the message to the connected TcpServer.
                    stream.Write(data, 0, data.Length);
                    Console.WriteLine("Client | Sent to Projector: {0}", message);


                    // Receive the TcpServer response.
                    // Buffer to store the response bytes.
                    Byte[] fullResponse = new Byte[0];
                    Byte[] currentResponse = new Byte[0];
                    // Each Read takes up to 524288 bytes; every chunk is copied to an exact-size
                    // array and appended to fullResponse with JoinArrays.
                    Byte[] answer = new Byte[524288];
                    int readBytes = 0;
                    string stringResponse = string.Empty;

                    // Beamer Panasonic replies with a greater lag...
                    int responsePolls = 0;
                    // Waits up to responseTimeout seconds for the first byte; if none arrives, the
                    // read loop is skipped and an empty string is returned.
                    while (!stream.DataAvailable && responsePolls < (responseTimeout * 10))
                    {
                        responsePolls++;
                        Thread.Sleep(100);
                    }

                    // The 500 ms pause at the end of each pass lets more bytes arrive before
                    // DataAvailable is checked again, so the reply is taken to end at the first
                    // longer gap.
                    while (stream.DataAvailable) // Loop to receive all the data sent by the server.
                    {
                        readBytes = 0;
                        try
                        {
                            readBytes = stream.Read(answer, 0, answer.Length);
                            Array.Resize(ref currentResponse, readBytes);
                            Array.Copy(answer, currentResponse, readBytes);
                            fullResponse = JoinArrays(fullResponse, currentResponse);
                        }
                        catch
                        {
                            // A read error stops collecting and keeps whatever arrived so far.
                            break;
                        }
                        if (readBytes == 0)
                        {
                            break;
                        }
                        Thread.Sleep(500);
                    }
                    // Translate the received ASCII bytes to the stringResponse
                    stringResponse = Encoding.ASCII.GetString(fullResponse, 0, fullResponse.Length);
                    // Escaping is used only for the log line, so control characters such as CR
                    // show visibly; the unescaped text is what gets cleaned and returned.
                    var escapedResponse = Regex.Escape(stringResponse);
                    Console.WriteLine("Client | Received from Projector: {0}", escapedResponse);

                    // Close everything.
                    stream.Close();
                    client.Close();

                    // response cleaning
                    stringResponse = Regex.Replace(stringResponse, "^" + Regex.Escape("NTCONTROL 0" + System.Text.Encoding.ASCII.GetString(new byte[] { 0x0D }) + "00"), "");
                    // After the leading "NTCONTROL 0", CR, "00" sequence is stripped, trailing CRs
                    // are trimmed, so "NTCONTROL 0\r001\r" becomes "1".
                    stringResponse = stringResponse.TrimEnd(System.Text.Encoding.ASCII.GetString(new byte[] { 0x0D }).ToCharArray());

                    // Returns the stringResponse.
                    return stringResponse;
                }
            }
            catch (ArgumentNullException e)
            {
                Console.WriteLine("Client | ArgumentNullException: {0}", e);
            }
            catch (SocketException e)
            {
                Console.WriteLine("Client | SocketException: {0}", e);
            }
            // Reached only after one of the two caught exceptions.
            return null;
        }


        private bool ValidateIPv4(string ipString)
        {
            //Validates the IPv4 address is valid
            if (string.IsNullOrWhiteSpace(ipString))
            {
                return false;
            }

            string[] splitValues = ipString.Split('.');
            if (splitValues.Length != 4)
            {
                return false;
            }

            return splitValues.All(r => byte.TryParse(r, out byte tempForParsing));
        }

        /// <summary>
        /// Builds a new array holding arrayA's bytes followed by arrayB's, leaving both inputs
        /// unchanged; "1" and " 3" give the three bytes "1 3".
        /// </summary>
        private byte[] JoinArrays(byte[] arrayA, byte[] arrayB)
        {
            var arrayC = new byte[arrayA.Length + arrayB.Length];
            System.Buffer.BlockCopy(arrayA, 0, arrayC, 0, arrayA.Length); //first array
            System.Buffer.BlockCopy(arrayB, 0, arrayC, arrayA.Length, arrayB.Length);
            return arrayC;
        }

    }

}
