using System;
using System.Globalization;
using System.IO;


namespace Scribe.Avalonia.Desktop.DevTools.Diagnostics
{
	public class DiagnosticsSessionInfo
	{
		// ensure our sessions order by datetime in a file explorer
		private const string NameFormat = "'session-'yyyyMMdd-HHmmss-fff"; // ms suffix to help handle collisions
		private readonly int collision;

		public string Name { get; }
		public string Path { get; }
		public DateTime StartTime { get; }

		/// <summary>
		/// Converts <see cref="Name"/> in <see cref="NameFormat"/> to something simple and readable like startTime + Version.
		/// If <see cref="StartTime"/> was not properly parsed, returns the <see cref="Name"/>.
		/// </summary>
		public string Display
			=> StartTime != default
					? collision > 0 // collision occurred
							? $"{StartTime:yyyy-MM-dd HH:mm:ss} ({collision})" // version needed to break ties
							: $"{StartTime:yyyy-MM-dd HH:mm:ss}" // typical case
					: Name; // raw is better than nothing when we can't parse it
		
		public DiagnosticsSessionInfo(string path)
		{
			Path = path;
			Name = System.IO.Path.GetFileName(path);
			(StartTime, collision) = ParseName(Name);
		}

		private static (DateTime start, int collision) ParseName(string name)
		{
			if (DateTime.TryParseExact(name, NameFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
				return (dt, default);
			
			// Without an exact match, the text after the last dash is treated as a tie-break
			// number, e.g. "session-20240102-030405-006-2" splits into the timestamp and 2.
			var lastDash = name.LastIndexOf('-');
			// No dash, or a leading one, means nothing to split, so the default (unparsed) value
			// is returned.
			if (lastDash <= 0)
				return default;
			
			// The suffix is parsed with NumberStyles.None, so a sign, spaces or non-digits fail
			// and the raw name is shown; a suffix of 0 parses but displays no tie number.
			if (int.TryParse(name.AsSpan(lastDash + 1), NumberStyles.None, CultureInfo.InvariantCulture, out var version)
				&& DateTime.TryParseExact(name[..lastDash], NameFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
				return (dt, version);
			
			return default;
		}
	}
}
