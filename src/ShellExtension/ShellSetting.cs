namespace ShellExtension.Data
{
	/// <summary>
	/// One setting sent to the Finder overlay.
	/// </summary>
	public class ShellSetting
	{
		public string Name { get; set; }

		public string Value { get; set; }
	}
}
