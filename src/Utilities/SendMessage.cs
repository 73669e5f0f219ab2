namespace Utilities
{
	public static class SendMessage
	{
		/// <summary>
		/// Set by the client: whether messages go to the Finder overlay at all.
		/// </summary>
		public static bool CanSendMessage = true;
	}
}
