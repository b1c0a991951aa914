/*
 * Tests Ecm's client calls against a TestServer seeded with fixed objects: detecting the auth type
 * and signing in with each scheme, and fetching each kind of object by id. Further tests cover
 * paged listing, upload, move and download with the resulting file names, and creating, releasing
 * and reverting versions. The rest cover catalogue values, renditions, links, definitions and the
 * JSON helper. Failures surface as EcmException carrying the HTTP status code, which the tests
 * compare by number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace NORDALIN.Tests
{
    public class EcmTests
    {
        [Theory]
        [InlineData("basic", EcmAuthType.Basic)]
        [InlineData("negotiate", EcmAuthType.Negotiate)]
        [InlineData("bearer", EcmAuthType.Bearer)]
        [InlineData("none", EcmAuthType.Basic)]
        public async Task GetPreferredAuthTypeReadsTheServersChallenge(string mode, EcmAuthType expected)
        {
            using (var server = new TestServer(mode))
            {
                // A server that sends no challenge ("none") is expected to fall back to Basic.
                Assert.Equal(expected, await Ecm.GetPreferredAuthType(server.Url + "/"));
            }
        }

        [Theory]
        [InlineData("basic", EcmAuthType.Basic)]
        [InlineData("bearer", EcmAuthType.Bearer)]
        [InlineData("none", EcmAuthType.Negotiate)]
        public async Task SignsInAndReads(string mode, EcmAuthType authType)
        {
            // Both basic and OAuth parameters are given so that one setup serves every case;
            // against "none", Negotiate is also expected to work.
            using (var server = new TestServer(mode))
            using (var ecm = new Ecm(new EcmParams(server.Url)
            {
                AuthType = authType,
                BasicAuthParams = new EcmBasicAuthParams("alice", "secret"),
                OAuthParams = new EcmOAuthParams("word-addin")
            }))
            {
                Assert.Equal("Projects", (await ecm.GetFolder("F1")).Name);
                // Creating a batch must also work with each kind of sign-in.
                Assert.NotNull(await ecm.AddinsCommonBatch.CreateBatchAsync());
            }
        }

        [Fact]
        public void WrongPasswordFailsWith401()
        {
            using (var server = new TestServer())
            {
                // Connect checks the password at once and throws 401 synchronously.
                Assert.Equal(401, Assert.Throws<EcmException>(() => server.Connect("wrong")).StatusCode);
            }
        }

        [Fact]
        public async Task FetchesEachKindOfObjectById()
        {
            using (var server = new TestServer())
            using (Ecm ecm = server.Connect())
            {
                EcmDocument document = await ecm.GetDocument("D1");
                // D1 starts at version 2 in folder F2.
                Assert.Equal(("Report", "txt", 2, "F2"), (document.Name, document.Extension, document.CurrentVersionNumber, document.Parent.Id));
                Assert.Equal("Reports", (await ecm.GetFolder("F2")).Name);
                Assert.Equal("Contracts", (await ecm.GetFile("C1")).Name);
                Assert.Equal("D1", (await ecm.GetAlias("A1")).Original.Id);
                Assert.Equal("Invoice record", (await ecm.GetElectronicObject("E1")).Name);
                Assert.Equal("Client", (await ecm.GetField("FD1")).Name);
                Assert.Equal("Minutes", (await ecm.GetDefinition("DF2")).Name);
                Assert.Equal("pdf", (await ecm.GetRendition("R1")).FileType);
                Assert.Equal("1", (await ecm.GetLinkType("LT1")).NumLinkBehaviour);

                Assert.Equal(404, (await Assert.ThrowsAsync<EcmException>(() => ecm.GetDocument("D404"))).StatusCode);
            }
        }

        [Fact]
        public async Task ListsPageByPageUntil416()
        {
            using (var server = new TestServer())
            using (Ecm ecm = server.Connect())
            {
                // CreateFolder is synchronous and gives the new folder's id.
                string parentId = ecm.CreateFolder("Many", "F1");
                // 105 children is five more than a page of 100, so the full listing must fetch a
                // second page and stop when the server answers 416.
                List<string> created = Enumerable.Range(0, 105).Select(i => ecm.CreateFolder($"Sub {i}", parentId)).ToList();

                Assert.Equal(created, (await ecm.GetFolderChildren(parentId)).Select(c => c.Id));
                // Positions 100 to 199 are asked for, but only the last 5 of the 105 exist, so
                // only those come back.
                Assert.Equal(created.Skip(100), (await ecm.GetFolderChildren(parentId, 100, 199)).Select(c => c.Id));
                // An empty folder gives an empty list rather than an error.
                Assert.Empty(await ecm.GetFolderChildren(created[0]));
                Assert.Equal(404, Assert.Throws<EcmException>(() => ecm.CreateFolder("Lost", "F404")).StatusCode);
            }
        }

        [Fact]
        public async Task CollectionChildrenAreTheDocumentsBelow()
        {
            using (var server = new TestServer())
            using (Ecm ecm = server.Connect())
            {
                // Only documents are listed, in the order D1, D2, D3.
                List<EcmIdAndType> documents = await ecm.GetCollectionChildren(Ecm.EcmCollectionType.Folder, "F1");

                Assert.Equal(new[] { "D1", "D2", "D3" }, documents.Select(d => d.Id));
                Assert.All(documents, d => Assert.Equal("document", d.Type));
            }
        }

        [Fact]
        public async Task UploadsMovesAndDownloadsADocument()
        {
            using (var server = new TestServer())
            using (Ecm ecm = server.Connect())
            {
                string file = TestServer.File("Minutes.txt", "Minutes of the meeting");
                // UploadDocument is synchronous and gives the new id; the name and extension come
                // from Minutes.txt.
                string id = ecm.UploadDocument(new EcmUploadDocumentParams("F2", file));
                ecm.MoveDocument(id, "C1");

                EcmDocument document = await ecm.GetDocument(id);
                // 22 is the length of "Minutes of the meeting", and the parent is C1 after the
                // move.
                Assert.Equal(("Minutes", "txt", 22, "C1"), (document.Name, document.Extension, document.FileSize, document.Parent.Id));
                string folder = Path.GetDirectoryName(file);
                string downloaded = await ecm.DownloadDocument(document, folder);
                // The download is named with the document's name, its id in parentheses and its
                // extension, inside the given folder.
                Assert.Equal(Path.Combine(folder, $"Minutes ({id}).txt"), downloaded);
                Assert.Equal("Minutes of the meeting", File.ReadAllText(downloaded));
            }
        }

        [Fact]
        public async Task CreatesReleasesAndRevertsVersions()
        {
            using (var server = new TestServer())
            using (Ecm ecm = server.Connect())
            {
                string versionId = ecm.CreateDocumentVersion("D1", "Edit");
                string file = TestServer.File("Report.txt", "Report version 3");
                // Releasing the version created with "Edit" uploads the file as its content,
                // together with a comment.
                ecm.ReleaseDocumentVersion(versionId, new EcmReleaseDocumentVersionParams(file) { VersionComment = "Third" });

                List<EcmVersion> versions = await ecm.GetDocumentVersions("D1");
                // Versions are listed newest first, and the released one is revision 3.
                Assert.Equal(new[] { 3, 2, 1 }, versions.Select(v => v.Revision));
                Assert.Equal(versionId, versions[0].Id);
                string downloaded = await ecm.DownloadDocumentVersion(versions[1], Path.GetDirectoryName(file));
                // An older version downloads as the name, then v and its revision, here "Report
                // v2.txt".
                Assert.Equal("Report v2.txt", Path.GetFileName(downloaded));
                Assert.Equal("Report version 2", File.ReadAllText(downloaded));
                Assert.Equal("Report version 3", File.ReadAllText(await ecm.DownloadDocument(await ecm.GetDocument("D1"), Path.GetDirectoryName(file))));

                ecm.CreateDocumentVersion("D1", "Mistake");
                // Revert drops the version just created, which leaves three; a second revert right
                // after it gives 409.
                ecm.RevertDocumentVersion("D1");
                Assert.Equal(3, (await ecm.GetDocumentVersions("D1")).Count);
                Assert.Equal(409, Assert.Throws<EcmException>(() => ecm.RevertDocumentVersion("D1")).StatusCode);
            }
        }

        [Fact]
        public async Task ReadsAndUpdatesCatalogueValues()
        {
            using (var server = new TestServer())
            using (Ecm ecm = server.Connect())
            {
                // Each path reads the first catalogue, its first field and that field's first
                // value.
                Assert.Equal("Acme", (await ecm.GetDocumentCatalogueValues("D1"))[0].FieldValues[0].Values[0].Value);
                Assert.Equal("Globex", (await ecm.GetFileCatalogueValues("C1"))[0].FieldValues[0].Values[0].Value);

                List<EcmCatalogueValues> values = await ecm.GetElectronicObjectCatalogueValues("E1");
                // Replaces the second field's values with one new value before they are written
                // back.
                values[0].FieldValues[1].Values = new List<EcmValue> { new EcmValue { Value = "2027" } };
                // The JSON keys ("id") must not depend on the culture: a Turkish one lowercases I to a dotless i.
                CultureInfo culture = CultureInfo.CurrentCulture;
                // Only the start of the call runs in tr-TR; the culture is restored before
                // awaiting, so the rest of the test runs in the original culture.
                CultureInfo.CurrentCulture = new CultureInfo("tr-TR");
                Task update = ecm.UpdateElectronicObjectCatalogueValues("E1", values);
                CultureInfo.CurrentCulture = culture;
                await update;

                List<EcmFieldValues> fields = (await ecm.GetElectronicObjectCatalogueValues("E1"))[0].FieldValues;
                // Only the second field changed, so the first still holds Initech.
                Assert.Equal(new[] { "Initech", "2027" }, fields.Select(f => f.Values.Single().Value));
            }
        }

        [Fact]
        public async Task ReadsRenditionsLinksLinkTypesAndDefinitions()
        {
            using (var server = new TestServer())
            using (Ecm ecm = server.Connect())
            {
                List<EcmRendition> renditions = await ecm.GetRenditions("D1");
                Assert.Equal(new[] { "R1", "R2" }, renditions.Select(r => r.Id));
                string folder = Path.GetDirectoryName(TestServer.File("x", ""));
                // A rendition downloads as its name with its id in parentheses, and its file type
                // as the extension.
                string downloaded = await ecm.DownloadRendition(renditions[0], folder);
                Assert.Equal("Report PDF (R1).pdf", Path.GetFileName(downloaded));
                Assert.Equal("%PDF-1.4 report", File.ReadAllText(downloaded));
                // A slash in a name given by the caller is replaced by an underscore, so the file
                // stays directly in the given folder.
                Assert.Equal(Path.Combine(folder, "Q1_Q2.pdf"), await ecm.DownloadRendition(renditions[0], folder, "Q1/Q2.pdf"));

                EcmLink link = (await ecm.GetDocumentLinks("D2")).Single();
                Assert.Equal(("D1", "D2", "Refers to"), (link.Source.Id, link.Target.Id, link.LinkType.Name));
                Assert.Equal(new[] { "LT1", "LT2" }, (await ecm.GetLinkTypes()).Select(t => t.Id));
                Assert.Equal(new[] { "DF1", "DF2", "DF3" }, (await ecm.GetDefinitions()).Select(d => d.Id));
                // GetDefinitions(1, 5) starts after the first definition; since there are only
                // three, it gives the last two.
                Assert.Equal(new[] { "DF2", "DF3" }, (await ecm.GetDefinitions(1, 5)).Select(d => d.Id));
            }
        }

        [Fact]
        public void SerializeJsonIntoStreamWritesTheValueAndLeavesTheStreamOpen()
        {
            using (var stream = new MemoryStream())
            {
                // Property names keep their C# casing, and the output is compact JSON in UTF-8.
                Ecm.SerializeJsonIntoStream(new EcmIdAndType { Id = "D1", Type = "document" }, stream);

                Assert.Equal("{\"Id\":\"D1\",\"Type\":\"document\"}", Encoding.UTF8.GetString(stream.ToArray()));
            }
        }
    }
}
