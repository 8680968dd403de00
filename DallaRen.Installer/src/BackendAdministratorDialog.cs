/*
 * Collects backend administrator credentials for an environment. The coordinator is first asked
 * whether authorization is possible. If no administrator exists, an empty JSON object is returned
 * without prompting; otherwise a confirm dialog built by Create asks for a username and password
 * and returns them as JSON. Unavailability and cancellation are both raised as
 * CoordinatorException.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;

namespace DallaRen.Installer;

internal static class BackendAdministratorDialog
{
    /// <summary>
    /// The primary button is enabled only when the trimmed username and the password are both
    /// non-empty; for example, a username of "  " keeps it disabled.
    /// </summary>
    public static (ContentDialog Dialog, TextBox Username, PasswordBox Password) Create(
        Microsoft.UI.Xaml.XamlRoot root, Func<string, string> text)
    {
        var username = new TextBox();
        var password = new PasswordBox();
        var dialog = InstallerDialog.Create(root,
            text("installerAuthorizationTitle"), DialogKind.Confirm,
            [
                InstallerDialog.Paragraph(text("installerAuthorizationRequired")),
                InstallerDialog.Field(text("installerAuthorizationUsername"), username),
                InstallerDialog.Field(text("installerAuthorizationPassword"), password),
            ],
            text("installerAuthorizationContinue"), text("installerCancel"));
        // Both fields start empty and the handlers run only on edits, so the dialog starts with
        // the primary button off.
        dialog.IsPrimaryButtonEnabled = false;
        username.TextChanged += (_, _) => dialog.IsPrimaryButtonEnabled =
            username.Text.Trim().Length > 0 && password.Password.Length > 0;
        password.PasswordChanged += (_, _) => dialog.IsPrimaryButtonEnabled =
            username.Text.Trim().Length > 0 && password.Password.Length > 0;
        return (dialog, username, password);
    }

    public static async Task<System.Text.Json.JsonElement> Collect(
        ICoordinatorClient coordinator, System.Text.Json.JsonElement target,
        string environmentId, object credentials, Microsoft.UI.Xaml.XamlRoot root,
        Func<string, string> text, string action = "")
    {
        // The action argument is sent as administratorAction and defaults to an empty string.
        var status = await coordinator.CallAsync("InspectAuthorization", new
        {
            target,
            environmentId,
            credentials,
            administratorAction = action,
        });
        if (!OwnershipPresentation.IsAuthorizationAvailable(status, environmentId))
            throw new CoordinatorException("BACKEND_AUTHORIZATION_UNAVAILABLE");
        if (MaintenancePresentation.Text(status, "administrator") == "absent")
            return System.Text.Json.JsonSerializer.SerializeToElement(new { });
        var (dialog, username, password) = Create(root, text);
        try
        {
            // Every result other than Primary, including closing the dialog, counts as
            // cancellation.
            if (await DialogGate.ShowAsync(dialog) != ContentDialogResult.Primary)
                throw new CoordinatorException("AUTHORIZATION_CANCELLED");
            // Only the username is trimmed; the password is sent as typed.
            return System.Text.Json.JsonSerializer.SerializeToElement(new
            {
                username = username.Text.Trim(),
                password = password.Password,
            });
        }
        finally
        {
            // The fields are cleared after serialization or on a throw; the returned element
            // already holds its own copy of the values.
            password.Password = "";
            username.Text = "";
        }
    }
}
