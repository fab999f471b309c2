/*
 * Shows the workstation's license state with activate and refresh buttons whose work the caller
 * supplies as async delegates. The constructor builds the layout once. Each UpdateLicense call
 * then rewrites the state label, its colour, the detail text and the activate caption from a
 * LicenseStatus. Both buttons run through RunActionAsync, so each is disabled while its delegate
 * runs and any exception appears in an error box.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using IPVideoTranscoder.Models;

namespace IPVideoTranscoder.UI;

internal sealed class AboutView : UserControl
{
    /// <summary>
    /// Empty until UpdateLicense is first called.
    /// </summary>
    private readonly Label _licenseState = Theme.Label("");
    private readonly Label _licenseDetail = Theme.Label("", muted: true);
    private readonly Button _activateButton = Theme.Button("Activate license", Theme.Accent);
    private readonly Button _refreshButton = Theme.Button("Refresh license");
    public AboutView(Func<Task> activate, Func<Task> refresh)
    {
        Dock = DockStyle.Fill; AutoScroll = true; BackColor = Theme.Background; Padding = new Padding(28);
        var stack = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        var title = Theme.Label("License"); title.Font = new Font("Segoe UI", 23F, FontStyle.Bold);
        stack.Controls.Add(title);
        stack.Controls.Add(Theme.Label("Activation, entitlement, and expiry for this workstation.", muted: true));
        _licenseState.Font = new Font("Segoe UI", 18F, FontStyle.Bold);
        _licenseState.Margin = new Padding(0, 28, 0, 12);
        // A height of 0 leaves the height unlimited and caps only the width, at 680 pixels.
        _licenseDetail.MaximumSize = new Size(680, 0);
        _licenseDetail.Font = new Font("Segoe UI", 13F);
        stack.Controls.Add(_licenseState); stack.Controls.Add(_licenseDetail);
        var actions = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 20, 0, 20) };
        _activateButton.Width = 220;
        _refreshButton.Width = 205;
        actions.Controls.Add(_activateButton); actions.Controls.Add(_refreshButton);
        stack.Controls.Add(actions);
        // These are async void lambdas, so the catch in RunActionAsync is what keeps a failing
        // delegate's exception off the UI thread.
        _activateButton.Click += async (_, _) => await RunActionAsync(_activateButton, activate);
        _refreshButton.Click += async (_, _) => await RunActionAsync(_refreshButton, refresh);
        stack.Controls.Add(Theme.Label("Temporary server failures use the verified offline entitlement only within its valid period.\nRevocation and genuine expiry are still enforced.", muted: true));
        stack.Controls.Add(Theme.Label("Support: support@vendor.example", muted: true));
        Controls.Add(stack);
    }

    private async Task RunActionAsync(Button button, Func<Task> action)
    {
        // Disabling first stops a second click from starting the same action while it is awaited;
        // finally re-enables the button whether the action succeeds or throws.
        button.Enabled = false;
        try { await action(); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "License", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally { button.Enabled = true; }
    }

    public void UpdateLicense(LicenseStatus status)
    {
        // An empty or whitespace DisplayText falls back to the enum name of State.
        _licenseState.Text = string.IsNullOrWhiteSpace(status.DisplayText) ? status.State.ToString() : status.DisplayText;
        // Expiry outranks state: a Licensed status past expiry still gets the danger colour, Trial
        // and Licensed otherwise get the success colour, and any other state the muted one.
        _licenseState.ForeColor = status.IsPastExpiry || status.IsHardExpired ? Theme.Danger : (status.State is LicenseState.Trial or LicenseState.Licensed ? Theme.Success : Theme.Muted);
        // Only the last six characters are shown, so ABCDEF-GHIJKL-MNOPQR becomes •••• MNOPQR,
        // while a four-character key is shown whole after the dots.
        var maskedInstalledKey = string.IsNullOrWhiteSpace(status.InstalledKey) ? "Not installed" : "•••• " + status.InstalledKey[^Math.Min(6, status.InstalledKey.Length)..];
        // When both flags are set, the hard-expiry line wins over the renew line.
        _licenseDetail.Text = $"State: {status.State}\nPlan: {status.Plan}\nInstalled key: {maskedInstalledKey}\nDays remaining: {status.DaysRemaining}\n" +
            (status.IsHardExpired ? "Activation is required to start streams." : status.IsPastExpiry ? "Expired — renew the license to restore access." : "License status is enforced by the production licensing service.");
        _activateButton.Text = status.State == LicenseState.Unregistered ? "Activate license" : "Change / renew license";
    }
}
