/*
 * A fixed-size dialog that passes a typed license key to an ILicenseService for activation and can
 * fetch and copy a system signature from the same service. The key box's Text, prompts and dashes
 * included, is exactly what ActivateAsync receives. Success sets DialogResult to OK and closes the
 * form, so the caller can tell activation apart from cancellation. A false result or an exception
 * only shows a warning and leaves the dialog open for another try.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using IPVideoTranscoder.Core;

namespace IPVideoTranscoder.UI;

internal sealed class ActivationForm : Form
{
    private readonly ILicenseService _license;
    private readonly MaskedTextBox _key = new();
    private readonly TextBox _signature = new();

    public ActivationForm(ILicenseService license)
    {
        _license = license;
        // Falls back to the icon associated with the executable when Branding finds neither an
        // icon file nor the embedded resource.
        Text = "Activate License"; Size = new Size(620, 410); Icon = Branding.LoadIcon() ?? Icon.ExtractAssociatedIcon(Application.ExecutablePath); ShowIcon = true;
        StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
        BackColor = Theme.Background; ForeColor = Theme.Text;
        // The rows take the fixed heights below in order, and the final percent row absorbs any
        // leftover height.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(28), RowCount = 8, BackColor = Theme.Background };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 45));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.Controls.Add(new Label{Text="Activate IP Video Transcoder Pro",Font=new Font("Segoe UI Semibold",17F),AutoSize=true,ForeColor=Theme.Text});
        layout.Controls.Add(Theme.Label("Enter your 18-character key in XXXXXX-XXXXXX-XXXXXX format.", muted: true));
        // '>' upper-cases what follows and each 'A' takes one letter or digit, so only 18
        // alphanumerics fit around the two fixed dashes.
        _key.Dock=DockStyle.Fill;_key.Mask=">AAAAAA-AAAAAA-AAAAAA";_key.PromptChar='_';_key.AsciiOnly=true;
        // IncludePromptAndLiterals makes Text carry the dashes and any unfilled '_' prompts, so a
        // partial entry arrives as ABC___-______-______ and ActivateAsync must judge completeness.
        _key.TextMaskFormat=MaskFormat.IncludePromptAndLiterals;_key.Font=new Font("Cascadia Mono",12F);
        _key.BackColor=Theme.Panel2;_key.ForeColor=Theme.Text;
        layout.Controls.Add(_key);
        var activate = Theme.Button("Activate existing license", Theme.Accent); activate.Width = 190; activate.Click += Activate_Click; layout.Controls.Add(activate);
        layout.Controls.Add(Theme.Label("System signature (share this identifier with licensing support when requested)", muted: true));
        _signature.Dock=DockStyle.Top;_signature.ReadOnly=true;_signature.BackColor=Theme.Panel2;_signature.ForeColor=Theme.Text;
        _signature.Font=new Font("Cascadia Mono",10F);
        layout.Controls.Add(_signature);
        var signatureActions=new FlowLayoutPanel{Dock=DockStyle.Top,FlowDirection=FlowDirection.LeftToRight,BackColor=Theme.Background,Margin=Padding.Empty};
        var generate=Theme.Button("Generate system signature");generate.AutoSize=true;
        // Each click asks the service again and overwrites the box, which is read-only so the
        // value can be copied but not edited.
        generate.Click+=async(_,_)=>_signature.Text=await _license.GetSystemSignatureAsync();
        var copy=Theme.Button("Copy");copy.AutoSize=true;
        // Does nothing until a signature has been generated.
        copy.Click+=(_,_)=>{if(string.IsNullOrWhiteSpace(_signature.Text)) return;
            if(!UiClipboard.TrySetText(_signature.Text)) MessageBox.Show("Could not copy to the clipboard.","Copy",MessageBoxButtons.OK,MessageBoxIcon.Warning);};
        signatureActions.Controls.Add(generate);signatureActions.Controls.Add(copy);
        layout.Controls.Add(signatureActions);
        // Pressing Enter anywhere in the dialog triggers activation.
        Controls.Add(layout); AcceptButton = activate;
    }
    /// <summary>
    /// async void is forced by the event signature, so every exception must be caught here.
    /// </summary>
    private async void Activate_Click(object? sender, EventArgs e)
    {
        // The button stays disabled across the await, so repeated clicks cannot start overlapping
        // activations.
        if(sender is Button button)button.Enabled=false;
        try
        {
            // A false result is reported as an invalid key, while a thrown exception shows its own
            // message instead.
            if(await _license.ActivateAsync(_key.Text)){MessageBox.Show("License activated successfully.");DialogResult=DialogResult.OK;Close();}
            else MessageBox.Show("Enter a valid 18-character license key.","Activation",MessageBoxButtons.OK,MessageBoxIcon.Warning);
        }
        catch(Exception ex){MessageBox.Show(ex.Message,"Activation",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
        finally{if(sender is Button btn&&!IsDisposed)btn.Enabled=true;}
    }
}
