// Stand-in for AutoCAD's managed API, which can't be had here: only the members that the plug-in
// calls, over drawings held in memory and read from the host stand-in's plain-text drawing files.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName)
        {
            GlobalName = globalName;
        }
        public string GlobalName { get; private set; }
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public class Editor
    {
        // The command line is the host's console.
        public void WriteMessage(string message)
        {
            Console.Write(message);
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class Document
    {
        internal Document(string path)
        {
            Name = path;
            Database = new Database(File.ReadAllLines(path));
        }
        public string Name { get; private set; }
        public Database Database { get; private set; }
        public Editor Editor { get; } = new Editor();
    }

    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    public class DocumentCollectionEventArgs : EventArgs
    {
        internal DocumentCollectionEventArgs(Document document)
        {
            Document = document;
        }
        public Document Document { get; private set; }
    }

    public class DocumentCollection
    {
        internal readonly List<Document> documents = new List<Document>();
        public Document MdiActiveDocument { get; private set; }
        public event DocumentCollectionEventHandler DocumentActivated;

        // Opens the drawing unless it is open already, and makes it the active document.
        internal void Activate(string path)
        {
            path = Path.GetFullPath(path);
            MdiActiveDocument = documents.Find(d => d.Name == path);
            if (MdiActiveDocument == null)
            {
                MdiActiveDocument = new Document(path);
                documents.Add(MdiActiveDocument);
            }
            DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(MdiActiveDocument));
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; internal set; }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead, ForWrite }

    public struct ObjectId
    {
        internal DBObject target;
    }

    public abstract class DBObject
    {
        internal bool openForWrite;
        internal ObjectId Id
        {
            get { return new ObjectId { target = this }; }
        }
        public void UpgradeOpen()
        {
            openForWrite = true;
        }
        protected void CheckOpenForWrite()
        {
            if (!openForWrite)
            {
                throw new InvalidOperationException("The object is not open for write.");
            }
        }
    }

    public class Database
    {
        private readonly BlockTable blockTable = new BlockTable();
        private readonly List<BlockReference> references = new List<BlockReference>();

        // A drawing holds one line per block reference: the block name, then its attributes as
        // TAG=value, separated by '|'.
        internal Database(string[] lines)
        {
            foreach (string line in lines)
            {
                if (line.Length == 0)
                {
                    continue;
                }
                string[] parts = line.Split('|');
                BlockTableRecord btr = blockTable.records.Find(r => r.Name == parts[0]);
                if (btr == null)
                {
                    btr = new BlockTableRecord { Name = parts[0] };
                    blockTable.records.Add(btr);
                }
                BlockReference br = new BlockReference { name = parts[0] };
                for (int i = 1; i < parts.Length; i++)
                {
                    string[] attribute = parts[i].Split(new[] { '=' }, 2);
                    br.AttributeCollection.Add(new AttributeReference { Tag = attribute[0], text = attribute[1] }.Id);
                }
                btr.references.Add(br.Id);
                references.Add(br);
            }
        }
        public ObjectId BlockTableId
        {
            get { return blockTable.Id; }
        }
        public TransactionManager TransactionManager { get; } = new TransactionManager();

        internal IEnumerable<string> Lines()
        {
            foreach (BlockReference br in references)
            {
                string line = br.name;
                foreach (ObjectId id in br.AttributeCollection)
                {
                    AttributeReference attribute = (AttributeReference)id.target;
                    line += "|" + attribute.Tag + "=" + attribute.text;
                }
                yield return line;
            }
        }
    }

    public class TransactionManager
    {
        public Transaction StartTransaction()
        {
            return new Transaction();
        }
    }

    public class Transaction : IDisposable
    {
        private readonly List<DBObject> opened = new List<DBObject>();

        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            id.target.openForWrite = mode == OpenMode.ForWrite;
            opened.Add(id.target);
            return id.target;
        }
        // Changes are made in place, so committing only closes what the transaction opened.
        public void Commit()
        {
            opened.ForEach(o => o.openForWrite = false);
        }
        // Ending the transaction closes what it opened too; with changes made in place, an abort
        // has nothing to undo.
        public void Dispose()
        {
            // AutoCAD aborts a transaction that is disposed without Commit and rolls back its
            // changes; this stub commits instead, so edits made before an exception stay in the
            // drawing.
            Commit();
        }
    }

    public class BlockTable : DBObject, IEnumerable
    {
        internal readonly List<BlockTableRecord> records = new List<BlockTableRecord>();

        public IEnumerator GetEnumerator()
        {
            return records.ConvertAll(r => r.Id).GetEnumerator();
        }
    }

    public class BlockTableRecord : DBObject
    {
        internal readonly List<ObjectId> references = new List<ObjectId>();
        public string Name { get; internal set; }

        public List<ObjectId> GetBlockReferenceIds(bool directOnly, bool forceValidity)
        {
            // Both flags are ignored and the record's own list is returned, so every caller shares
            // it and can change it; AutoCAD returns a new ObjectIdCollection built for the given
            // flags.
            return references;
        }
    }

    public class BlockReference : DBObject
    {
        internal string name;
        public List<ObjectId> AttributeCollection { get; } = new List<ObjectId>();
    }

    public class AttributeReference : DBObject
    {
        internal string text;
        public string Tag { get; internal set; }
        public string TextString
        {
            get { return text; }
            set
            {
                CheckOpenForWrite();
                text = value;
            }
        }
    }
}
