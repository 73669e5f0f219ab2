namespace Utilities.Interfaces
{
	/// <summary>
	/// Raised when one of the client's drives is unmounted.
	/// </summary>
	public delegate void unmountEventHandler(object sender, UnmountEventArgs e);
}
