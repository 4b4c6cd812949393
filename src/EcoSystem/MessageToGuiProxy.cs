using System;

namespace ALDATO.EcoSystem
{
	// MessageToGui-Proxy. Alle Controls, die Nachrichten vom Model benötigen, registrieren sich für dieses
	// Event, und müssen sich auch selbst wieder ummelden
	// Die View muss dann nur einmal die statische DoMessage-Methode aufrufen, und alle registrierten 
	// Controls erhalten diese Nachrichten
	public static class MessageToGuiProxy
	{
		public static event Action<MessageToGuiEventArgs> Message;
		/// <summary>
		/// Does nothing if no control has subscribed; handlers run synchronously on the calling
		/// thread.
		/// </summary>
		public static void DoMessage(bool isError, string msgIdent, params object[] args)
		{
			if (Message != null)
				Message(new MessageToGuiEventArgs(isError, msgIdent, args));
		}
	}
}
