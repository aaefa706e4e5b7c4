/*
 * Checks ClientFunction on the real machine: GetMAC must give one or more MAC addresses, a '|' and
 * a dotted IPv4 address, and GetMacCodeForKey must give a fixed code for fixed input.
 */
using System.Text.RegularExpressions;
using regsiter;
using Xunit;

namespace Register.Tests
{
    public class ClientFunctionTests
    {
        ClientFunction cf = new ClientFunction();

        //有几块启用的网卡时，GetMAC 把它们的 MAC 连在一起
        [Fact]
        public void GetMACGivesMacAndIPOfAnAdapter()
        {
            Assert.Matches(new Regex(@"^(([0-9A-F]{2}:){5}[0-9A-F]{2})+\|\d{1,3}(\.\d{1,3}){3}$"), cf.GetMAC());
        }

        [Fact]
        public void LicenceCodeIsSysTypeAndMd5OfSysTypeAndMac()
        {
            Assert.Equal("OA7E17B31C7916197E", cf.GetMacCodeForKey("OA", "00:11:22:33:44:55"));
        }
    }
}
