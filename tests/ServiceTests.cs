/*
 * Starts Service1 through onDebug and checks that it creates the Tracing, Attachement and Email
 * folders and writes the start entries to today's log trace. It then stops the service and checks
 * that Stop logs and disables every private System.Timers.Timer field, which it finds by
 * reflection.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Timers;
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
            Assert.All(typeof(Service1).GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Where(field => field.FieldType == typeof(Timer)),
                field => Assert.False(((Timer)field.GetValue(service)).Enabled, field.Name + " still runs after stop"));
        }
    }
}
