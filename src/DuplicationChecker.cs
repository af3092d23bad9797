/*
 * Keeps one shared table from type id to the offsets already seen for it, so a later call can
 * report an offset that repeats; ClearCache resets that memory.
 */
using System.Collections;
namespace Ixdalin.Licensing.Server
{
	internal sealed class DuplicationChecker
	{
		private Hashtable cache;

		private static DuplicationChecker instance = new DuplicationChecker();

		internal static DuplicationChecker Instance
		{
			get
			{
				return DuplicationChecker.instance;
			}
		}

		private DuplicationChecker()
		{
			this.cache = new Hashtable();
		}

		internal bool IsIrregularDuplicate(LicenseType licType, string typeId, long offset)
		{
			object obj = this.cache[typeId];
			if (obj == null)
			{
				ArrayList arrayList2 = new ArrayList(1);
				arrayList2.Add(offset);
				this.cache[typeId] = arrayList2;
				return false;
			}
			bool flag;
			// Customer and project licenses never count as duplicates and record no offsets after
			// the first one.
			if (licType != LicenseType.LT_CUSTOMER)
			{
				flag = (licType == LicenseType.LT_PROJECT);
			}
			else
			{
				flag = true;
			}
			if (flag)
			{
				return false;
			}
			ArrayList arrayList = (ArrayList)obj;
			// For other types, offsets 10 then 10 under one id return false, then true.
			foreach (object item in arrayList)
			{
				long num = (long)item;
				if (num == offset)
				{
					return true;
				}
			}
			arrayList.Add(offset);
			return false;
		}

		internal void ClearCache()
		{
			if (this.cache != null)
			{
				this.cache.Clear();
			}
		}
	}
}
