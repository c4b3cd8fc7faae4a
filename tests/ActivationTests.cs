/*
 * Tests the question-and-answer blob helpers and activation-code generation on AAL2Wrap. Each call
 * returns 0 on success and leaves its output in a getter such as getQABlob or getActivationCode.
 * Blobs from the demo DPX give every test the same token data.
 */
using Xunit;

namespace Zenmerex.Tests
{
	public class ActivationTests
	{
		/// <summary>
		/// xUnit builds a new instance of the class for each Fact, so output left in this wrapper's
		/// getters is not carried from one test to the next.
		/// </summary>
		private readonly AAL2Wrap wrap = new AAL2Wrap();

		[Fact]
		public void QABlobHashDataAndKey()
		{
			Assert.Equal(0, wrap.AAL2QAGenQABlob(3, "Paris;Rex;Blue", "jdoe"));
			Assert.Matches("^[0-9A-F]{24}$", wrap.getQABlob());
			Assert.Equal(24, wrap.getQABlobSize());

			// Asking for 2 of the 3 answers gives two different indexes from 1 to 3, and those
			// indexes feed the key in the next step.
			Assert.Equal(0, wrap.AAL2GenQAHashData(wrap.getQABlob(), 2));
			string index = wrap.getQAIndexList();
			Assert.Matches("^[1-3]{2}$", index);
			Assert.NotEqual(index[0], index[1]);
			Assert.Matches("^[0-9A-F]{16}$", wrap.getQAHashData());

			Assert.Equal(0, wrap.AAL2QAGenQAKey(index, wrap.getQAHashData(), "jdoe"));
			Assert.Matches("^[0-9A-F]{32}$", wrap.getQAKey());
			// The text holds three answers separated by ';', so a count of 2 is refused with a
			// nonzero code.
			Assert.NotEqual(0, wrap.AAL2QAGenQABlob(2, "Paris;Rex;Blue", "jdoe"));
		}

		[Fact]
		public void DecryptsQABlobWithTokenResponse()
		{
			string blob = Demo.Blob(1);
			wrap.AAL2QAGenQABlob(2, "Paris;Rex", "jdoe");
			string plain = wrap.getQABlob(), response = wrap.AAL2GenPassword(ref blob, "4242"), encrypted = "";
			for (int i = 0; i < plain.Length; i++)
			{
				// Each hex digit of the plain blob is shifted by a response digit, cycling over
				// the first six, modulo 16: plain 'E' (14) with digit '5' gives (14+5)%16 = 3, so
				// '3'.
				encrypted += "0123456789ABCDEF"[("0123456789ABCDEF".IndexOf(plain[i]) + response[i % 6] - '0') % 16];
			}
			// One extra trailing character makes decryption fail, while the exact text restores
			// the plain blob into getQABlob.
			Assert.NotEqual(0, wrap.AAL2DecryptQABlob(blob, "4242", encrypted + "0"));
			Assert.Equal(0, wrap.AAL2DecryptQABlob(blob, "4242", encrypted));
			Assert.Equal(plain, wrap.getQABlob());
		}

		[Fact]
		public void ActivationCodeInBothFormats()
		{
			AAL2Wrap dpx = new AAL2Wrap();
			int AppCount = 0, DigipassCount = 0;
			dpx.AAL2DPXInit(Demo.File, Demo.Key, ref AppCount, ref DigipassCount);
			dpx.AAL2DPXGetStaticVector();
			// The vector and the token blob are both read before AAL2DPXClose, because a closed
			// handle refuses further reads.
			string vector = dpx.getStaticVector(), blob = dpx.AAL2DPXGetToken("LOGIN").DpData;
			dpx.AAL2DPXClose();

			Assert.Equal(0, wrap.AAL2GenActivationCodeEx(ref blob, vector, "0123456789ABCDEF0123456789ABCDEF", "1234", 1));
			string hex = wrap.getActivationCode();
			Assert.Matches("^[0-9A-F]{32}$", hex);
			Assert.Equal("7123456", wrap.getSerialNumber());

			Assert.Equal(0, wrap.AAL2GenActivationCodeEx(ref blob, vector, "0123456789ABCDEF0123456789ABCDEF", "1234", 0));
			string digits = wrap.getActivationCode();
			Assert.Equal(48, digits.Length);
			// Format 0 writes each byte of the hex code as three decimal digits: "7F" becomes
			// "127", so 16 bytes give 48 digits.
			for (int i = 0; i < 16; i++)
			{
				Assert.Equal(System.Convert.ToInt32(hex.Substring(2 * i, 2), 16), int.Parse(digits.Substring(3 * i, 3)));
			}

			Assert.Equal(0, wrap.AAL2GenActivationCodeEx(ref blob, vector, "0123456789ABCDEF0123456789ABCDEF", "1235", 1));
			Assert.NotEqual(hex, wrap.getActivationCode());
			// An unknown format number returns an error code that getError turns into text.
			Assert.Equal("Unsupported activation format", wrap.getError(wrap.AAL2GenActivationCodeEx(ref blob, vector, "0123456789ABCDEF0123456789ABCDEF", "1234", 2)));
		}
	}
}
