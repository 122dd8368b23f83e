/*
 * Makes AutoCAD run the LoadFolioFields command: once when the extension loads, and again whenever
 * a document that is not yet recorded becomes active. The command records its document through
 * SetDocumentProcessed, which stops later activations of that document from queuing the command
 * again.
 */
using System;
using System.Diagnostics;
using System.Collections;
using System.Runtime.InteropServices;

using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace autocaddocprops
{
    public class MIRINIAAutoCADPlugin : IExtensionApplication
    {
        /// <summary>
        /// Shared across all instances; documents are only ever added to it, never removed.
        /// </summary>
        private static ArrayList activateddocs = new ArrayList();

        [DllImport("accore.dll", EntryPoint="ads_queueexpr", CharSet=CharSet.Auto, CallingConvention=CallingConvention.Cdecl)]
        private static extern int ads_queueexpr(string strExpr);
        void IExtensionApplication.Initialize()
        {
            // Queues an AutoLISP expression that runs the command when AutoCAD is next ready for
            // input, rather than calling the command directly.
            ads_queueexpr("(command\"LoadFolioFields\")");
            Application.DocumentManager.DocumentActivated += new DocumentCollectionEventHandler(DocumentActivatedHandler);
        }
        public static void SetDocumentProcessed(Document doc)
        {
            if (activateddocs != null && !activateddocs.Contains(doc))
            {
                activateddocs.Add(doc);
            }
        }
        private void DocumentActivatedHandler( object sender, DocumentCollectionEventArgs e )
        {
            Document doc = e.Document;
            if (doc != null && !activateddocs.Contains(doc))
            {
                ads_queueexpr("(command\"LoadFolioFields\")");
            }
        }
        void IExtensionApplication.Terminate()
        {
        }

        /// <summary>
        /// Calls are compiled out unless TRACE is defined.
        /// </summary>
        [Conditional("TRACE")]
        public static void Trace(string msg)
        {
            Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n" + msg);
        }
    }
}
