using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace WelraVex.Forms
{
    /// <summary>
    /// Why a message is sent to the vendor.
    /// </summary>
    internal enum Purpose
    {
        Review,
    }

    /// <summary>
    /// What the user chose to do with the message.
    /// </summary>
    internal enum FormAction
    {
        Send,
    }

    /// <summary>
    /// A message (with a rating, for a review) for the vendor, sent as JSON to its feedback address
    /// together with the user's contact e-mail and the product version.
    /// </summary>
    internal class ContactFormModel
    {
        private static readonly HttpClient _client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public ContactFormModel(string prompt, string message, Purpose purpose, string source)
        {
            Prompt = prompt;
            Message = message;
            Purpose = purpose;
            Source = source;
        }

        /// <summary>
        /// The question the message answers.
        /// </summary>
        public string Prompt { get; }
        public string Message { get; set; }
        public Purpose Purpose { get; }
        /// <summary>
        /// Where in the product the message was written.
        /// </summary>
        public string Source { get; }
        /// <summary>
        /// 1 to 5; 0 for none.
        /// </summary>
        public int Rating { get; set; }
        public string Email { get; set; } = Settings.CurrentSettings?.ContactEmail;
        public FormAction Action { get; set; }

        /// <summary>
        /// Posts the message. False when the sending failed; unless silent, the failure is also shown
        /// to the user.
        /// </summary>
        public async Task<bool> Send(bool silent)
        {
            try
            {
                var body = JsonConvert.SerializeObject(new
                {
                    purpose = Purpose.ToString(),
                    source = Source,
                    prompt = Prompt,
                    rating = Rating,
                    message = Message,
                    email = Email,
                    version = Common.ProductVersion,
                });
                using (var response = await _client.PostAsync(Common.WebBaseUrl + "/feedback", new StringContent(body, Encoding.UTF8, "application/json")).ConfigureAwait(false))
                    response.EnsureSuccessStatusCode();
                return true;
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "ContactFormModel.Send", null, false);
                if (!silent)
                    Common.ShowErrorMessageBox("Your message could not be sent: " + ex.GetBaseException().Message);
                return false;
            }
        }
    }
}
