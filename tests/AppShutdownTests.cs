using System.Reflection;
using Strings;
using Xunit;

namespace Tests
{
    public class AppShutdownTests
    {
        private static int Run(params string[] args)
        {
            MethodInfo main = typeof(AppShutdown.ProcessCloser).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            return (int)main.Invoke(null, new object[] { args });
        }

        [Fact]
        public void NoArgumentsOrUnknownCommandExitsTwo()
        {
            Assert.Equal(2, Run());
            Assert.Equal(2, Run(EncodedStrings.CommandClose() + "x"));
        }
    }
}
