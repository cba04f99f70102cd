using BelreVel;
using Jalsatro.Install.Common;
using Microsoft.Win32;
using Xunit;

namespace Jalsatro.Tests
{
    public class ProtocolTests
    {
        [Fact]
        public void ProtocolsRegistersTheUrlProtocolForTheExe()
        {
            Registry.ClassesRoot.DeleteSubKeyTree("jalsatro", false);
            const string exe = "/opt/jalsatro/Jalsatro.WinClient.exe";
            try
            {
                Assert.False(InstallManager.HasProtocolHandler());

                using (var process = ExternalFunctions.CreateUtilityProcessAdmin(ExternalFunctions.GenerateArgsProtocol(exe)))
                    Assert.True(process.WaitForExit(20000));

                Assert.True(InstallManager.HasProtocolHandler());
                using (var command = Registry.ClassesRoot.OpenSubKey(@"jalsatro\shell\open\command"))
                    Assert.Equal($"\"{exe}\" \"%1\"", command.GetValue(null));
            }
            finally
            {
                Registry.ClassesRoot.DeleteSubKeyTree("jalsatro", false);
            }
        }
    }
}
