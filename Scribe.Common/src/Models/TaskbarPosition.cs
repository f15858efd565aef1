/*
 * Screen edge the taskbar sits on, with Unknown as the default value.
 */
namespace Scribe.Common.Models
{
	public enum TaskbarPosition
	{
        Unknown, Top, Bottom, Left, Right
	}
}
