using System;
using System.Threading;
using System.Threading.Tasks;

namespace PelraNia.Interfaces
{
	/// <summary>
	/// A websocket to the server that reports its text messages
	/// </summary>
	public interface ISNWebSocket
	{
		IObservable<string> ObserveMessages();
		Task Start(CancellationToken token);
	}
}
