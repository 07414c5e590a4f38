using Jaltavia.EditVoicepack.BackendData.ModificationDistribution;
using Xunit;

namespace Jaltavia.EditVoicepack.Tests
{
    public class DataUpdateTests
    {
        [Fact]
        public void PayloadDecompressed_RoundTripsThroughGzipPayload()
        {
            var update = new DataUpdate { PayloadDecompressed = "{\"Title\":\"Übung\"}" };

            Assert.Equal(new byte[] { 0x1f, 0x8b }, update.Payload[..2]);
            Assert.Equal("{\"Title\":\"Übung\"}", new DataUpdate { Payload = update.Payload }.PayloadDecompressed);
        }
    }
}
