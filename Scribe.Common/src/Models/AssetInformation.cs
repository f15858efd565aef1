using System.Collections.Generic;
using System.Threading.Tasks;

namespace Scribe.Common.Models
{
	/// <summary>
	/// Information about an asset for analytics events
	/// </summary>
	/// <remarks>
	/// Construction is synchronous; pending asset information, when given, is used
	/// once it has completed successfully with a value.
	/// </remarks>
	public class AssetInformation
	{
		/// <summary>
		/// Keys used in the info maps; Create fills only id, name and type.
		/// </summary>
		public const string IDKey = "id";
		public const string NameKey = "name";
		public const string PageKey = "page";
		public const string SheetKey = "sheet";
		public const string SlideKey = "slide";
		public const string TypeKey = "type";
		/// <summary>
		/// May be null; Current returns it whenever pending is absent, faulted, canceled,
		/// unfinished or yields null.
		/// </summary>
		private readonly Dictionary<string, string> fallback;
		private readonly Task<Dictionary<string, string>> pending;

		/// <summary>Synchronous known asset information</summary>
		public Dictionary<string, string> Current =>
			pending is { IsCompletedSuccessfully: true, Result: {} result }
				? result
				: fallback;

		/// <summary>Initialize asset information with known and/or pending values</summary>
		public AssetInformation
			( Dictionary<string, string> fallback
			, Task<Dictionary<string, string>> pending = null )
		{
			this.fallback = fallback;
			this.pending = pending;
		}

		/// <summary>Create an event's asset info object only if it has a useful value</summary>
		public static Dictionary<string, string> Create(string id, string name, string type)
		{
			Dictionary<string, string> info = new();
			// Null and empty strings are both skipped, so only non-empty values become keys.
			if (id is {Length: > 0})
				info[IDKey] = id;
			if (name is {Length: > 0})
				info[NameKey] = name;
			if (type is {Length: > 0})
				info[TypeKey] = type;

			// Returns null rather than an empty map, so callers get null when id, name and type
			// are all null or empty.
			return info.Count > 0 ? info : null;
		}
	}
}
