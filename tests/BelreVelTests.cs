using System.Linq;
using BelreVel;
using Xunit;

namespace Jalsatro.Tests
{
    public class BelreVelTests
    {
        [Fact]
        public void UnknownCommandIsLoggedAndRejected()
        {
            var output = Utility.Run("/nosuchcommand");

            Assert.Contains(output, l => l.Contains("Unknown arguments: [/nosuchcommand]"));
        }
    }
}
