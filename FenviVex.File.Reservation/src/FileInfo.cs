/*
 * Builds a file record from an XML file document by reading the id and revision attributes, the
 * filename, the parent page's title and UI URI, and the creator's id. The private constructor
 * leaves FromDocument as the only way to create one.
 */
using FenviVex.Dream;
using FenviVex.Xml;

namespace FenviVex.File.Reservation {
    public class FileInfo {

        //--- Methods ---
        public static FileInfo FromDocument(XDoc fileDoc) {
            return new FileInfo {
                Id = fileDoc["@id"].AsUInt ?? 0,
                Revision = fileDoc["@revision"].AsInt ?? 0,
                Filename = fileDoc["filename"].AsText,
                PageTitle = fileDoc["page.parent/title"].AsText,
                PageUri = fileDoc["page.parent/uri.ui"].AsText,
                CreatedBy = fileDoc["user.createdby/@id"].AsUInt ?? 0,
            };
        }

        //--- Fields ---
        public uint Id;
        public int Revision;
        public string Filename;
        public string PageTitle;
        public string PageUri;
        public uint CreatedBy;

        //--- Constructors ---
        private FileInfo() { }
    }
}
