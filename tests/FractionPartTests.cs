/*
 * Checks that HikVisionController.FractionPart turns 3.25 into 25, and gives back 4 for 4, which
 * has no digits after the point.
 */
using IPCamReader.Controllers;
using Xunit;

namespace IPCamReader.Controllers.Tests
{
    public class FractionPartTests
    {
        [Fact]
        public void FractionPart_GivesTheDigitsAfterThePointOrTheWholeValue()
        {
            Assert.Equal(25, HikVisionController.FractionPart(3.25f));
            Assert.Equal(4, HikVisionController.FractionPart(4f));
        }
    }
}
