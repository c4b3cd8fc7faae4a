/*
 * Checks each verify path against responses made by AAL2GenPassword on the same wrapper: a plain
 * or challenge response, signed data fields through AAL2VerifyAll and AAL2VerifySignature, and the
 * MX cell challenge. A success sets a six-digit host code and adds to USE_COUNT. A failure clears
 * the host code and adds to ERROR_COUNT.
 */
using Xunit;

namespace Zenmerex.Tests
{
	public class VerifyTests
	{
		private readonly AAL2Wrap wrap = new AAL2Wrap();

		private static string Wrong(string response)
		{
			// Adds one to the first digit, modulo 10, so the result always differs from the real
			// response: "923456" becomes "023456".
			return (char)('0' + (response[0] - '0' + 1) % 10) + response.Substring(1);
		}

		private int Count(string DpData, int Property)
		{
			// int.Parse throws on an empty string, which is what an unknown property returns.
			return int.Parse(wrap.AAL2GetTokenProperty(DpData, Property));
		}

		[Fact]
		public void VerifiesResponseAndRefusesWrongOne()
		{
			string blob = Demo.Blob(0);
			string password = wrap.AAL2GenPassword(ref blob, "");
			Assert.Matches("^[0-9]{6}$", password);
			Assert.Equal(0, wrap.AAL2VerifyPassword(ref blob, password, ""));
			Assert.Matches("^[0-9]{6}$", wrap.getHostCode());
			Assert.Equal(1, Count(blob, AAL2Wrap.USE_COUNT));

			Assert.NotEqual(0, wrap.AAL2VerifyPassword(ref blob, Wrong(password), ""));
			Assert.Equal("Response refused", wrap.getLastError());
			Assert.Equal("", wrap.getHostCode());
			Assert.Equal(1, Count(blob, AAL2Wrap.ERROR_COUNT));
			Assert.Equal(1, Count(blob, AAL2Wrap.USE_COUNT));
		}

		[Fact]
		public void VerifiesResponseToChallenge()
		{
			string blob = Demo.Blob(1);
			string challenge = wrap.AAL2GenerateChallenge(ref blob);
			Assert.Matches("^[0-9]+$", challenge);
			string password = wrap.AAL2GenPassword(ref blob, challenge);
			// One extra digit on the challenge makes the check fail.
			Assert.NotEqual(0, wrap.AAL2VerifyPassword(ref blob, password, challenge + "0"));
			Assert.Equal(0, wrap.AAL2VerifyPassword(ref blob, password, challenge));
		}

		[Fact]
		public void VerifiesSignedFields()
		{
			string blob = Demo.Blob(2);
			// The signature is made over the fields joined into one string, while AAL2VerifyAll
			// takes them as separate fields with a count of 2.
			string signature = wrap.AAL2GenPassword(ref blob, "PAY100.00");
			Assert.Equal(0, wrap.AAL2VerifyAll(ref blob, signature, new[] { "PAY", "100.00" }, 2, 0, ""));
			Assert.Matches("^[0-9]{6}$", wrap.getHostCode());
			Assert.Equal(1, Count(blob, AAL2Wrap.USE_COUNT));

			string response = wrap.AAL2GenPassword(ref blob, "");
			// With zero fields, a response to an empty challenge is checked as a plain response.
			Assert.Equal(0, wrap.AAL2VerifyAll(ref blob, response, new string[0], 0, 0, ""));
			Assert.Equal(2, Count(blob, AAL2Wrap.USE_COUNT));

			// Nine fields return 141. A field of 17 characters returns -102 with the length
			// message.
			Assert.Equal(141, wrap.AAL2VerifyAll(ref blob, signature, new string[9], 9, 0, ""));
			Assert.Equal(-102, wrap.AAL2VerifyAll(ref blob, signature, new[] { "12345678901234567" }, 1, 0, ""));
			Assert.Equal("Signed data field longer than 16 characters", wrap.getLastError());
		}

		[Fact]
		public void VerifiesSignature()
		{
			string blob = Demo.Blob(2);
			string signature = wrap.AAL2GenPassword(ref blob, "TO0012345EUR");
			Assert.Equal(0, wrap.AAL2VerifySignature(ref blob, signature, new[] { "TO0012345", "EUR" }, 2, 0));
			// Changing one field is refused and adds 1 to the error count.
			Assert.NotEqual(0, wrap.AAL2VerifySignature(ref blob, signature, new[] { "TO0012346", "EUR" }, 2, 0));
			Assert.Equal(1, Count(blob, AAL2Wrap.ERROR_COUNT));
		}

		[Fact]
		public void VerifiesMIDentityCardCells()
		{
			string blob = Demo.Blob(0);
			string challenge = wrap.AAL2MXGenerateChallenge(ref blob, 7, 5, 10, 3);
			// The challenge is three letter pairs. The first letter is among the first 5 and the
			// second among the first 10, matching the 5, 10 and 3 passed in.
			Assert.Matches("^[A-E][A-J][A-E][A-J][A-E][A-J]$", challenge);
			string password = "";
			for (int i = 0; i < challenge.Length; i += 2)
			{
				// Letters become zero-based indexes, so 'C' is 2, and each pair adds one character
				// to the password.
				password += wrap.AAL2MXGenAuthChar(ref blob, 7, challenge[i] - 'A', challenge[i + 1] - 'A');
			}
			Assert.NotEqual(0, wrap.AAL2MXVerifyPassword(ref blob, 7, challenge, Wrong(password)));
			Assert.Equal(0, wrap.AAL2MXVerifyPassword(ref blob, 7, challenge, password));
			Assert.Matches("^[0-9]{6}$", wrap.getHostCode());
			Assert.Equal(1, Count(blob, AAL2Wrap.USE_COUNT));
		}
	}
}
