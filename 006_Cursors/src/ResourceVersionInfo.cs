namespace EQResources
{
	/// <summary>
	/// The version of the program's resources, for error reports.
	/// </summary>
	public sealed class ResourceVersionInfo
	{
		public string GetVersion()
		{
			return typeof(ResourceVersionInfo).Assembly.GetName().Version.ToString();
		}
	}
}
