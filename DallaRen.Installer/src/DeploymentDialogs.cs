
/*
 * Builds the deployment dialogs: a host-key confirmation that shows host and fingerprint, and an
 * SSH credentials form. HostKey wraps the parts from HostKeyParts in a ConfirmSafe dialog with
 * trust and cancel buttons. Credentials returns the dialog together with its input controls, so
 * the caller awaits the dialog and then reads the auth method, key path, secret and sudo password
 * from those controls.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace DallaRen.Installer;

// 部署流程的对话框构造：只组装控件与文案，调用侧传入显式值并在 await 之后读取结果；
// 这里没有状态转移也没有 I/O。
internal static class DeploymentDialogs
{
    /// <summary>
    /// 主机密钥指纹验证提问的对话框零件：主机与指纹两行事实，指纹使用 LabCode 等宽样式。
    /// </summary>
    public static IReadOnlyList<DialogPart> HostKeyParts(
        Func<string, string> text, string host, string fingerprint)
    {
        InstallerParts.FactRowPart key = InstallerParts.FactRow(text("installerDeploymentFingerprint"), fingerprint);
        // Only the fingerprint value gets the monospace code style; the host fact keeps the
        // default look.
        key.Value.Style = (Style)Application.Current.Resources["LabCodeTextStyle"];
        return [InstallerDialog.Fact(text("installerHost"), host), new DialogPart(key)];
    }

    /// <summary>信任/取消配置的主机密钥验证对话框。</summary>
    public static ContentDialog HostKey(XamlRoot root, Func<string, string> text, string host, string fingerprint) =>
        InstallerDialog.Create(root, text("installerConfirmHostKey"),
            DialogKind.ConfirmSafe, HostKeyParts(text, host, fingerprint),
            text("installerTrustHostKey"), text("installerCancel"));

    internal sealed record CredentialsForm(
        ContentDialog Dialog, ComboBox Method, TextBox Key, PasswordBox Secret, PasswordBox Sudo);

    /// <summary>
    /// SSH 凭据对话框：环境名段落、认证方式、私钥路径、口令/密码与 sudo 密码；主按钮为重新连接。
    /// </summary>
    public static CredentialsForm Credentials(
        XamlRoot root, Func<string, string> text, string environment, string keyPath)
    {
        InstallerComboBox method = new();
        method.Items.Add(text("installerKeyMethod"));
        method.Items.Add(text("installerPasswordMethod"));
        // Index 0 is key auth. The visible key box and the passphrase header are set directly to
        // match it, because the handler below is attached only after this selection.
        method.SelectedIndex = 0;
        TextBox key = new() { Text = keyPath };
        PasswordBox secret = new() { Header = text("installerPassphrase") };
        PasswordBox sudo = new();
        method.SelectionChanged += (_, _) =>
        {
            // The key path box is hidden whenever password auth (index 1) is chosen.
            key.Visibility = method.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
            // 密码框的标题与读屏名称随认证方式切换
            string name = text(method.SelectedIndex == 0 ? "installerPassphrase" : "installerPassword");
            secret.Header = name;
            AutomationProperties.SetName(secret, name);
        };
        // The environment paragraph comes first, then the four fields in the same order the record
        // lists its controls.
        return new CredentialsForm(InstallerDialog.Create(root, text("installerEditorCredentials"),
            DialogKind.Confirm, [InstallerDialog.Paragraph(environment),
                InstallerDialog.Field(text("installerAuthentication"), method, null!),
                InstallerDialog.Field(text("installerPrivateKey"), key, null!),
                InstallerDialog.Field(text("installerPassphrase"), secret, null!),
                InstallerDialog.Field(text("installerSudoPassword"), sudo, null!)],
            text("installerHomeReconnect"), text("installerCancel")),
            method, key, secret, sudo);
    }
}
