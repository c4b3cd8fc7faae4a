using System;

namespace Zenmerex.Example
{
	// Imports the first token of a DPX file, makes the response that the token would give,
	// verifies it and prints what came back. Arguments: the DPX file and its transport key.
	public class Program
	{
		public static int Main(string[] args)
		{
			AAL2Wrap wrap = new AAL2Wrap();
			int AppCount = 0, DigipassCount = 0;
			// A null result means the file or key was refused, and getLastError then holds the
			// reason.
			string[] names = wrap.AAL2DPXInit(args[0], args[1], ref AppCount, ref DigipassCount);
			if ( names == null )
			{
				Console.WriteLine(wrap.getLastError());
				return 1;
			}
			AAL2Wrap.TDigipass token = wrap.AAL2DPXGetToken(names[0]);
			// The token copy stays usable after the DPX handle is closed; only the handle is
			// released here.
			wrap.AAL2DPXClose();

			string password = wrap.AAL2GenPassword(ref token.DpData, "");
			int result = wrap.AAL2VerifyPassword(ref token.DpData, password, "");
			Console.WriteLine("Serial number: " + token.SerialNumber);
			Console.WriteLine("Response:      " + password);
			Console.WriteLine("Result:        " + result + " (" + wrap.getLastError() + ")");
			Console.WriteLine("Host code:     " + wrap.getHostCode());
			Console.WriteLine("Use count:     " + wrap.AAL2GetTokenProperty(token.DpData, AAL2Wrap.USE_COUNT));
			// The verify result becomes the exit code, so 0 means the response was accepted.
			return result;
		}
	}
}
