using System.Collections.Generic;
using Xunit;

namespace TaltaNo.Tests
{
    public class AutoStartHelperTests
    {
        [Fact]
        public void Toggle_writes_and_deletes_the_run_value()
        {
            Dictionary<string, string> result = TestSupport.RunChild("autostart-toggle", TestSupport.NewTempDir());

            Assert.Equal("False", result["Before"]);
            Assert.Equal("True", result["Enable"]);
            Assert.Equal("True", result["AfterEnable"]);
            Assert.Equal("True", result["Disable"]);
            Assert.Equal("False", result["AfterDisable"]);
        }
    }
}
