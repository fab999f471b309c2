/*
 * Collects an emailed six-digit code and exchanges it for a license key through the license
 * service. On success it stores the key and closes with an OK result. An optional resend callback
 * can issue a new verification id, which replaces the one used by later verify calls. The
 * `_verifying` flag and a local busy flag keep verify and resend from overlapping, and a
 * one-second timer enforces a 60-second resend cooldown.
 */
using IPVideoTranscoder.Core;

namespace IPVideoTranscoder.UI;

internal sealed class VerificationForm : Form
{
    private readonly ILicenseService _license;
    /// <summary>
    /// Not readonly because a successful resend swaps in the newest id, so older codes stop being
    /// the ones checked.
    /// </summary>
    private string _verificationId;
    private readonly TextBox _code = new TextBox();
    private readonly Label _error = new Label();
    private readonly Button _verify;
    /// <summary>
    /// Read by the timer tick and the resend handler, so resend stays disabled while a verify call
    /// is pending.
    /// </summary>
    private bool _verifying;
    public string LicenseKey { get; private set; } = "";
    /// <summary>
    /// The remaining time is rounded up, so 59.2 seconds left shows "Resend in 60s" and the button
    /// enables only at zero. The cooldown restarts in the finally block, so even a failed resend
    /// waits another 60 seconds. An empty verification id from resend is raised as an exception, so
    /// its message lands in the error label.
    /// </summary>
    public VerificationForm(ILicenseService license, string verificationId, string email, Func<Task<Models.TrialRegistrationResult>>? resend = null)
    { _license=license; _verificationId=verificationId; Text="Verify email"; ClientSize=new Size(480,310); StartPosition=FormStartPosition.CenterParent; FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=false; MinimizeBox=false; ShowInTaskbar=false; BackColor=Theme.Panel; ForeColor=Theme.Text; Padding=new Padding(34,26,34,24); var p=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=6,BackColor=Theme.Panel}; p.RowStyles.Add(new RowStyle(SizeType.Absolute,44)); p.RowStyles.Add(new RowStyle(SizeType.Absolute,52)); p.RowStyles.Add(new RowStyle(SizeType.Absolute,48)); p.RowStyles.Add(new RowStyle(SizeType.Absolute,38)); p.RowStyles.Add(new RowStyle(SizeType.Percent,100)); p.RowStyles.Add(new RowStyle(SizeType.Absolute,38)); p.Controls.Add(new Label{Text="Confirm your email address",Dock=DockStyle.Fill,Font=new Font("Segoe UI Semibold",16),ForeColor=Theme.Text}); p.Controls.Add(new Label{Text="Email queued for "+email+"; delivery is not yet confirmed. Codes expire 10 minutes after requesting.",Dock=DockStyle.Fill,Font=new Font("Segoe UI",9.5f),ForeColor=Theme.Muted}); _code.Dock=DockStyle.Fill;_code.Font=new Font("Segoe UI Semibold",15);_code.MaxLength=6;_code.PlaceholderText="000000";_code.TextAlign=HorizontalAlignment.Center;_code.KeyPress+=(_,e)=>{if(!char.IsControl(e.KeyChar)&&!char.IsDigit(e.KeyChar))e.Handled=true;};p.Controls.Add(_code);_error.Dock=DockStyle.Fill;_error.ForeColor=Theme.Danger;p.Controls.Add(_error);_verify=Theme.Button("Verify email",Theme.Accent);_verify.Width=140;_verify.Anchor=AnchorStyles.Right;_verify.Click+=Verify_Click;p.Controls.Add(_verify);var resendButton=Theme.Button("Resend code",Theme.Accent);resendButton.Enabled=false;p.Controls.Add(resendButton);var nextResend=DateTimeOffset.UtcNow.AddSeconds(60);var timer=new System.Windows.Forms.Timer{Interval=1000};bool busy=false;timer.Tick+=(_,_)=>{var left=Math.Max(0,(int)Math.Ceiling((nextResend-DateTimeOffset.UtcNow).TotalSeconds));resendButton.Enabled=resend is not null&&!busy&&!_verifying&&left==0;resendButton.Text=left>0?$"Resend in {left}s":"Resend code";};resendButton.Click+=async(_,_)=>{if(resend is null||busy||_verifying)return;busy=true;resendButton.Enabled=false;_verify.Enabled=false;try{var next=await resend();if(IsDisposed)return;if(string.IsNullOrWhiteSpace(next.VerificationId))throw new InvalidOperationException("This email is already registered. Use your existing license key.");_verificationId=next.VerificationId;_code.Clear();_error.Text="New email queued. Use the newest code only.";}catch(Exception ex){if(!IsDisposed)_error.Text=ex.Message;}finally{nextResend=DateTimeOffset.UtcNow.AddSeconds(60);busy=false;if(!IsDisposed)_verify.Enabled=true;}};FormClosed+=(_,_)=>timer.Dispose();timer.Start();Controls.Add(p); AcceptButton=_verify;
    }
    /// <summary>
    /// Being async void, any exception thrown here would escape to the UI thread, so the body
    /// catches everything.
    /// </summary>
    private async void Verify_Click(object? sender,EventArgs e)
    {
        _verifying=true;
        _error.Text="";
        _verify.Enabled=false;
        // The form may be disposed while awaiting, so it is closed only if still alive.
        try{LicenseKey=await _license.VerifyTrialEmailAsync(_verificationId,_code.Text);if(!IsDisposed){DialogResult=DialogResult.OK;Close();}}
        catch(Exception ex){if(!IsDisposed)_error.Text=ex.Message;}
        finally{_verifying=false;if(!IsDisposed)_verify.Enabled=true;}
    }
}
/// <summary>
/// Three outcomes for closing: cancel, minimize to tray, or exit.
/// </summary>
internal enum ClosePromptChoice { Cancel, MinimizeToTray, Exit }
