/*
 * Packs a PagedDocument and its ink into two byte arrays, and writes or reads that pair as XML.
 * The document constructor binary-serializes the document and saves the ink overlay separately.
 * CreateWorkSpace reverses this: it deserializes through DocumentBinder, applies the caller's
 * layer and sharing flags, and then passes the ink bytes to the new WorkSpace. Save and Load
 * round-trip the arrays through XmlSerializer, which relies on the public parameterless
 * constructor and the settable properties.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Serialization;
using System.Windows.Forms;

namespace Scribe.Data
{
    [Serializable]
    public class ScribeFile
    {
        private byte[] _DocumentData;
        private byte[] _InkData;

        public ScribeFile()
        {
        }

        public ScribeFile(byte[] DocData, byte[] InkData)
        {
            this._DocumentData = DocData;
            this._InkData = InkData;
        }

        public ScribeFile(PagedDocument document)
        {
            MemoryStream ms = new MemoryStream();
            BinaryFormatter f = new BinaryFormatter();
            f.Serialize(ms, document);
            // ToArray below still returns the buffer after a MemoryStream is closed.
            ms.Close();

            // Without an overlay, _InkData stays null and is passed as null to
            // AfterDeSerialization.
            if (document.InkOverlay != null)
                _InkData = document.InkOverlay.Ink.Save();

            _DocumentData = ms.ToArray();
        }

        public byte[] DocumentData
        {
            get { return _DocumentData; }
            set { _DocumentData = value; }
        }

        public byte[] InkData
        {
            get { return _InkData; }
            set { _InkData = value; }
        }

        public WorkSpace CreateWorkSpace(MainForm mediator, bool renderAllDocLayers, bool isShared)
        {
            MemoryStream memStream = new MemoryStream(_DocumentData);
            BinaryFormatter formatter = new BinaryFormatter();
            formatter.Binder = new DocumentBinder();

            PagedDocument doc = formatter.Deserialize(memStream) as PagedDocument;
            doc.RenderAllLayers = renderAllDocLayers;
            doc.Shared = isShared;

            WorkSpace ws = new WorkSpace(doc.Name, mediator, doc);
            ws.AfterDeSerialization(_InkData);
            return ws;
        }

        public void Save(Stream stream)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(ScribeFile));
            TextWriter writer = new StreamWriter(stream);
            serializer.Serialize(writer, this);
            // Closing the writer also closes the caller's stream.
            writer.Close();
        }

        public static ScribeFile Load(Stream stream)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(ScribeFile));
            TextReader reader = new StreamReader(stream);
            ScribeFile file = serializer.Deserialize(reader) as ScribeFile;
            // Closing the reader also closes the caller's stream.
            reader.Close();
            return file;
        }
    }
}
