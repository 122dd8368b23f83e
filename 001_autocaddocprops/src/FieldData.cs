/*
 * Loads values for drawing attributes from an XML data file in the drawing's folder and serves
 * them by lowercase key. The constructor reads the file once and fills two collections: the names
 * of blocks that may be auto-filled and a field table keyed by name. Top-level fields are keyed by
 * their lowercased name attribute, and grouped fields get the suffix _n, where n is the position
 * of their group. After that, GetAvailableBlocks, HasFieldValue and GetFieldValue answer lookups,
 * and FieldsFound tells whether there is anything to apply.
 */
using System;
using System.IO;
using System.Xml.XPath;
using System.Xml;
using System.Collections;
using System.Collections.Generic;

using Autodesk.AutoCAD.ApplicationServices;

namespace autocaddocprops
{
    class FieldData
    {
        private const string NS_PREFIX = "mirinia";
        private const string NS_URI = "http://schemas.evnerix.com/acad";

        /// <summary>
        /// Keys are always stored lowercased, so lookups must lowercase too; when a key repeats,
        /// the first value stored is kept.
        /// </summary>
        private Dictionary<string, string> fields = new Dictionary<string, string>();
        /// <summary>
        /// Block names are kept in document order, exactly as written and with no case change.
        /// </summary>
        private ArrayList availableblocks = new ArrayList();

        public FieldData(Document currdoc)
        {
            string drawingpath = Path.GetDirectoryName(currdoc.Name);
            XPathDocument xpdoc = null;
            try
            {
                // Only the first name returned for the Datasource_* pattern is read; when nothing
                // matches, xpdoc stays null.
                string[] datasourceFilenames = Directory.GetFiles(drawingpath, "Datasource_*");
                if (datasourceFilenames != null && datasourceFilenames.Length != 0)
                {
                    XmlReaderSettings settings = new XmlReaderSettings();
                    settings.DtdProcessing = DtdProcessing.Ignore;
                    // DTDs are ignored and no resolver is set, so no external entities or
                    // documents are fetched while parsing.
                    settings.XmlResolver = null;
                    settings.CloseInput = true;
                    using (XmlReader reader = XmlReader.Create(File.OpenRead(datasourceFilenames[0]), settings))
                    {
                        xpdoc = new XPathDocument(reader);
                    }
                }
            }
            catch
            {
            }
            // Any failure to list the folder or parse the file lands in the empty catch above and
            // leaves xpdoc null, so both collections stay empty.
            if (xpdoc != null)
            {
                XPathNavigator navi = xpdoc.CreateNavigator();
                XmlNamespaceManager nsmgr = new XmlNamespaceManager(navi.NameTable);
                nsmgr.AddNamespace(NS_PREFIX, NS_URI);

                // get guys we can do an autofill for
                XPathExpression expr = navi.Compile("//mirinia:availableblocks/mirinia:block");
                expr.SetContext(nsmgr);
                XPathNodeIterator iterator = navi.Select(expr);
                while (iterator.MoveNext())
                {
                    string blockname = iterator.Current.Value;
                    if (blockname != null && blockname.Length > 0)
                    {
                        availableblocks.Add(blockname);
                    }
                }

                // get guys at the top level
                expr = navi.Compile("//mirinia:globalfields/*");
                expr.SetContext(nsmgr);
                iterator = navi.Select(expr);
                while (iterator.MoveNext())
                {
                    string fieldname = iterator.Current.GetAttribute("name", "");
                    string fieldvalue = iterator.Current.Value;
                    // Fields with an empty value are not stored, so HasFieldValue is false for
                    // them and the matching attribute is left unchanged.
                    if (fieldvalue != null && fieldvalue.Length != 0)
                    {
                        fieldname = fieldname.ToLower();
                        if (!fields.ContainsKey(fieldname))
                        {
                            fields.Add(fieldname, fieldvalue);
                        }
                    }
                }
                // get 'multiple' guys one level down
                expr = navi.Compile("//mirinia:multiplefields/*");
                expr.SetContext(nsmgr);
                iterator = navi.Select(expr);
                // i counts every child of a multiplefields element, including those without
                // children, so each group keeps its position as its index; a second group whose
                // child has name Title and value X yields key title_1.
                int i = 0;
                while (iterator.MoveNext())
                {
                    XPathNavigator entry = iterator.Current;
                    if (entry.MoveToFirstChild())
                    {
                        string fieldname = entry.GetAttribute("name", "");
                        string fieldvalue = entry.Value;
                        AddToFields(fields, fieldname, fieldvalue, i);

                        // Every child of the same group gets the same index as the first child.
                        while (entry.MoveToNext())
                        {
                            fieldname = entry.GetAttribute("name", "");
                            fieldvalue = entry.Value;
                            AddToFields(fields, fieldname, fieldvalue, i);
                        }
                    }
                    i++;
                }
            }
        }
        // utility to add a field to a hash
        private void AddToFields(Dictionary<string, string> fields,
							     string fieldname,
								 string fieldvalue,
								 int idx)
        {
            // Entries with an empty name or value are skipped, and on a duplicate key the earlier
            // value stays.
            if (fieldname != null && fieldname.Length > 0 && fieldvalue != null && fieldvalue.Length > 0)
            {
                // For example, name Sheet with idx 2 gives key sheet_2.
                string key = (fieldname + "_" + idx.ToString()).ToLower();
                if (!fields.ContainsKey(key))
                {
                    fields.Add(key, fieldvalue);
                }
            }
        }
        public ArrayList GetAvailableBlocks()
        {
            return availableblocks;
        }
        public string GetFieldValue(string header)
        {
            // Does not lowercase header, so callers must pass the lowercase key; a missing key
            // returns null, because TryGetValue overwrites the empty-string default.
            string retval = "";
            fields.TryGetValue(header, out retval);
            return retval;
        }
        public bool HasFieldValue(string header)
        {
            // Lowercases the tag before the lookup so that it matches the stored keys.
            return fields.ContainsKey(header.ToLower());
        }
        public bool FieldsFound()
        {
            // True only when at least one field and at least one block name were loaded.
            return (fields != null && fields.Count != 0 && availableblocks != null && availableblocks.Count>0);
        }
    }
}
