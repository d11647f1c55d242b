using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Forms;
using Ookii.Dialogs.WinForms;
using WelraVex.Troubleshooting;
using WelraVex.Utils;

namespace WelraVex.VCS.OAuth2
{
    /// <summary>
    /// Asks the user to let WelraVex into an Azure DevOps organization whose policy keeps third-party OAuth
    /// applications out. True when the user says access is granted (Retry), so the caller tries again.
    /// </summary>
    static class AzureReposOrgAccessPrompt
    {
        /// <summary>
        /// Returns true only when the user presses Retry. Cancel, closing the dialog or picking
        /// Cancel in the fallback box gives false.
        /// </summary>
        public static bool PromptForOrgAccess(string orgName)
        {
            // The same URL is shown as a link under "More information" and opened by the admin
            // command link.
            var policiesUrl = "https://dev.azure.com/" + orgName + "/_settings/organizationPolicy";
            // Falls back to a plain message box where task dialogs are not available.
            if (!TaskDialog.OSSupportsTaskDialogs)
            {
                // The fallback is logged before showing the plain message box, which offers the
                // same Retry or Cancel choice.
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ErrDlgTaskDialogNotSupported, nameof(PromptForOrgAccess));
                return MessageOrganizationApproval(orgName);
            }
            using (var dialog = new TaskDialog
            {
                EnableHyperlinks = true,
                WindowTitle = "Organization access required",
                MainInstruction = "Please grant WelraVex access to '" + orgName + "'",
                Content = "The organization '" + orgName + "' does not allow third-party applications to access it through OAuth. Please click on the appropriate option below to get access:",
                Footer = "Need help? <a href=\"action:contactsupport\">Click here</a> to contact support",
                FooterIcon = TaskDialogIcon.Information,
                ButtonStyle = TaskDialogButtonStyle.CommandLinksNoIcon,
                ExpandFooterArea = false,
                ExpandedControlText = "More information",
                ExpandedInformation = "An administrator of the organization can allow it under Organization settings -> Policies -> 'Third-party application access via OAuth': <a href=\"" + policiesUrl + "\">" + policiesUrl + "</a>\n\nIf you are not an administrator, please ask one of them to turn this policy on.",
            })
            {
                // The Cancel button is not the default, so that Enter runs the admin command link
                // below.
                dialog.Buttons.Add(new TaskDialogButton
                {
                    ButtonType = ButtonType.Cancel,
                    Default = false,
                });
                // Returning DialogResult.None tells the ButtonClicked handler to keep the dialog
                // open.
                dialog.Buttons.Add(new TaskDialogActionButton(() =>
                {
                    Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ErrDlgLink, policiesUrl);
                    Common.OpenUrl(policiesUrl);
                    return Task.FromResult(DialogResult.None);
                }, "Azure DevOps admins: Allow third-party application access", "Opens the organization's policies in a new browser window. Turn on 'Third-party application access via OAuth', then click Retry.")
                {
                    // This is the default, so Enter opens the policies page instead of closing the
                    // dialog.
                    Default = true,
                });
                dialog.Buttons.Add(new TaskDialogButton(ButtonType.Retry));
                // Setting e.Cancel works only because the operation's task is already complete, so
                // the await carries on before the handler returns.
                dialog.ButtonClicked += async (sender, e) =>
                {
                    try
                    {
                        if (e.Item is TaskDialogActionButton button)
                        {
                            // Keeps the dialog open after the browser opens, so the user can then press Retry.
                            if (await button.Operation() == DialogResult.None)
                            {
                                e.Cancel = true;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are logged and dropped so they do not leave the dialog's event
                        // handler.
                        ExceptionHandler.Log(ex, "AzureReposOrgAccessPrompt.PromptForOrgAccess.ButtonClicked");
                    }
                };
                dialog.HyperlinkClicked += (sender, e) =>
                {
                    try
                    {
                        // Only https links go to the browser. The footer's "action:" link is
                        // matched exactly, and any other href is ignored.
                        if (e.Href.StartsWith("https://"))
                        {
                            Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ErrDlgLink, e.Href);
                            Common.OpenUrl(e.Href);
                        }
                        else if (e.Href == "action:contactsupport")
                        {
                            Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ErrDlgContactSupport);
                            ContactSupportTroubleshooter.OpenWebContactForm("Azure DevOps organization access not granted");
                        }
                    }
                    catch (Exception ex)
                    {
                        ExceptionHandler.Log(ex, "AzureReposOrgAccessPrompt.PromptForOrgAccess.HyperlinkClicked");
                    }
                };
                TaskDialogButton result;
                try
                {
                    result = dialog.ShowDialog();
                }
                catch (Exception e)
                {
                    ExceptionHandler.Log(e, "AzureReposOrgAccessPrompt.PromptForOrgAccess.ShowDialog");
                    // If the task dialog fails to show, the user is still asked through the plain
                    // message box.
                    return MessageOrganizationApproval(orgName);
                }
                return result.ButtonType == ButtonType.Retry;
            }
        }

        static bool MessageOrganizationApproval(string orgName)
        {
            #pragma warning disable Telemetry002
            // Returns true only when the user picks Retry.
            return MessageBox.Show("Please grant WelraVex access to organization '" + orgName + "':\r\n\r\nAn administrator of the organization can allow it in Azure DevOps under Organization settings -> Policies by turning on 'Third-party application access via OAuth'. Then click Retry.", "Organization access required", MessageBoxButtons.RetryCancel, MessageBoxIcon.Information) == DialogResult.Retry;
            #pragma warning restore Telemetry002
        }
    }
}
