/*
 * Checks how EcmDragDropHelper decides whether a drag is usable and reads object ids from it. The
 * cases are a server drag format holding comma-separated ids, plain text with one id or document
 * URL per line, and an unsupported bitmap.
 */
using System.IO;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace NORDALIN.Tests
{
    public class EcmDragDropHelperTests
    {
        [Fact]
        public void ServerDragGivesItsIdsBeforeAnyText()
        {
            // The ids arrive as a UTF-8 stream separated by commas; the text format added next
            // must be ignored while this format is present.
            var data = new DataObject("ObjectiveObjectIds", new MemoryStream(Encoding.UTF8.GetBytes("A1,B2")));
            data.SetData(DataFormats.UnicodeText, "X9");

            Assert.True(EcmDragDropHelper.IsValidDragDropFormat(data));
            Assert.Equal(new[] { "A1", "B2" }, EcmDragDropHelper.GetIds(data));
        }

        [Fact]
        public void TextDragGivesTheIdOfEachLine()
        {
            // Mixes \r\n and \n line ends and includes an empty line, which yields no id. The id
            // is taken after the node type in each URL, and a bare line is itself the id.
            var data = new DataObject(DataFormats.Text,
                "https://ecm/#/node/document/D9/details\r\nhttps://ecm/#/node/folder/F3/\n\nC7");

            Assert.True(EcmDragDropHelper.IsValidDragDropFormat(data));
            Assert.Equal(new[] { "D9", "F3", "C7" }, EcmDragDropHelper.GetIds(data));
        }

        [Fact]
        public void UnsupportedDragIsNotValidAndGivesNoIds()
        {
            var data = new DataObject(DataFormats.Bitmap, new byte[] { 1, 2 });

            Assert.False(EcmDragDropHelper.IsValidDragDropFormat(data));
            // An unsupported drag gives an empty list rather than null or an exception.
            Assert.Empty(EcmDragDropHelper.GetIds(data));
        }
    }
}
