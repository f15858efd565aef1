using System;
using System.IO;

namespace Scribe.Info
{
    /// <summary>
    /// Who this program is: the user's id, which names the user's layer on every page and marks what
    /// the group sends, and the ink extended-property ids that tag each stroke with its page and layer.
    /// </summary>
    public static class GlobalInfo
    {
        /// <summary>Extended property of a stroke holding its page index (int).</summary>
        public static readonly System.Guid StrokePageLookup = new System.Guid("6c0c4a77-9d2b-4a56-bd0e-51f1a3c0e1a1");

        /// <summary>Extended property of a stroke holding its layer's Guid (string).</summary>
        public static readonly System.Guid StrokeLayerLookup = new System.Guid("b4f2e1d0-3c5a-4e8b-9a7d-2f6e8c1b0d42");

        private static string _Guid;

        /// <summary>
        /// This user's id as a Guid string. It is kept in the user's application data, so a file saved
        /// earlier still opens with the user's own layer editable; each user running the program (two
        /// instances started with their own HOME) has a different one.
        /// </summary>
        public static string Guid
        {
            get
            {
                if (_Guid == null)
                {
                    string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Scribe");
                    string file = Path.Combine(dir, "user.id");
                    System.Guid id;
                    if (!File.Exists(file) || !System.Guid.TryParse(File.ReadAllText(file).Trim(), out id))
                    {
                        id = System.Guid.NewGuid();
                        Directory.CreateDirectory(dir);
                        File.WriteAllText(file, id.ToString());
                    }
                    _Guid = id.ToString();
                }
                return _Guid;
            }
        }
    }
}
