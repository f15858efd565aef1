using System;
using System.Collections;
using System.Drawing;
using System.Runtime.Serialization;

namespace Scribe.Data
{
    /// <summary>
    /// Binds only the types that a document or a text note holds. Documents and notes come from
    /// files and from other people in the group, so the binary formatter may create no other type.
    /// </summary>
    public class DocumentBinder : SerializationBinder
    {
        private static readonly Type[] _Types = {
            typeof(PagedDocument), typeof(Page), typeof(Layer), typeof(TextBlock), typeof(DocumentMode),
            typeof(ArrayList), typeof(Guid), typeof(Bitmap), typeof(Color), typeof(Font), typeof(FontStyle),
            typeof(GraphicsUnit), typeof(Point), typeof(PointF), typeof(Rectangle) };

        public override Type BindToType(string assemblyName, string typeName)
        {
            foreach (Type t in _Types)
            {
                if (t.FullName == typeName)
                    return t;
            }
            throw new SerializationException("A document holds no " + typeName + ".");
        }
    }
}
