using System;
using System.IO;
using Xunit;

namespace galdalor.Tests
{
    public class GetSanpatherrorsTests : CmdletTest
    {
        [Fact]
        public void GivesTheErrorsOfEachPathWithinItsMetricEntries()
        {
            DateTime boot = DateTime.Now.AddSeconds(-double.Parse(File.ReadAllText("/proc/uptime").Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture));

            var errors = Run("Get-Sanpatherrors -SerialNumber " + Disk1Serial);

            Assert.Equal(new[] { "03000100", "03000101" }, Values(errors, "pathId"));
            Assert.Equal(new[] { "C000009D", "80000011" }, Values(errors, "NtStatus"));
            Assert.Equal(new[] { "0", "2062900" }, Values(errors, "ScsiStatus"));
            Assert.Equal(new[] { "4", "A" }, Values(errors, "SrbStatus"));
            Assert.Equal(new[] { "IO error resulted in a new path selection. Error: 0xC000009D:0x0:0x4", "IO was retried on the same path. Error: 0x80000011:0x2062900:0xA" },
                Values(errors, "Description"));
            DateTime stamp = (DateTime)Value(errors[0], "TimeStamp");
            Assert.InRange(stamp, boot.AddHours(1).AddSeconds(-5), boot.AddHours(1).AddSeconds(5));
            Assert.Empty(Errors);
        }

        [Theory]
        [InlineData("0", "IO failed with an Error: 0xC00000B5:0x0:0x9")]
        [InlineData("3", "IO was retried without affecting the number of retries. Error: 0xC00000B5:0x0:0x9")]
        [InlineData("4", "IO failed with an Error: 0xC00000B5:0x0:0x9")]
        [InlineData("5", "IO error rersulted in a failover to let reservation move 0xC00000B5:0x0:0x9")]
        [InlineData("9", "IO failed with an Error 0xC00000B5:0x0:0x9")]
        public void TheDescriptionComesFromTheAction(string action, string description)
        {
            Edit("ONTAPDSM_METRIC", "action", action);

            Assert.Equal(description, Value(Assert.Single(Run("Get-Sanpatherrors -SerialNumber " + Disk2Serial)), "Description"));
        }

        [Fact]
        public void WithoutASerialNumberItStops()
        {
            Assert.Empty(Run("Get-Sanpatherrors"));

            Assert.Contains("Invalid SerialNumber", Assert.Single(Errors));
        }
    }
}
