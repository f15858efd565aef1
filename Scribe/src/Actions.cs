using System.ServiceModel;
using Scribe.Data;
using System.Windows.Forms;

/// <summary>
///  Enumeration of operations that are tracked by the system.
/// </summary>
public enum Actions
{
	/// <summary>
	/// The explicit numeric values mean these can be stored or sent as integers; renumbering would
	/// change their meaning.
	/// </summary>
	OpenApp = 0,
	LoadFile = 1,
	Export = 2,
	FileExtError = 3,
	GenError = 4,
	Cancel = 5,
	Complete = 6
}
