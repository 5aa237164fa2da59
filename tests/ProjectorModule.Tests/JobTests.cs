/*
 * Runs each job end to end: a Running starts the module process with its own config and a stub
 * projector of the given type, then Send writes a command as Central would and the test checks the
 * reply string and the module's printed output. Across these tests "1" means the projector
 * accepted, "0" that it refused or could not be reached, and "2" a command the type does not
 * support, while status commands return a code or the projector's own answer. Each Running starts
 * a fresh stub, so power is off, mute off and volume 20 at the start of every test.
 */
using Xunit;

namespace ProjectorModule.Tests
{
    // The jobs of shared/JOBS.md, each through the module running as its own process, talked to as Central does
    public class JobTests
    {
        [Fact]
        public void StartsListeningAndAnswersFailedWhenNoProjectorAnswers()
        {
            // Nothing listens on the configured port, so the connect runs into the config's
            // timeout of 2 and p_on is answered with 0.
            using (Running run = new Running("PJLink", projectorListening: false))
            {
                Assert.Equal("0", run.Send("p_on"));
                Assert.Contains("Client | Connection timeout to Projector", run.Output);
            }
        }

        [Fact]
        public void MalformedProjectorAddressStopsTheStart()
        {
            // 256 is out of range for an octet, so the address fails to parse and the module
            // should exit before it listens; Send is never called because it would wait for the
            // listening line.
            using (Running run = new Running("PJLink", "127.0.0.256", projectorListening: false))
            {
                Assert.True(run.Module.WaitForExit(10000));
                // The timed overload can return before the asynchronous output handlers have run,
                // while the parameterless one also waits for redirected output to reach its end.
                run.Module.WaitForExit(); // lets the last output lines arrive
                Assert.Contains("The given IP Address is not valid", run.Output);
                Assert.DoesNotContain("Server | Start listening", run.Output);
            }
        }

        [Theory]
        [InlineData("Sony")]
        [InlineData("Canon")]
        [InlineData("Epson")]
        public void PowerOnOffAndStatus(string type)
        {
            using (Running run = new Running(type))
            {
                // The stub answers every set command with its OK text, which becomes 1; status
                // then follows the stub's kept power: 1 after p_on and 0 after p_off.
                Assert.Equal("1", run.Send("p_on"));
                Assert.Equal("1", run.Send("p_status"));
                Assert.Equal("1", run.Send("p_off"));
                Assert.Equal("0", run.Send("p_status"));
                Assert.Contains("Client | Received from Projector: ", run.Output);
            }
        }

        [Fact]
        public void PJLinkPowerStatusJoinsTheCode()
        {
            using (Running run = new Running("PJLink"))
            {
                // The stub answers %1POWR=0 before any p_on and %1POWR=1 after it, and the reply
                // is 1 followed by that code.
                Assert.Equal("1 0", run.Send("p_status"));
                Assert.Equal("1", run.Send("p_on"));
                Assert.Equal("1 1", run.Send("p_status"));
            }
        }

        [Fact]
        public void PanasonicPowerStatusPassesTheProjectorsAnswer()
        {
            using (Running run = new Running("Panasonic"))
            {
                // The stub answers 00000 when off and 00001 when on, and the reply expected is the
                // last three characters of that answer.
                Assert.Equal("000", run.Send("p_status"));
                run.Send("p_on");
                Assert.Equal("001", run.Send("p_status"));
            }
        }

        [Fact]
        public void CanonSoundOffOnAndMuteStatus()
        {
            using (Running run = new Running("Canon"))
            {
                Assert.Equal("1", run.Send("a_off"));
                Assert.Equal("1", run.Send("a_status"));
                Assert.Equal("1", run.Send("a_on"));
                Assert.Equal("0", run.Send("a_status"));
            }
        }

        [Fact]
        public void CanonVolumeUpDownAndStatus()
        {
            using (Running run = new Running("Canon"))
            {
                Assert.Equal("1", run.Send("v_up"));
                // The stub's volume starts at 20, so one v_up gives 21 and one v_down returns it
                // to 20; the reply is the projector's line without its trailing CR.
                Assert.Equal("g:AVOL=21", run.Send("v_status"));
                Assert.Equal("1", run.Send("v_down"));
                Assert.Equal("g:AVOL=20", run.Send("v_status"));
            }
        }

        [Fact]
        public void CanonLampStatus()
        {
            using (Running run = new Running("Canon"))
            {
                // The stub's lamp stopwatch only runs while powered on, and a fresh stub has never
                // been powered, so the hours are 0.
                Assert.Equal("g:LAMP=0", run.Send("l_status"));
            }
        }

        [Fact]
        public void EpsonKeystoneAndInputs()
        {
            using (Running run = new Running("Epson"))
            {
                Assert.Equal("1", run.Send("k_up"));
                Assert.Equal("1", run.Send("k_down"));
                Assert.Equal("1", run.Send("i_hdmi1"));
                Assert.Equal("1", run.Send("i_hdmi2"));
            }
        }

        [Fact]
        public void UnsupportedCommandAnswersTwo()
        {
            using (Running run = new Running("Sony"))
            {
                Assert.Equal("2", run.Send("k_up"));
                Assert.Equal("2", run.Send("foo"));
            }
        }

        [Fact]
        public void TerminateEndsTheModule()
        {
            using (Running run = new Running("Sony"))
            {
                // the module ends without a reply
                Record.Exception(() => run.Send("terminate"));
                Assert.True(run.Module.WaitForExit(10000));
            }
        }
    }
}
