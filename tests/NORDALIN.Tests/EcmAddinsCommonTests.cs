/*
 * Drives EcmAddinsCommon's calls for settings, browsing, saving, releasing and uploading against a
 * TestServer; the static Settings are shared state that each test sets before its call. Each call
 * that opens a PromptForm runs through Task.Run, so that form's modal loop runs on a pool thread.
 * Meanwhile Run and Answer poll Application.OpenForms from the test thread, fill in the boxes and
 * press OK or Cancel through form.Invoke. Results are checked by listing folder children or by
 * reading the document back through a separate Ecm.
 */
using AddinsCommon;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace NORDALIN.Tests
{
    /// <summary>
    /// Each call runs as an add-in makes it; the test answers the stand-in form it opens, as a user would.
    /// </summary>
    public class EcmAddinsCommonTests
    {
        /// <summary>
        /// When PageSaveAttachments is empty, the save form's title is expected to be the server
        /// URL followed by this path.
        /// </summary>
        private const string SavePage = "/documentUpload.html/#/dialog/uploadAttachments";

        [Fact]
        public async Task ShowSettingsStoresWhatIsOkdAndTheNextCallUsesIt()
        {
            using (var server = new TestServer("none"))
            {
                // Settings is static, so each test sets the values that its call reads.
                Settings.ServerUrl = "";
                Settings.PageSaveAttachments = "";
                var addins = new EcmAddinsCommon();

                // Cancel must leave the settings unchanged. The two texts replace the values of
                // the form's two boxes, in order.
                await Run(Task.Run(() => addins.ShowSettings()), "Word settings", false, server.Url, "http://pages/save");
                Assert.Equal("", Settings.ServerUrl);

                await Run(Task.Run(() => addins.ShowSettings()), "Word settings", true, server.Url, "http://pages/save");
                Assert.Equal((server.Url, "http://pages/save"), (Settings.ServerUrl, Settings.PageSaveAttachments));

                string file = TestServer.File("Letter.txt", "Dear Sir");
                // Once PageSaveAttachments is set, the save form is titled with that URL. OK with
                // no texts keeps the box's starting folder, F2, which gains a second child.
                await Run(Task.Run(() => addins.SaveAsync(file, "F2")), "http://pages/save", true);
                Assert.Equal(2, (await Children(server, "F2")).Count);
            }
        }

        [Fact]
        public async Task BrowseDocumentGivesTheTypedIdOrNullOnCancel()
        {
            using (var server = new TestServer("none"))
            {
                Settings.ServerUrl = server.Url;
                var addins = new EcmAddinsCommon();
                var extensions = new List<string> { "docx", "doc" };

                Task<string> browse = Task.Run(() => addins.BrowseDocumentAsync(extensions));
                // The form's message lists the extensions joined by ", ", so the shown text
                // contains "docx, doc"; the typed D1 comes back as the result.
                Assert.Contains("docx, doc", await Run(browse, "Word: open document", true, "D1"));
                Assert.Equal("D1", await browse);

                browse = Task.Run(() => addins.BrowseDocumentAsync(extensions));
                // Cancel makes OpenDocumentDialog's values null, so the id is null.
                await Run(browse, "Word: open document", false, "D1");
                Assert.Null(await browse);
            }
        }

        [Fact]
        public async Task SaveUploadsACopyIntoTheFolderTyped()
        {
            using (var server = new TestServer("none"))
            {
                Settings.ServerUrl = server.Url;
                Settings.PageSaveAttachments = "";
                var addins = new EcmAddinsCommon();
                string file = TestServer.File("Memo.txt", "Memo text");

                // The box starts with the folder passed in, shown as "|F2|", and the test types F1
                // over it, so the copy lands in F1.
                Assert.Contains("|F2|", await Run(Task.Run(() => addins.SaveAsync(file, "F2")), server.Url + SavePage, true, "F1"));

                string id = (await Children(server, "F1")).Last();
                using (var ecm = new Ecm(new EcmParams(server.Url)))
                {
                    EcmDocument document = await ecm.GetDocument(id);
                    Assert.Equal(("Memo", "txt"), (document.Name, document.Extension));
                    Assert.Equal("Memo text", File.ReadAllText(await ecm.DownloadDocument(document, Path.GetTempPath())));
                }
                // The source file must survive the save.
                Assert.True(File.Exists(file));

                // Cancelling the save form must upload nothing, which leaves F2 with its one
                // child.
                await Run(Task.Run(() => addins.SaveAsync(file, "F2")), server.Url + SavePage, false);
                Assert.Single(await Children(server, "F2"));
            }
        }

        [Fact]
        public async Task SaveAndReleaseWithNoServerShowTheirFailureMessages()
        {
            // An empty ServerUrl makes both calls fail and show Ui's messages. Those forms have no
            // Cancel button, so they are answered with OK.
            Settings.ServerUrl = "";
            var addins = new EcmAddinsCommon();

            Assert.Contains("could not be saved", await Run(Task.Run(() => addins.SaveAsync(TestServer.File("a.txt", "a"))), "Save", true));
            Assert.Contains("could not be shown", await Run(Task.Run(() => addins.ReleaseAsync("V2")), "Release", true));
        }

        [Fact]
        public async Task ReleaseNamesTheVersion()
        {
            using (var server = new TestServer("none"))
            {
                Settings.ServerUrl = server.Url;

                // The title carries the application name Word, and ReleaseDialog's message names
                // the version, V2.
                Assert.Contains("V2", await Run(Task.Run(() => new EcmAddinsCommon().ReleaseAsync("V2")), "Word: release", true));
            }
        }

        [Fact]
        public async Task UploadCreatesTheDocumentOrPassesTheServersErrorOn()
        {
            using (var server = new TestServer("none"))
            {
                Settings.ServerUrl = server.Url;
                var addins = new EcmAddinsCommon();
                var reports = new List<long[]>();
                // FilePath and FileName differ on purpose: the size is read from the file's
                // content and the extension from FileName.
                var data = new UploadData
                {
                    FilePath = TestServer.File("upload.tmp", "Budget figures"),
                    FileName = "Budget.xlsx",
                    Name = "Budget 2027",
                    ParentId = "F2",
                    Catalogues = "[{\"catalogue\":{\"id\":\"CT1\"},\"fieldValues\":[]}]",
                    Progress = (done, total) => reports.Add(new[] { done, total })
                };

                await addins.UploadAsync(data);

                string id = (await Children(server, "F2")).Last();
                using (var ecm = new Ecm(new EcmParams(server.Url)))
                {
                    EcmDocument document = await ecm.GetDocument(id);
                    // 14 is the length of "Budget figures"; xlsx comes from FileName, not from the
                    // .tmp path.
                    Assert.Equal(("Budget 2027", "xlsx", 14), (document.Name, document.Extension, document.FileSize));
                    Assert.Equal("CT1", (await ecm.GetDocumentCatalogueValues(id)).Single().Catalogue.Id);
                }
                // The last report has done equal to total, both the file's 14 bytes.
                Assert.Equal(new[] { 14L, 14L }, reports.Last());

                data.ParentId = "F404";
                // A missing folder surfaces here as HttpRequestException, not as the EcmException
                // that Ecm's own calls give.
                await Assert.ThrowsAsync<HttpRequestException>(() => addins.UploadAsync(data));
            }
        }

        private static async Task<List<string>> Children(TestServer server, string folderId)
        {
            // A fresh Ecm with no sign-in parameters, which these "none" servers accept.
            using (var ecm = new Ecm(new EcmParams(server.Url)))
            {
                return (await ecm.GetFolderChildren(folderId)).Select(c => c.Id).ToList();
            }
        }

        /// <summary>
        /// Answers the form that the call, running on its own thread, opens, and waits for the call to end.
        /// </summary>
        private static async Task<string> Run(Task call, string title, bool ok, params string[] texts)
        {
            // Answer blocks this thread while it polls, which is why the call must already be
            // running on another thread.
            string shown = Answer(title, ok, texts);
            // A call that hangs fails the test after 30 s instead of hanging it; the second await
            // then rethrows any exception from the call.
            Assert.True(await Task.WhenAny(call, Task.Delay(TimeSpan.FromSeconds(30))) == call, "the call did not end");
            await call;
            return shown;
        }

        /// <summary>
        /// Waits for the form with that title, gives what it shows ("|"-separated), types the texts into
        /// its boxes and clicks OK or Cancel.
        /// </summary>
        private static string Answer(string title, bool ok, params string[] texts)
        {
            // 300 polls at 100 ms give up after about 30 s.
            for (int i = 0; i < 300; i++)
            {
                // ToArray takes a snapshot, because the form's thread can change OpenForms during
                // the search; the Visible check skips a form not yet shown.
                Form form = Application.OpenForms.Cast<Form>().ToArray().FirstOrDefault(f => f.Text == title && f.Visible);
                if (form != null)
                {
                    // Invoke runs the reads, the typing and the click on the thread that owns the
                    // form, as WinForms controls require.
                    return (string)form.Invoke(new Func<string>(() =>
                    {
                        // Joins every control's text (message, field labels, box values, button
                        // captions) between bars, so a test can look for a whole value such as
                        // "|F2|".
                        string shown = "|" + string.Join("|", form.Controls.Cast<Control>().Select(c => c.Text)) + "|";
                        TextBox[] boxes = form.Controls.OfType<TextBox>().ToArray();
                        // Texts fill the text boxes in the order they were added, and fewer texts
                        // leave the rest at their starting values. The click sets a DialogResult
                        // that ends ShowDialog; asking for Cancel on a form built without one
                        // would fail on a null CancelButton.
                        for (int j = 0; j < texts.Length; j++)
                        {
                            boxes[j].Text = texts[j];
                        }
                        (ok ? form.AcceptButton : form.CancelButton).PerformClick();
                        return shown;
                    }));
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException($"No form titled {title}");
        }
    }
}
