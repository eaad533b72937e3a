/*
 * Loads an XML file, named by the first argument or else file.xml beside the program, and copies
 * it into an XDoc with Copy. It then prints the fields that FileInfo.FromDocument reads from that
 * copy, followed by the copy's child elements wrapped under a new "elements" root. Copy recurses
 * through the tree, so nested elements keep their depth in the copy.
 */
using System;
using System.IO;
using System.Xml.Linq;
using FenviVex.File.Reservation;
using FenviVex.Xml;

namespace FenviVex.File.Reservation.Example {

    // Reads a file document, prints what FileInfo.FromDocument gives, and prints the document's
    // elements wrapped by ToDocument.
    public static class Program {

        //--- Class Methods ---
        public static int Main(string[] args) {
            string path = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "file.xml");
            XElement root = XElement.Load(path);
            // Only local names are taken, here and in Copy, so namespaces on elements and
            // attributes do not reach the copy.
            XDoc fileDoc = new XDoc(root.Name.LocalName);
            Copy(root, fileDoc);

            FileInfo info = FileInfo.FromDocument(fileDoc);
            Console.WriteLine("Id: {0}", info.Id);
            Console.WriteLine("Revision: {0}", info.Revision);
            Console.WriteLine("Filename: {0}", info.Filename);
            Console.WriteLine("PageTitle: {0}", info.PageTitle);
            Console.WriteLine("PageUri: {0}", info.PageUri);
            Console.WriteLine("CreatedBy: {0}", info.CreatedBy);
            Console.WriteLine(fileDoc.Elements.ToDocument("elements"));
            return 0;
        }

        private static void Copy(XElement element, XDoc doc) {
            foreach(XAttribute attr in element.Attributes()) {
                doc.Attr(attr.Name.LocalName, attr.Value);
            }
            // Each Start is closed by End before the next node is read, so a later sibling is not
            // added inside the previous child. XCData derives from XText, so CDATA sections are
            // copied as text. Comments and processing instructions are skipped.
            foreach(XNode node in element.Nodes()) {
                if(node is XElement child) {
                    Copy(child, doc.Start(child.Name.LocalName));
                    doc.End();
                } else if(node is XText text) {
                    doc.Value(text.Value);
                }
            }
        }
    }
}
