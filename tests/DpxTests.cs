/*
 * Tests DPX import in its required order: init opens the file and returns the application names
 * and the token count, the static vector and token records are read from the open handle, and
 * close ends it. Each AAL2DPXGetToken call moves on to the next token, so the same application
 * name returns a different token on a later call.
 */
using Xunit;

namespace Zenmerex.Tests
{
	public class DpxTests
	{
		[Fact]
		public void ImportsApplicationsVectorAndTokens()
		{
			AAL2Wrap wrap = new AAL2Wrap();
			int AppCount = 0, DigipassCount = 0;
			string[] names = wrap.AAL2DPXInit(Demo.File, Demo.Key, ref AppCount, ref DigipassCount);
			// Names come back padded with spaces to 12 characters, and DigipassCount holds the
			// number of tokens.
			Assert.Equal(new[] { "LOGIN       ", "CHALLENGE   ", "SIGNATURE   " }, names);
			Assert.Equal(2, DigipassCount);

			Assert.Equal(0, wrap.AAL2DPXGetStaticVector());
			Assert.Equal("3C0A1E5F00D2A1B77E4C9D0F1A2B3C4D5E6F708192A3B4C5D6E7F8091A2B3C4D", wrap.getStaticVector());
			// The length getter counts hex characters, not bytes.
			Assert.Equal(64, wrap.getStaticVectorLen());

			// The first call reads the first token (serial ending 456), the next call reads the
			// second (457), and a third call sets return code 100, "No more tokens".
			AAL2Wrap.TDigipass first = wrap.AAL2DPXGetToken(names[1]);
			Assert.Equal("0097123456CHALLENGE   ", first.SerialNumber);
			Assert.Equal("DP300", first.Type);
			Assert.Equal("CR", first.Mode);
			Assert.Equal(248, first.DpData.Length);
			Assert.Equal("0097123457LOGIN       ", wrap.AAL2DPXGetToken("LOGIN").SerialNumber);
			wrap.AAL2DPXGetToken("LOGIN");
			Assert.Equal(100, wrap.getRetCode());

			// After close, reads on the same wrapper fail with the closed-handle message.
			Assert.Equal(0, wrap.AAL2DPXClose());
			Assert.NotEqual(0, wrap.AAL2DPXGetStaticVector());
			Assert.Equal("Invalid or closed DPX handle", wrap.getLastError());

			// Demo.Token opens its own wrapper and returns one row per application of the first
			// token, so rows[1] holds the same blob as the CHALLENGE record above.
			AAL2Wrap.TDigipass[] rows = Demo.Token();
			Assert.Equal(3, rows.Length);
			Assert.Equal("0097123456CHALLENGE   ", rows[1].SerialNumber);
			Assert.Equal("SG", rows[2].Mode);
			Assert.Equal("DP300", rows[2].Type);
			Assert.Equal(first.DpData, rows[1].DpData);
		}

		[Fact]
		public void InitWithOperatorAndAdminKeys()
		{
			AAL2Wrap wrap = new AAL2Wrap();
			int AppCount = 0, DigipassCount = 0;
			// The overload with two more key strings imports the same file with the same result.
			string[] names = wrap.AAL2DPXInit(Demo.File, Demo.Key, "operator", "admin", ref AppCount, ref DigipassCount);
			Assert.Equal(3, names.Length);
			Assert.Equal(2, DigipassCount);
			Assert.Equal("0097123456SIGNATURE   ", wrap.AAL2DPXGetToken("SIGNATURE").SerialNumber);
			Assert.Equal(0, wrap.AAL2DPXClose());
		}

		[Fact]
		public void RefusesWrongKeyUnknownApplicationAndTooFewRows()
		{
			AAL2Wrap wrap = new AAL2Wrap();
			int AppCount = 0, DigipassCount = 0;
			Assert.Null(wrap.AAL2DPXInit(Demo.File, "00", ref AppCount, ref DigipassCount));
			Assert.Equal("Wrong DPX transport key", wrap.getLastError());
			// getLastError gives the same text as getError called with the last return code.
			Assert.Equal(wrap.getLastError(), wrap.getError(wrap.getRetCode()));
			Assert.Equal("No more tokens in the DPX file", wrap.getDPXError(100));
			Assert.Null(wrap.AAL2DPXInit("missing.dpx", Demo.Key, ref AppCount, ref DigipassCount));

			wrap.AAL2DPXInit(Demo.File, Demo.Key, ref AppCount, ref DigipassCount);
			// An unknown application fails without moving to the next token, so LOGIN at the end
			// still comes from the first token.
			wrap.AAL2DPXGetToken("OTHER");
			Assert.Equal("Unknown application", wrap.getLastError());
			// Fewer rows than the three applications makes the call refuse with "Output buffer too
			// small".
			int rows = 2;
			wrap.AAL2DPXGetTokenBlobs(ref rows);
			Assert.Equal("Output buffer too small", wrap.getLastError());
			Assert.Equal("0097123456LOGIN       ", wrap.AAL2DPXGetToken("LOGIN").SerialNumber);
			wrap.AAL2DPXClose();
		}
	}
}
