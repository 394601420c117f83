// Stand-in for the maker's CMCCommon library (common definitions); only what the Update library calls.
namespace CMCCommon
{
	public static class CMCCommonDefs
	{
		/// <summary>
		/// The SharedComponents key path under HKEY_LOCAL_MACHINE.
		/// </summary>
		public static string GetSharedComponentsRegistryRoot()
		{
			return "SOFTWARE\\SharedComponents";
		}
	}
}
