/*
 * Carries one GUI message: an identifier, an error flag and its format arguments.
 */
namespace ALDATO.EcoSystem
{
	public class MessageToGuiEventArgs
	{
		public MessageToGuiEventArgs(bool isError, string msgIdent, params object[] args)
		{
			this.MsgIdent = msgIdent;
			this.IsError = isError;
			this.Args = args;
		}

		public string MsgIdent { get; set; }
		public bool IsError { get; set; }
		public object[] Args { get; set; }
	}
}
