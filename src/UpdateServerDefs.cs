namespace Update
{
	/// <summary>
	/// Registry names the UpdateServer reads the SharedComponents update location from.
	/// </summary>
	public partial class UpdateServer
	{
		/// <summary>
		/// Sub-key, under the SharedComponents registry root, of the newest update.
		/// </summary>
		public const string VERSION_COMPLETE_SUBPATH = "\\VersionComplete";
		
		/// <summary>
		/// Value holding the folder where the update lies.
		/// </summary>
		public const string LOCATION_PATH = "LocationPath";
		
		/// <summary>
		/// Value holding the file name of the update.
		/// </summary>
		public const string FILE_NAME = "FileName";
	}
}
