/*
 * Calls TCP_Connection and TCP_ConnectionBeamer directly in the test process, setting the static
 * Program.projectorConnectionType before each call because these methods branch on it. The first
 * two theories feed a fixed projector answer and check the reply for Central and the power code.
 * The last test starts two stub projectors and sends real commands to them.
 */
using System.Diagnostics;
using System.Text;
using Xunit;

namespace ProjectorModule.Tests
{
    // In process, as each of these reads Program.projectorConnectionType: the reply and status mapping to
    // Central, and the one-way send to a listener
    public class ReplyRuleTests
    {
        [Theory]
        [InlineData("PJLink", null, "p_on", "0")]
        [InlineData("PJLink", "PJLINK 0\r%1INPT=ERR1", "a_on", "0")]
        [InlineData("Sony", "nokey", "p_on", "0")]
        [InlineData("Canon", "e:1011", "p_off", "1")]
        [InlineData("Canon", "e:0001", "a_on", "0")]
        [InlineData("Canon", "?", "p_on", "1")]
        [InlineData("Epson", "ERR\r:", "k_up", "0")]
        [InlineData("Panasonic", "PON", "p_on", "0")]
        public void ResolveContentReceivedMapsTheProjectorsAnswer(string type, string answer, string command, string reply)
        {
            Program.projectorConnectionType = type;
            // The second argument is true only for status commands. A null answer gives 0, and a
            // Canon error code can still give 1 for p_off.
            byte[] sent = new TCP_Connection(0).ResolveContentReceived(answer, command.Contains("status"), command);
            Assert.Equal(reply, Encoding.ASCII.GetString(sent));
        }

        [Theory]
        [InlineData("PJLink", "PJLINK 0\r%1POWR=2", "3")]
        [InlineData("PJLink", "PJLINK 0\r%1POWR=3", "2")]
        [InlineData("PJLink", "PJLINK 0\r%1POWR=ERR3", "-1")]
        [InlineData("Sony", "NOKEY\r\nerr_cmd\r\n", "-1")]
        [InlineData("Canon", "g:POWER=OFF2ON", "2")]
        [InlineData("Canon", "g:POWER=ON2OFF", "3")]
        [InlineData("Epson", "PWR=02\r:", "2")]
        [InlineData("Epson", "PWR=03\r:", "3")]
        [InlineData("Epson", "PWR=00\r:", "0")]
        [InlineData("Panasonic", "001", "-1")]
        public void StatusMessageMapsThePowerState(string type, string answer, string code)
        {
            Program.projectorConnectionType = type;
            Assert.Equal(code, new TCP_Connection(0).StatusMessage(answer));
        }

        [Fact]
        public void SendMessageReachesTheListener()
        {
            int epsonPort = Running.FreePort();
            int canonPort = Running.FreePort();
            Process epson = Running.StartProjector("Epson", epsonPort, new StringBuilder());
            Process canon = Running.StartProjector("Canon", canonPort, new StringBuilder());
            try
            {
                // Epson: the ESC/VP.net handshake goes first
                Program.projectorConnectionType = "Epson";
                TCP_ConnectionBeamer toEpson = new TCP_ConnectionBeamer("127.0.0.1", epsonPort);
                toEpson.SendMessage("PWR ON\r");
                Assert.Equal("PWR=01\r:", toEpson.SendMessageWithResponse("PWR?\r", 2));

                Program.projectorConnectionType = "Canon";
                // SendMessage only writes, so the later GET=POWER answer is what shows that
                // POWER=ON reached the stub; that answer comes back without its CR.
                new TCP_Connection("127.0.0.1", canonPort).SendMessage("POWER=ON\r");
                Assert.Equal("g:POWER=ON", new TCP_ConnectionBeamer("127.0.0.1", canonPort).SendMessageWithResponse("GET=POWER\r", 2));
            }
            finally
            {
                Running.Stop(epson);
                Running.Stop(canon);
            }
        }
    }
}
