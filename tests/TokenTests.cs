/*
 * Tests upkeep calls on a token blob: unlock codes, clearing the error count, a static password
 * placed before the response, and syncing a host whose clock is shifted. Calls that take the blob
 * by ref write it back, so later calls see the changes made by earlier ones.
 */
using Xunit;

namespace Zenmerex.Tests
{
	public class TokenTests
	{
		private readonly AAL2Wrap wrap = new AAL2Wrap();

		[Fact]
		public void UnlockCodeForRandomNumber()
		{
			string blob = Demo.Blob(0);
			// The unlock code is six digits and changes with the number given. Empty input or
			// input with a non-digit returns null.
			Assert.Matches("^[0-9]{6}$", wrap.AAL2Unlock(ref blob, "8451236"));
			Assert.NotEqual(wrap.AAL2Unlock(ref blob, "8451236"), wrap.AAL2Unlock(ref blob, "8451237"));
			Assert.Null(wrap.AAL2Unlock(ref blob, ""));
			Assert.Null(wrap.AAL2Unlock(ref blob, "84A"));
		}

		[Fact]
		public void ResetClearsErrorCount()
		{
			string blob = Demo.Blob(0);
			wrap.AAL2VerifyPassword(ref blob, "x", "");
			wrap.AAL2VerifyPassword(ref blob, "y", "");
			Assert.Equal("2", wrap.AAL2GetTokenProperty(blob, AAL2Wrap.ERROR_COUNT));
			Assert.Equal(0, wrap.AAL2ResetTokenInfo(ref blob));
			Assert.Equal("0", wrap.AAL2GetTokenProperty(blob, AAL2Wrap.ERROR_COUNT));
		}

		[Fact]
		public void StaticPasswordGoesInFrontOfResponse()
		{
			string blob = Demo.Blob(0);
			// The two password values must match, so "1234" with "4321" is refused.
			Assert.NotEqual(0, wrap.AAL2ChangeStaticPassword(ref blob, "1234", "4321"));
			Assert.Equal(0, wrap.AAL2ChangeStaticPassword(ref blob, "1234", "1234"));
			string password = wrap.AAL2GenPassword(ref blob, "");
			// Once a static password is set, the bare response is refused and is accepted only
			// with the password in front.
			Assert.NotEqual(0, wrap.AAL2VerifyPassword(ref blob, password, ""));
			Assert.Equal(0, wrap.AAL2VerifyPassword(ref blob, "1234" + password, ""));

			// After the reset, the bare response is accepted again.
			Assert.Equal(0, wrap.AAL2ResetStaticPassword(ref blob));
			Assert.Equal(0, wrap.AAL2VerifyPassword(ref blob, password, ""));
		}

		[Fact]
		public void EncryptedStaticPasswordFromTokenResponse()
		{
			string blob = Demo.Blob(1);
			string response = wrap.AAL2GenPassword(ref blob, "5555");
			string pin = "24680", cespr = "";
			for (int i = 0; i < pin.Length; i++)
			{
				// Each PIN digit is added to the response digit at its position, cycling over six,
				// modulo 10: PIN '2' with response digit '9' gives (2+9)%10 = 1.
				cespr += (char)('0' + (pin[i] - '0' + response[i % 6] - '0') % 10);
			}
			Assert.Equal(0, wrap.AAL2ChangeEncryptedStaticPassword(ref blob, "5555", cespr));
			// The PIN then goes in front of a response to the later challenge "77".
			Assert.Equal(0, wrap.AAL2VerifyPassword(ref blob, pin + wrap.AAL2GenPassword(ref blob, "77"), "77"));
		}

		[Fact]
		public void SyncsHostWhoseClockIsOff()
		{
			string token = Demo.Blob(1), blob = token;
			AAL2Wrap host = new AAL2Wrap();
			// Only the host wrapper is shifted by GMTAdjust, so its check of the token side's
			// response fails.
			host.KParams.GMTAdjust = 7200;
			Assert.NotEqual(0, host.AAL2VerifyPassword(ref blob, wrap.AAL2GenPassword(ref token, "1"), "1"));

			string response1 = wrap.AAL2GenPassword(ref token, "1111");
			string response2 = wrap.AAL2GenPassword(ref token, "2222");
			// The two responses must be given in the order they were made, each with its own
			// challenge. Swapping them is refused.
			Assert.NotEqual(0, host.AAL2SyncTokenAndHost(ref blob, response2, "1111", response1, "2222"));
			Assert.Equal(0, host.AAL2SyncTokenAndHost(ref blob, response1, "1111", response2, "2222"));
			Assert.Equal(0, host.AAL2VerifyPassword(ref blob, wrap.AAL2GenPassword(ref token, "3"), "3"));
		}

		[Fact]
		public void SyncTokenBlobsTakeShiftOfLastUsed()
		{
			string[] blobs = { Demo.Blob(0), Demo.Blob(1), Demo.Blob(2) };
			AAL2Wrap host = new AAL2Wrap();
			// A GMTAdjust of 64 on the host is stored on the verified blob as a LAST_TIME_SHIFT of
			// "-64".
			host.KParams.GMTAdjust = 64;
			string password = wrap.AAL2GenPassword(ref blobs[1], "");
			Assert.Equal(0, host.AAL2VerifyPassword(ref blobs[1], password, ""));
			string shift = wrap.AAL2GetTokenProperty(blobs[1], AAL2Wrap.LAST_TIME_SHIFT);
			Assert.Equal("-64", shift);

			// Only blobs[1] has been used, so blobs[0] and blobs[2] take its shift, and blobs[2]
			// also takes its last-used time.
			Assert.Equal(0, wrap.AAL2SyncTokenBlob(blobs, 3));
			Assert.Equal(shift, wrap.AAL2GetTokenProperty(blobs[0], AAL2Wrap.LAST_TIME_SHIFT));
			Assert.Equal(shift, wrap.AAL2GetTokenProperty(blobs[2], AAL2Wrap.LAST_TIME_SHIFT));
			Assert.Equal(wrap.AAL2GetTokenProperty(blobs[1], AAL2Wrap.LAST_TIME_USED), wrap.AAL2GetTokenProperty(blobs[2], AAL2Wrap.LAST_TIME_USED));
		}
	}
}
