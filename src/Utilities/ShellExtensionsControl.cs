namespace Utilities
{
	/// <summary>
	/// Hands on to the platform ShellExtensionsControl.
	/// </summary>
	public static class ShellExtensionsControl
	{
		public static string GetOverlayIdentiefier()
		{
			return new Utilities.MacOS.ShellExtensionsControl().GetOverlayIdentiefier();
		}

		public static void StartOverlay()
		{
			new Utilities.MacOS.ShellExtensionsControl().StartOverlay();
		}
	}
}
