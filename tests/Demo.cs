using System;
using System.IO;
using Xunit;

// The stand-in keeps its DPX slots in one process: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zenmerex.Tests
{
	// stubs/demo.dpx, its transport key, and the blobs of its first token.
	internal static class Demo
	{
		public const string Key = "11223344556677889900AABBCCDDEEFF";
		public static readonly string File = Path.Combine(AppContext.BaseDirectory, "demo.dpx");

		/// <summary>
		/// Each call opens its own handle, so callers get separate copies. AppCount comes back from
		/// init and serves as the row capacity.
		/// </summary>
		public static AAL2Wrap.TDigipass[] Token()
		{
			AAL2Wrap wrap = new AAL2Wrap();
			int AppCount = 0, DigipassCount = 0;
			wrap.AAL2DPXInit(File, Key, ref AppCount, ref DigipassCount);
			AAL2Wrap.TDigipass[] blobs = wrap.AAL2DPXGetTokenBlobs(ref AppCount);
			wrap.AAL2DPXClose();
			return blobs;
		}

		public static string Blob(int appl)
		{
			// appl indexes rows in application order: 0 LOGIN, 1 CHALLENGE, 2 SIGNATURE.
			return Token()[appl].DpData;
		}
	}
}
