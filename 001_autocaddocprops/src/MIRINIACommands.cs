/*
 * Fills block attributes of the active drawing from the data file read by FieldData. The command
 * marks the document as handled and loads the field data. Inside one transaction it picks the
 * block definitions whose names are listed as available. For each reference of those blocks it
 * replaces an attribute's text when its tag has a stored value that differs from the current text.
 */
using System;
using System.Collections;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace autocaddocprops
{
    public class MIRINIACommands
    {
        [CommandMethod("LoadFolioFields")]
        public void LoadFolioFields()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            if (db == null)
            {
                return;
            }
            MIRINIAAutoCADPlugin.SetDocumentProcessed(doc);
            // Rebuilt on every run so that edits to the data file take effect, and kept in a field
            // so that UpdateBlockTableRecord can use it.
            fd = new FieldData(doc);

            // Disposing the transaction ends it on every path; it is committed only when no
            // exception came first, and otherwise aborted.
            using (Transaction tx = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForWrite);
                // With no fields or no block names nothing is changed, but the transaction is
                // still committed.
                if (bt != null && fd.FieldsFound())
                {
                    // open interesting blocks for writing
                    ArrayList availableblocks = fd.GetAvailableBlocks();
                    ArrayList btrlist = new ArrayList();
                    foreach (ObjectId id in bt)
                    {
                        BlockTableRecord btr = (BlockTableRecord)tx.GetObject(id, OpenMode.ForWrite);
                        // ArrayList.Contains compares the strings exactly, so block names must
                        // also match in case.
                        if (availableblocks.Contains(btr.Name))
                        {
                            btrlist.Add(btr);
                        }
                    }
                    foreach (BlockTableRecord btr in btrlist)
                    {
                        UpdateBlockTableRecord(tx, btr);
                    }
                }
                tx.Commit();
            }
        }
        private void UpdateBlockTableRecord(Transaction tx, BlockTableRecord btr)
        {
            // Passing false for directOnly also returns references nested inside other blocks.
            foreach (ObjectId myblockrefid in btr.GetBlockReferenceIds(false, false))
            {
                BlockReference br = (BlockReference)tx.GetObject(myblockrefid, OpenMode.ForWrite);
                foreach (ObjectId myattribrefid in br.AttributeCollection)
                {
                    AttributeReference attribRef = (AttributeReference)tx.GetObject(myattribrefid, OpenMode.ForRead);
                    if (attribRef != null)
                    {
                        string myheader = attribRef.Tag;
                        string myvalue = attribRef.TextString;
                        // Tags match keys regardless of case: tag Title reads the global field
                        // title, and tag Title_0 reads the first group's Title.
                        if (fd.HasFieldValue(myheader))
                        {
                            string newvalue = fd.GetFieldValue(myheader.ToLower());
                            if (newvalue != null && newvalue.Length>0 && !newvalue.Equals(myvalue))
                            {
                                // Attributes are opened for read and upgraded to write only when
                                // their text actually changes, so unchanged ones are left
                                // unmodified.
                                attribRef.UpgradeOpen();
                                attribRef.TextString = newvalue;
                            }
                        }
                    }
                }
            }
        }
        private FieldData fd;
    }
}
