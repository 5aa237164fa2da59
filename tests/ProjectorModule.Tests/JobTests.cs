using Xunit;

namespace ProjectorModule.Tests
{
    // The jobs of shared/JOBS.md, each through the module running as its own process, talked to as Central does
    public class JobTests
    {
        [Fact]
        public void StartsListeningAndAnswersFailedWhenNoProjectorAnswers()
        {
            using (Running run = new Running("PJLink", projectorListening: false))
            {
                Assert.Equal("0", run.Send("p_on"));
                Assert.Contains("Client | Connection timeout to Projector", run.Output);
            }
        }

        [Fact]
        public void MalformedProjectorAddressStopsTheStart()
        {
            using (Running run = new Running("PJLink", "127.0.0.256", projectorListening: false))
            {
                Assert.True(run.Module.WaitForExit(10000));
                Assert.Contains("The given IP Address is not valid", run.Output);
                Assert.DoesNotContain("Server | Start listening", run.Output);
            }
        }
    }
}
