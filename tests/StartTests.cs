/*
 * Checks that successive new elements on a sheet take the next free codes, R1 and R2.
 */
using Xunit;

namespace quabeTro.Tests
{
    public class StartTests
    {
        [Fact]
        public void NewElementsTakeTheSheetsNextFreeCodes()
        {
            var h = new TestHost();
            Assert.Equal("R1", h.New().MRECode);
            Assert.Equal("R2", h.New().MRECode);
        }
    }
}
