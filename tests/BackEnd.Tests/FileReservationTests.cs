using FenviVex.File.Reservation;
using FenviVex.Xml;
using Xunit;

namespace BackEnd.Tests {
    public class FileReservationTests {

        [Fact]
        public void FromDocument_reads_a_complete_file_document() {
            // Start opens a child element and End returns to its parent, so title and uri.ui sit
            // under page.parent and the id attribute sits on user.createdby.
            var doc = new XDoc("file").Attr("id", 42).Attr("revision", 3)
                .Elem("filename", "plan.pdf")
                .Start("page.parent").Elem("title", "Project Plan").Elem("uri.ui", "http://localhost/Project_Plan").End()
                .Start("user.createdby").Attr("id", 2).End();

            var info = FileInfo.FromDocument(doc);

            Assert.Equal(42u, info.Id);
            Assert.Equal(3, info.Revision);
            Assert.Equal("plan.pdf", info.Filename);
            Assert.Equal("Project Plan", info.PageTitle);
            Assert.Equal("http://localhost/Project_Plan", info.PageUri);
            Assert.Equal(2u, info.CreatedBy);
        }

        [Fact]
        public void FromDocument_falls_back_to_zero_and_null_for_missing_parts() {
            // An id that cannot be parsed as a number is expected to give 0, the same as an absent
            // id, and every other field takes its default.
            var info = FileInfo.FromDocument(new XDoc("file").Attr("id", "not a number"));

            Assert.Equal(0u, info.Id);
            Assert.Equal(0, info.Revision);
            Assert.Null(info.Filename);
            Assert.Null(info.PageTitle);
            Assert.Null(info.PageUri);
            Assert.Equal(0u, info.CreatedBy);
        }

        [Fact]
        public void ToDocument_wraps_each_document_under_the_named_root() {
            var docs = new[] { new XDoc("file").Attr("id", 1), new XDoc("file").Attr("id", 2) };

            var wrapped = docs.ToDocument("files");

            // The expected string pins both the order of the children and their self-closing form.
            Assert.Equal("<files><file id=\"1\" /><file id=\"2\" /></files>", wrapped.ToString());
        }
    }
}
