using System;
using System.Linq;
using System.Windows.Forms;
using WelraVex.Extensions;

namespace WelraVex.Forms
{
    /// <summary>
    /// Follows a rating given in a toast: the user may change the rating, say more, and leave an
    /// e-mail address for a reply, then send it all to the vendor.
    /// </summary>
    internal partial class ContactForm : Form
    {
        private readonly string _prompt;
        private readonly RadioButton[] _ratings;

        private ContactForm(string prompt, int rating)
        {
            _prompt = prompt;
            InitializeComponent();
            _ratings = new[] { rdoRating1, rdoRating2, rdoRating3, rdoRating4, rdoRating5 };
            lblPrompt.Text = string.IsNullOrEmpty(prompt) ? "How would you rate WelraVex?" : prompt;
            if (rating >= 1 && rating <= _ratings.Length)
                _ratings[rating - 1].Checked = true;
            txtEmail.Text = Settings.CurrentSettings.ContactEmail ?? "";
            this.ApplyTheme();
        }

        /// <summary>
        /// The form for a rating (1 to 5, 0 for none) given in answer to the prompt.
        /// </summary>
        public static ContactForm PostRating(string prompt, int rating) => new ContactForm(prompt, rating);

        private async void btnSend_Click(object sender, EventArgs e)
        {
            try
            {
                btnSend.Enabled = false;
                var email = txtEmail.Text.Trim();
                if (email != (Settings.CurrentSettings.ContactEmail ?? ""))
                {
                    Settings.CurrentSettings.ContactEmail = email;
                    Settings.Save();
                }
                var model = new ContactFormModel(_prompt, txtMessage.Text.Trim(), Purpose.Review, nameof(PostRating))
                {
                    Rating = _ratings.Select((x, i) => x.Checked ? i + 1 : 0).Max(),
                    Email = email,
                    Action = FormAction.Send,
                };
                if (await model.Send(false))
                {
                    DialogResult = DialogResult.OK;
                    Close();
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "ContactForm.btnSend_Click");
            }
            finally
            {
                if (!IsDisposed)
                    btnSend.Enabled = true;
            }
        }
    }
}
