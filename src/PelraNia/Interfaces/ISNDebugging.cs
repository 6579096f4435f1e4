/*
 * Traces any list of values and asserts a condition with an optional message.
 */
namespace PelraNia.Interfaces
{
	public interface ISNDebugging
	{
		void Trace(params object[] args);
		void Assert(bool condition, string message = null);
	}
}
