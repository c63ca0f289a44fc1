/*
 * Checks that NetshUtil turns a service address into a netsh URL reservation command built from
 * its port and path, and that an address without a port, or an empty one, yields a placeholder
 * text.
 */
using Backups.Utils;
using Xunit;

namespace Backups.Tests
{
    public class NetshUtilTests
    {
        [Fact]
        public void BuildsTheUrlReservationFromPortAndPath()
        {
            Assert.Equal(@"netsh http add urlacl url=http://+:8731/PasswordsService user=DOMAIN\username",
                NetshUtil.GetNetShUrl("http://localhost:8731/PasswordsService"));
        }

        [Fact]
        public void AnAddressWithoutPortIsInvalid()
        {
            Assert.Equal("{invalid address}", NetshUtil.GetNetShUrl("http://localhost/PasswordsService"));
            Assert.Equal("{invalid address}", NetshUtil.GetNetShUrl(""));
        }
    }
}
