/*
 * Sends trace and assert calls made through ISNDebugging on to GGDebug, with a single shared
 * instance exposed as Shared.
 */
using PelraNia.Interfaces;
using System.Diagnostics;

namespace PelraNia
{
	public class SNDebugging : ISNDebugging
	{
		public static readonly ISNDebugging Shared = new SNDebugging();

		public void Trace(params object[] args)
		{
			TORVITRO.GGDebug.TraceSkipFrames(1, args);
		}

		public void Assert(bool condition, string message = null)
		{
			TORVITRO.GGDebug.Assert(condition, message);
		}
	}
}
