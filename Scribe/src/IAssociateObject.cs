namespace Scribe
{
    /// <summary>
    /// The interface that each <seealso cref="Data.DocumentRenderer"/> uses to access,
    /// and make changes to the struture of the application while working.
    /// </summary>
    public interface IAssociateObject
    {
        /// <summary>
        /// The main mediating form.
        /// </summary>
        MainForm Mediator { get; set; }
    }
}
