/*
 * Kind of click in a process action request; NotSet is the default.
 */
namespace Scribe.Common.Models.WebAPI.Requests
{
    public enum ProcessActionType
    {
        NotSet,
        Click,
        DoubleClick
    }
}
