using Xunit;

namespace galdalor.Tests
{
    public class ChangingCmdletTests : CmdletTest
    {
        [Fact]
        public void SetSanpathDisablesAndEnablesAPath()
        {
            Run("Set-Sanpath -Disk Disk1 -Path 03000101 -State disable -Force");
            // Only the second of Disk1's four paths turns Disabled, so the listing puts 03000101
            // second and the change touched no other path.
            Assert.Equal(new[] { "Enabled", "Disabled", "Enabled", "Enabled" }, Values(Run("Get-Sanpath -Disks Disk1"), "AdminState"));

            Run("Set-Sanpath -Disk Disk1 -Path 03000101 -State enable -Force");
            Assert.Equal(new[] { "Enabled", "Enabled", "Enabled", "Enabled" }, Values(Run("Get-Sanpath -Disks Disk1"), "AdminState"));
            Assert.Empty(Errors);
        }

        [Fact]
        public void SetSanpathActiveMakesTheOtherActivePathPassive()
        {
            // The other path, active before the call, must turn Passive, because DsmDriver's
            // SetActive moves every other path in PathState 1 to 2 before setting the chosen one.
            Run("Set-Sanpath -Disk Disk2 -Path 02000200 -State active -Force");

            Assert.Equal(new[] { "Passive", "Active" }, Values(Run("Get-Sanpath -Disks Disk2"), "OperationalState"));
        }

        [Fact]
        public void SetSanpathWeightSetsThePathsWeight()
        {
            // DsmDriver writes the weight into the DSM_Paths entry whose DsmPathId equals the
            // path's PathId, so only the third of Disk1's four weights reads 7.
            Run("Set-Sanpath -Disk Disk1 -Path 03010100 -Weight 7 -Force");

            Assert.Equal(new[] { "0", "0", "7", "0" }, Values(Run("Get-Sanpath -Disks Disk1"), "Weight"));
            Assert.Empty(Errors);
        }

        [Fact]
        public void SetSandiskSetsThePolicyOfOneDiskWithOnePrimaryPathForFailover()
        {
            Run("Set-Sandisk -Disks Disk1 -Lbpolicy FO -Force");

            Assert.Equal(new[] { "FO", "FO" }, Values(Run("Get-Sandisk"), "LBPolicy"));
            // Read joins with spaces the PrimaryPath values inside the DSM_QueryLBPolicy instance
            // that has Disk1's InstanceName, nested properties included, so 1 0 0 0 means only the
            // first of four path entries is primary.
            Assert.Equal("1 0 0 0", Read("DSM_QueryLBPolicy", "PrimaryPath", Has("InstanceName", @"MPIO\Disk&Ven_GALDALOR&Prod_LUN_C-Mode&Rev_8200\1&7f6ac24&0&36303936_0")));
            Assert.Empty(Errors);
        }

        [Fact]
        public void SetSandiskWithoutDisksSetsThePolicyOfAll()
        {
            Run("Set-Sandisk -Lbpolicy RRwS -Force");

            Assert.Equal(new[] { "RRwS", "RRwS" }, Values(Run("Get-Sandisk"), "LBPolicy"));
            Assert.Empty(Errors);
        }

        [Fact]
        public void ClearSanstatsClearsTheCountersOfOneDiskOrOfAll()
        {
            Run("Clear-Sanstats -Disks Disk2");
            // Disk1's reads (1200, 1100, 7, 5) must survive, since ClearCounters zeroes only the
            // paths of the LUN instance it is invoked on.
            Assert.Equal(new[] { "0", "0" }, Values(Run("Get-Sanstats -Disks Disk2"), "NumberReads"));
            Assert.Equal(new[] { "1200", "1100", "7", "5" }, Values(Run("Get-Sanstats -Disks Disk1"), "NumberReads"));

            Run("Clear-Sanstats");
            Assert.Equal(new[] { "0", "0", "0", "0" }, Values(Run("Get-Sanstats -Disks Disk1"), "NumberReads"));
            Assert.Equal(new[] { "0", "0", "0", "0" }, Values(Run("Get-Sanstats -Disks Disk1"), "MaxBytesWritten"));
            Assert.Empty(Errors);
        }

        [Fact]
        public void UpdateTpgUpdatesTheTargetPortGroupsOfTheDisk()
        {
            Run("Update-TPG -Disks Disk1 -Force");

            Assert.Contains("Updating Target Portal Group for Disk1", Verbose);
            Assert.Empty(Errors);
        }

        [Fact]
        public void SetOntapdsmparamsSetsMpioCountersAndDriverParameters()
        {
            Run("Set-Ontapdsmparams -RetryCount 9 -PathVerifyEnabled 1");
            Run("Set-Ontapdsmparams -InquiryTimeout 11 -EventLogLevel 3 -DefaultLoadBalancePolicy dlqd");

            var parameters = Assert.Single(Run("Get-Ontapdsmparams"));
            Assert.Equal(9u, Value(parameters, "RetryCount"));
            Assert.Equal(1u, Value(parameters, "PathVerifyEnabled"));
            Assert.Equal(11u, Value(parameters, "InquiryTimeout"));
            Assert.Equal(3u, Value(parameters, "EventLogLevel"));
            Assert.Equal("DLQD", Value(parameters, "DefaultLoadBalancePolicy"));
            // Read joins RetryCount over every MPIO_DSM_COUNTERS instance in file order, so one
            // holds 3 and the next now 9.
            Assert.Equal("3 9", Read("MPIO_DSM_COUNTERS", "RetryCount"));
        }

        [Theory]
        [InlineData("Set-Sanpath -Disk Disk1 -Path 03010100 -Weight 300 -Force", "Invalide Weight. Please enter weight value between 0-255")]
        [InlineData("Set-Sanpath -Disk Disk1 -Path 02000100 -State disable -Force", "Specified Path not found.")]
        [InlineData("Set-Ontapdsmparams -PathVerifyEnabled 2 -RetryCount 9", "PathVerifyEnabled value not valid need to be 0 or 1")]
        [InlineData("Set-Ontapdsmparams -InquiryTimeout 11 -EventLogLevel 4", "EventLogLevel value not valid [0-3]")]
        [InlineData("Set-Ontapdsmparams -InquiryTimeout 11 -iSCSILeastPreferred 2", "iSCSILeastPreferred value not valid [0-1]")]
        [InlineData("Set-Ontapdsmparams -DefaultLoadBalancePolicy unk -InquiryTimeout 11", "DefaultLoadBalancePolicy value not valid")]
        public void InvalidValuesAreRefusedAndChangeNothing(string command, string error)
        {
            // The Set-Ontapdsmparams cases pair a bad value with a valid one, such as -RetryCount
            // 9 or -InquiryTimeout 11, so the unchanged 6 and 2 below show the whole command wrote
            // nothing.
            Run(command);

            Assert.Contains(Errors, e => e.Contains(error));
            var paths = Run("Get-Sanpath -Disks Disk1");
            Assert.Equal(new[] { "0", "0", "0", "0" }, Values(paths, "Weight"));
            Assert.All(paths, p => Assert.Equal("Enabled", Value(p, "AdminState")));
            var parameters = Assert.Single(Run("Get-Ontapdsmparams"));
            Assert.Equal(6u, Value(parameters, "RetryCount"));
            Assert.Equal(2u, Value(parameters, "InquiryTimeout"));
            Assert.Equal(1u, Value(parameters, "EventLogLevel"));
            Assert.Equal("Auto", Value(parameters, "DefaultLoadBalancePolicy"));
        }

        [Theory]
        [InlineData("Set-Sanpath -Disk Disk1 -Path 03000101 -State disable")]
        [InlineData("Set-Sandisk -Disks Disk1 -Lbpolicy FO")]
        [InlineData("Update-TPG -Disks Disk1")]
        public void ChangesAskForConfirmationWithoutForce(string command)
        {
            // The runspace has no interactive host, so the confirmation fails with PowerShell's
            // error about a command that prompts the user, and comparing the whole file text shows
            // nothing was written.
            string before = System.IO.File.ReadAllText(Repository);

            Run(command);

            Assert.Contains(Errors, e => e.Contains("prompts the user"));
            Assert.Equal(before, System.IO.File.ReadAllText(Repository));
        }
    }
}
