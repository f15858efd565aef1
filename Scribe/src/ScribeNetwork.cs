namespace Scribe
{
    /// <summary>
    /// The two meshes every part of the program talks through: the group the user has joined, and the
    /// subnet of everyone near this user who runs Scribe.
    /// </summary>
    public static class ScribeNetwork
    {
        public static readonly Group Group = new Group();
        public static readonly SubNetGroup SubNetGroup = new SubNetGroup();
    }
}
