/*
 * Table tests for DeviceScanner.TryValidateIpRange and DeviceIdentityHelper's UID checks, each
 * case pairing an input with the exact message or result expected.
 */
using Xunit;
using ZalbeTra;

namespace FennodexTests
{
    public class RuleTests
    {
        [Theory]
        [InlineData("", "10.0.0.9", "请输入起始IP")]
        [InlineData("10.0.0.1", "  ", "请输入结束IP")]
        [InlineData("10.0.0.256", "10.0.0.9", "起始IP格式不正确，请输入例如 192.168.10.1")]
        [InlineData("10.0.0.1", "10.0.0", "结束IP格式不正确，请输入例如 192.168.10.254")]
        [InlineData("10.0.0.1", "10.0.0.a", "结束IP格式不正确，请输入例如 192.168.10.254")]
        [InlineData("10.0.0.9", "10.0.0.1", "结束IP不能小于起始IP")]
        [InlineData("10.0.0.0", "10.1.0.0", "IP范围过大，共65537个IP，最多支持65536个IP，请缩小扫描范围")]
        public void TryValidateIpRange_RejectsWithMessage(string start, string end, string error)
        {
            Assert.False(DeviceScanner.TryValidateIpRange(start, end, out _, out _, out _, out var message));
            Assert.Equal(error, message);
        }

        [Fact]
        public void TryValidateIpRange_TrimsAndNormalises_UpTo65536()
        {
            // Spaces and leading zeros are accepted and removed from the normalised addresses; .1
            // to .20 inclusive counts 20.
            Assert.True(DeviceScanner.TryValidateIpRange(" 010.000.0.1 ", "10.0.0.020", out var start, out var end, out var total, out _));
            Assert.Equal(("10.0.0.1", "10.0.0.20", 20UL), (start, end, total));
            Assert.True(DeviceScanner.TryValidateIpRange("10.0.0.0", "10.0.255.255", out _, out _, out total, out _));
            Assert.Equal(65536UL, total);
        }

        /// <summary>
        /// Separators are stripped and letters upper-cased. The refused cases are 15 or 33 digits,
        /// a non-hex character, all zeros, all Fs and null.
        /// </summary>
        [Theory]
        [InlineData(" 3a:5f-0c1d 2e4b6789 ", "3A5F0C1D2E4B6789")]
        [InlineData("0123456789abcdef0123456789ABCDEF", "0123456789ABCDEF0123456789ABCDEF")]
        [InlineData("3A5F0C1D2E4B678", "")]
        [InlineData("0123456789ABCDEF0123456789ABCDEF0", "")]
        [InlineData("3A5F0C1D2E4B678G", "")]
        [InlineData("00000000-00000000", "")]
        [InlineData("ffffffffffffffff", "")]
        [InlineData(null, "")]
        public void TryExtractValidUid_AcceptsOnly16To32HexDigits(string text, string uid)
        {
            Assert.Equal(uid.Length > 0, DeviceIdentityHelper.TryExtractValidUid(text, out var extracted));
            Assert.Equal(uid, extracted);
        }

        /// <summary>
        /// Zeros or Fs mixed with separators, blank text and null count as empty; mixed digits and
        /// other text do not.
        /// </summary>
        [Theory]
        [InlineData(null, true)]
        [InlineData("  ", true)]
        [InlineData("00:00-00 00", true)]
        [InlineData("FFff-FFFF", true)]
        [InlineData("0F0F0F0F0F0F0F0F", false)]
        [InlineData("unknown", false)]
        public void IsEmptyUid_OnlyForBlankZerosOrFs(string text, bool empty)
        {
            Assert.Equal(empty, DeviceIdentityHelper.IsEmptyUid(text));
        }
    }
}
