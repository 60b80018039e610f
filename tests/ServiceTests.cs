using System.IO;
using Xunit;

namespace QUANERIX.Tests
{
    public class ServiceTests : ServiceTest
    {
        [Fact]
        public void StartCreatesFoldersAndTracesStartAndStop()
        {
            service.onDebug();
            Assert.True(Directory.Exists("Tracing") && Directory.Exists("Attachement") && Directory.Exists("Email"));
            Assert.Contains("start service", Trace("log"));
            Assert.Contains("start Auto Assign", Trace("log"));

            service.Stop();
            Assert.Contains("stop service !", Trace("log"));
        }
    }
}
