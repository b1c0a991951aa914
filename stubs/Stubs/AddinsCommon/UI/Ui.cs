// Stand-in for the add-ins' common library (namespace AddinsCommon.UI): its messages, and the one plain
// WinForms form that stands in for every page of the library (the real pages need a browser).
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AddinsCommon.UI
{
    /// <summary>
    /// The add-ins' messages.
    /// </summary>
    public class Ui
    {
        public Task ShowFailedToSaveDocumentAsync()
        {
            PromptForm.Ask("Save", "The document could not be saved.", false);
            return Task.CompletedTask;
        }

        public Task ShowFailedToReleaseDialogAsync()
        {
            PromptForm.Ask("Release", "The release dialog could not be shown.", false);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// A modal form with a title, a message, labelled text boxes, OK and, when asked for, Cancel.
    /// </summary>
    internal class PromptForm : Form
    {
        private readonly List<TextBox> _boxes = new List<TextBox>();

        private PromptForm(string title, string message, bool canCancel, string[] fields)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(new Label { Text = message, Left = 10, Top = 10, Width = 400, Height = 40 });
            int y = 55;
            for (int i = 0; i < fields.Length; i += 2)
            {
                Controls.Add(new Label { Text = fields[i], Left = 10, Top = y, Width = 400 });
                var box = new TextBox { Text = fields[i + 1], Left = 10, Top = y + 22, Width = 400 };
                _boxes.Add(box);
                Controls.Add(box);
                y += 55;
            }
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 250, Top = y, Width = 75 };
            Controls.Add(ok);
            AcceptButton = ok;
            if (canCancel)
            {
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 335, Top = y, Width = 75 };
                Controls.Add(cancel);
                CancelButton = cancel;
            }
            ClientSize = new Size(420, y + 35);
        }

        /// <summary>
        /// Shows the form modally; fields are label and starting value pairs. Gives the boxes' texts on OK,
        /// null otherwise.
        /// </summary>
        public static string[] Ask(string title, string message, bool canCancel, params string[] fields)
        {
            // The modal loop installs a WinForms context on the calling thread; it is put back afterwards, so
            // that the caller's awaits don't wait for a message loop that the thread doesn't run.
            SynchronizationContext context = SynchronizationContext.Current;
            using (var form = new PromptForm(title, message, canCancel, fields))
            {
                try
                {
                    return form.ShowDialog() == DialogResult.OK ? form._boxes.Select(b => b.Text).ToArray() : null;
                }
                finally
                {
                    SynchronizationContext.SetSynchronizationContext(context);
                }
            }
        }
    }
}
