/*
 * Exercises Ecm's batch uploads against a TestServer in two ways. UploadDocuments takes
 * EcmBatchUploadParams items, each a document with an optional link, and gives one result per
 * item. AddinsCommonBatch takes single steps: create a batch, create a document in it, upload its
 * content, then complete or cancel the batch. The bearer test changes the static
 * OAuthenticator.Lifetime and puts it back in a finally block; otherwise every token made
 * afterwards would expire within seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xunit;

namespace NORDALIN.Tests
{
    public class AddinsCommonBatchTests
    {
        [Fact]
        public async Task UploadDocumentsGivesAResultForEachItem()
        {
            using (var server = new TestServer())
            using (Ecm ecm = server.Connect())
            {
                string file = TestServer.File("Annex.txt", "Annex text");
                var batch = new EcmBatchUploadParams();
                // The first item uploads into F2 with one catalogue entry and links the new
                // document to D1 through link type LT2.
                batch.BatchItems.Add(Tuple.Create(
                    new EcmUploadDocumentParams("F2", file) { Catalogues = "[{\"catalogue\":{\"id\":\"CT1\"},\"fieldValues\":[]}]" },
                    new EcmLinkParams("D1", "LT2", false)));
                // The cast gives Tuple.Create a type for the null link, so this item only uploads.
                // F404 is a folder the server doesn't have, so this item is expected to fail
                // without stopping the first one.
                batch.BatchItems.Add(Tuple.Create(new EcmUploadDocumentParams("F404", file), (EcmLinkParams)null));

                // Results come back in item order, one per item. The empty callback ignores the
                // progress reports.
                List<EcmBatchUploadResult> results = await ecm.UploadDocuments(batch, (done, total) => { });

                Assert.True(results[0].Succeeded);
                string id = results[0].NewDocumentId;
                EcmDocument document = await ecm.GetDocument(id);
                // 10 is the length of "Annex text". The name and extension are split from the file
                // name Annex.txt.
                Assert.Equal(("Annex", "txt", 10, "F2"), (document.Name, document.Extension, document.FileSize, document.Parent.Id));
                EcmLink link = (await ecm.GetDocumentLinks(id)).Single();
                // D1 is the link's source and the new document its target; link type LT2 shows
                // here under the name Replaces.
                Assert.Equal(("D1", id, "Replaces"), (link.Source.Id, link.Target.Id, link.LinkType.Name));
                Assert.Equal("CT1", (await ecm.GetDocumentCatalogueValues(id)).Single().Catalogue.Id);

                Assert.False(results[1].Succeeded);
                // A failed item keeps its exception instead of throwing it. The server's 403 is
                // expected with its error code and message read out into ResponseException.
                var failure = Assert.IsType<ResponseException>(results[1].Exception);
                Assert.Equal((HttpStatusCode.Forbidden, "parentNotFound", "Folder F404 does not exist"),
                    (failure.StatusCode, failure.ServerErrorCode, failure.ServerErrorMessage));
            }
        }

        [Fact]
        public async Task UploadDocumentsRenewsAnExpiredBearerToken()
        {
            // Tokens made from here on expire after 3 s instead of an hour.
            OAuth.OAuthenticator.Lifetime = TimeSpan.FromSeconds(3);
            try
            {
                using (var server = new TestServer("bearer"))
                using (var ecm = new Ecm(new EcmParams(server.Url) { AuthType = EcmAuthType.Bearer, OAuthParams = new EcmOAuthParams("word-addin") }))
                {
                    // Waiting 4.5 s outlasts the 3 s lifetime of any token made while connecting,
                    // so the upload can only succeed if a new token is obtained first.
                    await Task.Delay(TimeSpan.FromSeconds(4.5));
                    var batch = new EcmBatchUploadParams();
                    batch.BatchItems.Add(Tuple.Create(new EcmUploadDocumentParams("F2", TestServer.File("Late.txt", "late")), (EcmLinkParams)null));

                    EcmBatchUploadResult result = (await ecm.UploadDocuments(batch, (done, total) => { })).Single();

                    Assert.Null(result.Exception);
                    Assert.Equal("Late", (await ecm.GetDocument(result.NewDocumentId)).Name);
                }
            }
            finally
            {
                OAuth.OAuthenticator.Lifetime = TimeSpan.FromHours(1);
            }
        }

        [Fact]
        public async Task CancelledBatchLeavesNoDocument()
        {
            using (var server = new TestServer())
            using (Ecm ecm = server.Connect())
            {
                AddinsCommonBatch batch = ecm.AddinsCommonBatch;
                string batchId = await batch.CreateBatchAsync();
                // Item1 is later looked up as the document's id, and Item2 is what the upload step
                // takes.
                var ids = await batch.BatchCreateDocumentAsync(batchId, "Draft.txt", "Draft", "F2", null, false, false, "", null, "Secret", "[\"UK\"]");
                await batch.BatchUploadDocumentAsync(batchId, ids.Item2, TestServer.File("Draft.txt", "draft"), (done, total) => { });
                // Cancelling after the upload is expected to take back the created document as
                // well.
                await batch.CancelBatchAsync(batchId);

                // The cancelled document is gone (404) and the batch is no longer known, so
                // completing it gives 404 with an empty server error code.
                Assert.Equal(404, (await Assert.ThrowsAsync<EcmException>(() => ecm.GetDocument(ids.Item1))).StatusCode);
                var unknown = await Assert.ThrowsAsync<ResponseException>(() => batch.CompleteBatchAsync(batchId));
                Assert.Equal((HttpStatusCode.NotFound, ""), (unknown.StatusCode, unknown.ServerErrorCode));
            }
        }

        [Fact]
        public async Task CataloguesThatAreNotJsonThrowBeforeAnyRequest()
        {
            using (var server = new TestServer())
            using (Ecm ecm = server.Connect())
            {
                AddinsCommonBatch batch = ecm.AddinsCommonBatch;
                string batchId = await batch.CreateBatchAsync();

                // ThrowsAnyAsync also accepts subclasses of JsonException, such as the reader
                // exception from parsing "not json".
                await Assert.ThrowsAnyAsync<JsonException>(() =>
                    batch.BatchCreateDocumentAsync(batchId, "Bad.txt", "Bad", "F2", null, false, false, "", "not json", null, null));
                // The batch can still be completed after the throw, and F2 keeps only D1, so the
                // failed call created nothing on the server.
                await batch.CompleteBatchAsync(batchId);
                Assert.Equal(new[] { "D1" }, (await ecm.GetFolderChildren("F2")).Select(c => c.Id));
            }
        }

        [Fact]
        public async Task UploadReportsProgressUpToItsTotal()
        {
            using (var server = new TestServer())
            using (Ecm ecm = server.Connect())
            {
                AddinsCommonBatch batch = ecm.AddinsCommonBatch;
                string batchId = await batch.CreateBatchAsync();
                var ids = await batch.BatchCreateDocumentAsync(batchId, "Big.txt", "Big", "F2", null, true, false, "", null, null, null);
                string file = TestServer.File("Big.txt", new string('x', 10000));
                var reports = new List<Tuple<long, long>>();

                await batch.BatchUploadDocumentAsync(batchId, ids.Item2, file, (done, total) => reports.Add(Tuple.Create(done, total)));
                await batch.CompleteBatchAsync(batchId);

                // Reporting is expected to start at zero and end with done equal to total, with
                // more than three reports and a total above the file's 10000 bytes.
                Assert.Equal(0, reports.First().Item1);
                Assert.Equal(reports.Last().Item2, reports.Last().Item1);
                Assert.True(reports.Count > 3 && reports.Last().Item2 > 10000);
                // The downloaded content must match the 10000 characters uploaded before the batch
                // was completed.
                Assert.Equal(new string('x', 10000), File.ReadAllText(await ecm.DownloadDocument(await ecm.GetDocument(ids.Item1), Path.GetDirectoryName(file))));
            }
        }
    }
}
