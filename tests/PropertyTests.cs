/*
 * Reads token properties as strings, both one at a time and as info records, and changes them
 * through AAL2SetTokenProperty, which writes the blob back through ref.
 */
using Xunit;

namespace Zenmerex.Tests
{
	public class PropertyTests
	{
		private readonly AAL2Wrap wrap = new AAL2Wrap();

		[Fact]
		public void TokenInfoAfterVerification()
		{
			string blob = Demo.Blob(0);
			wrap.AAL2VerifyPassword(ref blob, wrap.AAL2GenPassword(ref blob, ""), "");
			// A good response followed by a wrong one leaves UseCount at 1 and ErrorCount at 1, so
			// a failed check adds only to the error count.
			wrap.AAL2VerifyPassword(ref blob, "000", "");
			AAL2Wrap.TDigipassInfo info = wrap.AAL2GetTokenInfo(blob);
			Assert.Equal("DP300", info.TokenModel);
			Assert.Equal("1", info.UseCount);
			Assert.Equal("1", info.ErrorCount);
			Assert.Equal("32", info.TimeStepUsed);
			Assert.Equal(wrap.AAL2GetTokenProperty(blob, AAL2Wrap.LAST_TIME_USED), info.LastTimeUsed);
		}

		[Fact]
		public void GetsAndSetsProperties()
		{
			string blob = Demo.Blob(1);
			Assert.Equal("DP300", wrap.AAL2GetTokenProperty(blob, AAL2Wrap.TOKEN_MODEL));
			Assert.Equal("0", wrap.AAL2GetTokenProperty(blob, AAL2Wrap.ERROR_COUNT));
			Assert.Equal("1", wrap.AAL2GetTokenProperty(blob, AAL2Wrap.PIN_ENABLED));

			// STATIC_PIN_DISABLED is stored as PIN_ENABLED "2", and the extended info shows the
			// same value.
			Assert.Equal(0, wrap.AAL2SetTokenProperty(ref blob, AAL2Wrap.PIN_ENABLED, AAL2Wrap.STATIC_PIN_DISABLED));
			Assert.Equal("2", wrap.AAL2GetTokenProperty(blob, AAL2Wrap.PIN_ENABLED));
			AAL2Wrap.TDigipassInfoEx info = wrap.AAL2GetTokenInfoEx(blob);
			Assert.Equal("2", info.PinEnable);
			Assert.Equal("DP300", info.TokenModel);
			Assert.Equal("YES", info.TimeBasedAlgo);
		}

		[Fact]
		public void RefusesReadOnlyUnknownPropertyAndBadValue()
		{
			string blob = Demo.Blob(1);
			// USE_COUNT cannot be set, and the unknown property 99 reads back as an empty string.
			Assert.NotEqual(0, wrap.AAL2SetTokenProperty(ref blob, AAL2Wrap.USE_COUNT, 5));
			Assert.Equal("Unknown or read-only token property", wrap.getLastError());
			Assert.NotEqual(0, wrap.AAL2SetTokenProperty(ref blob, 99, 1));
			Assert.Equal("", wrap.AAL2GetTokenProperty(blob, 99));
			// A value out of range (3) is refused, and the failed set leaves the blob at "1".
			Assert.NotEqual(0, wrap.AAL2SetTokenProperty(ref blob, AAL2Wrap.PIN_ENABLED, 3));
			Assert.Equal("1", wrap.AAL2GetTokenProperty(blob, AAL2Wrap.PIN_ENABLED));
		}
	}
}
