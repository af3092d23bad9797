using System.Collections.Generic;

namespace Ixdalin.Licensing.LicenseBundleInfo
{
	/// <summary>
	/// The licence IDs of a bundle with the count each is activated for.
	/// </summary>
	public interface IBundleInfo
	{
		string ApplicationTag { get; set; }

		long GetCardinality(string id);

		IEnumerable<KeyValuePair<string, long>> GetBundleInfoList();
	}
}
