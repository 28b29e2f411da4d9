using Xunit;

namespace galdalor.Tests
{
    public class UtilityTests
    {
        [Fact]
        public void InstanceNameOfAnMpioDiskIsWqlEscapedWithLowerCaseIdAndSuffix()
        {
            // Expected: backslashes doubled for WQL, tokens recased, instance part lowercased,
            // "_0" appended.
            Assert.Equal(@"MPIO\\Disk&Ven_GALDALOR&Prod_LUN_C-MODE&Rev_8200\\1&7f6ac24&0&36303936_0",
                Utility.GetInstanceNamefromDevice(@"MPIO\DISK&VEN_GALDALOR&PROD_LUN_C-MODE&REV_8200\1&7F6AC24&0&36303936"));
        }
    }
}
