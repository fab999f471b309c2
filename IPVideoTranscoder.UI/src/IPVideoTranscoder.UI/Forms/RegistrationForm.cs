/*
 * Hosts a borderless, fixed-size activation dialog with three full-size pages stacked inside one
 * viewport panel: benefits, trial registration and license-key activation. Benefits and
 * registration slide horizontally against each other, driven by a timer that moves both panels
 * each tick. Jumps to the activation page, or from it back to benefits, happen instantly by
 * toggling visibility and stopping any slide. Trial registration validates the form, asks the
 * license service to register, runs a verification dialog and then activates the returned key,
 * while the activation page sends a typed key straight to the same service. Success sets
 * DialogResult to OK and closes; Escape or a close button sets Cancel.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Globalization;
using IPVideoTranscoder.Core;
using IPVideoTranscoder.Logging;
using IPVideoTranscoder.Utilities;

namespace IPVideoTranscoder.UI;

/// <summary>
/// All three pages share the license service passed in, which is called for registration,
/// activation and the system signature and is also handed to the verification dialog.
/// </summary>
internal sealed class RegistrationForm : Form
{
    /// <summary>
    /// Targets of the Terms and Privacy Policy links built by BuildLegalLinks and opened through
    /// the shell by WebLink.
    /// </summary>
    private const string PrivacyUrl = "https://www.videovendor.example/privacy-policy";
    private const string TermsUrl = "https://www.videovendor.example/terms-of-service";
    private readonly ILicenseService _license;
    /// <summary>
    /// Container for all three pages; its width is the unit that every page offset and slide step
    /// is measured in.
    /// </summary>
    private readonly Panel _viewport = new();
    private readonly Panel _benefitsPage = new();
    private readonly Panel _registrationPage = new();
    private readonly Panel _activationPage = new();
    /// <summary>
    /// Holds the key typed on the activation page; the mask set in BuildActivationPage shapes what
    /// its Text returns.
    /// </summary>
    private readonly MaskedTextBox _licenseKey = new();
    /// <summary>
    /// Read-only; it is filled only by the signature button, so the user can copy the value from
    /// it.
    /// </summary>
    private readonly TextBox _systemSignature = new();
    /// <summary>
    /// Created through the static Input factory so each registration field gets the same look.
    /// </summary>
    private readonly TextBox _name = Input();
    private readonly TextBox _company = Input();
    private readonly TextBox _email = Input();
    private readonly TextBox _mobile = Input();
    /// <summary>
    /// The selected country drives the flag and dial-code labels beside it through UpdateCountry.
    /// </summary>
    private readonly ComboBox _country = new();
    private readonly Label _flag = new();
    private readonly Label _dialCode = new();
    /// <summary>
    /// Shows either the first failing input check or the message of an exception thrown during
    /// registration.
    /// </summary>
    private readonly Label _validation = new();
    /// <summary>
    /// Each 12 ms tick moves the sliding pages one step; the timer is disposed when the form
    /// closes.
    /// </summary>
    private readonly System.Windows.Forms.Timer _transitionTimer = new() { Interval = 12 };
    /// <summary>
    /// +1 slides benefits to the left to reveal registration, and -1 slides them back.
    /// </summary>
    private int _transitionDirection;
    /// <summary>
    /// True while a slide runs; it blocks a second slide and stops the resize handler from
    /// repositioning pages mid-animation.
    /// </summary>
    private bool _transitioning;

    public RegistrationForm(ILicenseService license)
    {
        _license = license;
        Text = "Activate IP Video Transcoder Pro";
        ClientSize = new Size(1040, 680);
        // Pinning the minimum and maximum to the same size keeps the dialog fixed, which the
        // hard-coded page coordinates rely on.
        MinimumSize = ClientSize;
        MaximumSize = ClientSize;
        StartPosition = FormStartPosition.CenterParent;
        // With no system title bar, each page adds its own close button.
        FormBorderStyle = FormBorderStyle.None;
        BackColor = Color.FromArgb(228, 232, 241);
        ForeColor = Theme.Text;
        ShowInTaskbar = false;
        // KeyPreview lets the form see Escape even when a text box or button has focus.
        KeyPreview = true;
        Padding = new Padding(1);
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); } };

        // The one-pixel padding on the form and on this shell leaves thin coloured borders around
        // the white viewport.
        var shell = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(207, 214, 228), Padding = new Padding(1) };
        _viewport.Dock = DockStyle.Fill;
        _viewport.BackColor = Color.White;
        shell.Controls.Add(_viewport);
        Controls.Add(shell);

        // Pages are built before they are added and positioned; ConfigureCountrySelector runs
        // inside BuildRegistrationPage and picks a default country there.
        BuildBenefitsPage();
        BuildRegistrationPage();
        BuildActivationPage();
        // Added in this order so benefits ends up on top of the z-order; benefits starts in view
        // at offset 0 while the other two wait one viewport width to the right.
        _viewport.Controls.Add(_activationPage);
        _viewport.Controls.Add(_registrationPage);
        _viewport.Controls.Add(_benefitsPage);
        _benefitsPage.Bounds = _viewport.ClientRectangle;
        _registrationPage.Bounds = new Rectangle(_viewport.Width, 0, _viewport.Width, _viewport.Height);
        _activationPage.Bounds = new Rectangle(_viewport.Width, 0, _viewport.Width, _viewport.Height);
        // Realigns pages after a size change. Whichever of benefits or registration sits at left 0
        // stays there, the other is parked one width away, and activation is parked to the right.
        // With a 1000-pixel viewport during registration, benefits goes to -1000 and registration
        // to 0.
        _viewport.Resize += (_, _) =>
        {
            if (_transitioning) return;
            var registering = _registrationPage.Left == 0;
            _benefitsPage.Bounds = new Rectangle(registering ? -_viewport.Width : 0, 0, _viewport.Width, _viewport.Height);
            _registrationPage.Bounds = new Rectangle(registering ? 0 : _viewport.Width, 0, _viewport.Width, _viewport.Height);
            _activationPage.Bounds = new Rectangle(_viewport.Width, 0, _viewport.Width, _viewport.Height);
        };
        _transitionTimer.Tick += TransitionTimer_Tick;
        AcceptButton = null!;
    }

    /// <summary>
    /// The slide timer is not a child control, so it is disposed here explicitly when the form
    /// closes.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e) { _transitionTimer.Dispose(); base.OnFormClosed(e); }

    /// <summary>
    /// Lays out the benefits page with absolute coordinates, which hold only because the form size
    /// is fixed.
    /// </summary>
    private void BuildBenefitsPage()
    {
        _benefitsPage.BackColor = Color.White;
        _benefitsPage.Controls.Add(new Label { Text = "IP Video Transcoder Pro", AutoSize = true, Font = new Font("Segoe UI Semibold", 16), ForeColor = Color.FromArgb(19, 28, 48), Location = new Point(58, 34) });
        _benefitsPage.Controls.Add(new Label { Text = "Professional multi-channel live video processing for Windows", AutoSize = true, Font = new Font("Segoe UI", 9.5f), ForeColor = Color.FromArgb(100, 109, 128), Location = new Point(58, 68) });
        _benefitsPage.Controls.Add(new PictureBox
        {
            Image = Branding.LoadLogo(Color.White),
            SizeMode = PictureBoxSizeMode.Zoom,
            Bounds = new Rectangle(460, 8, 160, 106),
            BackColor = Color.White
        });
        _benefitsPage.Controls.Add(new Label { Text = "Everything you need for reliable live delivery", AutoSize = true, Font = new Font("Segoe UI Semibold", 17), ForeColor = Color.FromArgb(19, 28, 48), Location = new Point(64, 158) });
        // Six fixed 61-pixel rows (366 pixels) fit inside the 370-pixel panel; each Benefit row
        // docks to fill its cell, in the order added.
        var benefits = new TableLayoutPanel { Bounds = new Rectangle(62, 208, 520, 370), RowCount = 6, BackColor = Color.White, Padding = Padding.Empty };
        for (var i = 0; i < 6; i++) benefits.RowStyles.Add(new RowStyle(SizeType.Absolute, 61));
        benefits.Controls.Add(Benefit("Run 100+ simultaneous channels", "Efficient async process management with per-channel monitoring."));
        benefits.Controls.Add(Benefit("Every professional transport", "RTSP, RTMP, UDP, SRT, HLS, RIST, NDI and WebRTC workflows."));
        benefits.Controls.Add(Benefit("Hardware-accelerated encoding", "NVIDIA NVENC, Intel Quick Sync, AMD AMF and D3D11VA support."));
        benefits.Controls.Add(Benefit("Broadcast-ready reliability", "Automatic reconnect, startup recovery and real-time health information."));
        benefits.Controls.Add(Benefit("Full codec flexibility", "H.264, H.265, AV1, MPEG-2, AAC, MP2, MP3 and Opus."));
        benefits.Controls.Add(Benefit("All features included during trial", "No channel limit and no payment information required."));
        _benefitsPage.Controls.Add(benefits);
        // One-pixel vertical divider between the list and the action column.
        _benefitsPage.Controls.Add(new Panel { Bounds = new Rectangle(600, 230, 1, 275), BackColor = Color.FromArgb(42, 81, 211) });
        // Starts a forward slide to the registration page.
        var activate = AccentButton("ACTIVATE 7 DAYS TRIAL"); activate.Bounds = new Rectangle(718, 260, 188, 58); activate.Click += (_, _) => BeginTransition(1);
        _benefitsPage.Controls.Add(activate);
        _benefitsPage.Controls.Add(new Label { Text = "OR", AutoSize = true, Font = new Font("Segoe UI", 10), ForeColor = Color.FromArgb(30, 36, 51), Location = new Point(793, 360) });
        var existing = LinkButton("I HAVE ALREADY A LICENSE KEY"); existing.Bounds = new Rectangle(700, 405, 225, 42); existing.Dock = DockStyle.None;
        // The existing-key buttons jump straight to the activation page without a slide.
        existing.Click += async (_, _) => await ActivateExistingAsync();
        _benefitsPage.Controls.Add(existing);
        // Added after the other controls and raised to the top so no page content covers it.
        var close = CloseButton();
        _benefitsPage.Controls.Add(close);
        close.BringToFront();
    }

    /// <summary>
    /// Splits the page into a 39/61 percent two-column table: a summary panel on the left and the
    /// form on the right.
    /// </summary>
    private void BuildRegistrationPage()
    {
        _registrationPage.BackColor = Color.White;
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, BackColor = Color.White, Padding = new Padding(0) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 39));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 61));
        var left = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(247, 249, 253), Padding = new Padding(58, 64, 48, 44) };
        // Nine rows: eight fixed rows take the eight controls added below in order, and the last
        // percent row absorbs the remaining height.
        var leftContent = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 9, BackColor = left.BackColor };
        leftContent.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        leftContent.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        leftContent.RowStyles.Add(new RowStyle(SizeType.Absolute, 66));
        leftContent.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        leftContent.RowStyles.Add(new RowStyle(SizeType.Absolute, 82));
        leftContent.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        leftContent.RowStyles.Add(new RowStyle(SizeType.Absolute, 1));
        leftContent.RowStyles.Add(new RowStyle(SizeType.Absolute, 76));
        leftContent.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // Slides back to benefits, the reverse of the benefits page's activate button.
        var back = LinkButton("←  Back to benefits"); back.TextAlign = ContentAlignment.MiddleLeft;
        back.Click += (_, _) => BeginTransition(-1);
        leftContent.Controls.Add(back);
        leftContent.Controls.Add(TextLabel("IP Video Transcoder Pro", 12f, Color.FromArgb(73, 82, 102), true));
        leftContent.Controls.Add(TextLabel("7 days free", 28f, Color.FromArgb(19, 28, 48), true));
        leftContent.Controls.Add(TextLabel("Professional trial", 10.5f, Color.FromArgb(91, 100, 120)));
        leftContent.Controls.Add(TextLabel("Unlimited channels\r\nAll codecs and transports\r\nHardware acceleration and NDI included", 10f, Color.FromArgb(64, 74, 94)));
        leftContent.Controls.Add(TextLabel("Total due today                                      ₹0", 11f, Color.FromArgb(19, 28, 48), true));
        // Filler panel in the one-pixel row, acting as a divider line.
        leftContent.Controls.Add(new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(218, 223, 233) });
        leftContent.Controls.Add(TextLabel("The trial starts only after this machine is activated. No automatic billing.", 9.5f, Color.FromArgb(99, 108, 127)));
        left.Controls.Add(leftContent);
        layout.Controls.Add(left, 0, 0);
        var right = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(72, 48, 54, 34) };
        // Thirteen rows that the thirteen controls below fill in order: title, subtitle, four
        // label/input pairs, validation text, button row and legal links. Adding or removing a
        // control shifts every later control into the wrong row height.
        var content = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 13, BackColor = Color.White };
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        // Each pass adds a 23-pixel label row followed by a 43-pixel input row.
        for (var i = 0; i < 4; i++) { content.RowStyles.Add(new RowStyle(SizeType.Absolute, 23)); content.RowStyles.Add(new RowStyle(SizeType.Absolute, 43)); }
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
        content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        content.Controls.Add(TextLabel("Start your free trial", 22f, Color.FromArgb(19, 28, 48), true));
        content.Controls.Add(TextLabel("We’ll email a verification code before issuing your trial key.", 9.5f, Color.FromArgb(98, 107, 126)));
        AddField(content, "Full name *", _name);
        AddField(content, "Company (optional)", _company);
        AddField(content, "Email address *", _email);
        // The fourth pair is built by hand because its input is a composite row rather than a
        // single TextBox.
        content.Controls.Add(FieldLabel("Country and mobile number *"));
        content.Controls.Add(BuildCountryAndPhoneRow());
        _validation.Dock = DockStyle.Fill; _validation.ForeColor = Theme.Danger; _validation.Font = new Font("Segoe UI", 9f);
        content.Controls.Add(_validation);
        var buttons = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, BackColor = Color.White };
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52));
        var existing = LinkButton("I already have a key"); existing.TextAlign = ContentAlignment.MiddleLeft;
        existing.Click += async (_, _) => await ActivateExistingAsync(); buttons.Controls.Add(existing, 0, 0);
        // Submit_Click runs the validation and the whole trial flow.
        var submit = AccentButton("Send verification code"); submit.Dock = DockStyle.Fill; submit.Click += Submit_Click; buttons.Controls.Add(submit, 1, 0);
        content.Controls.Add(buttons); content.Controls.Add(BuildLegalLinks()); right.Controls.Add(content);
        layout.Controls.Add(right, 1, 0);
        _registrationPage.Controls.Add(layout);
        var close = CloseButton();
        _registrationPage.Controls.Add(close);
        close.BringToFront();
        // Runs last because it relies on _country, _flag and _dialCode having already been set up
        // by BuildCountryAndPhoneRow.
        ConfigureCountrySelector();
    }

    /// <summary>
    /// Builds the activation page with absolute coordinates: the logo on the left, and key entry,
    /// activate button and system-signature tools on the right.
    /// </summary>
    private void BuildActivationPage()
    {
        _activationPage.BackColor = Color.White;
        _activationPage.Controls.Add(new PictureBox
        {
            Image = Branding.LoadLogo(Color.White),
            SizeMode = PictureBoxSizeMode.Zoom,
            Bounds = new Rectangle(62, 70, 270, 190),
            BackColor = Color.White
        });
        _activationPage.Controls.Add(new Label { Text = "Activate your existing license", AutoSize = true, Font = new Font("Segoe UI Semibold", 22f), ForeColor = Color.FromArgb(19, 28, 48), Location = new Point(430, 92) });
        _activationPage.Controls.Add(new Label { Text = "Enter the license key purchased from videovendor.example.", AutoSize = true, Font = new Font("Segoe UI", 10), ForeColor = Color.FromArgb(98, 107, 126), Location = new Point(433, 139) });
        var keyLabel = FieldLabel("LICENSE KEY");
        keyLabel.Bounds = new Rectangle(434, 190, 460, 25); keyLabel.Dock = DockStyle.None;
        _activationPage.Controls.Add(keyLabel);
        _licenseKey.Bounds = new Rectangle(434, 218, 475, 36);
        // '>' upper-cases input and each 'A' requires a letter or digit, giving three groups of
        // six joined by hyphens. IncludeLiterals keeps those hyphens in Text while leaving out
        // prompt underscores, so a fully typed key reads as 20 characters.
        _licenseKey.Mask = ">AAAAAA-AAAAAA-AAAAAA"; _licenseKey.PromptChar = '_'; _licenseKey.AsciiOnly = true;
        _licenseKey.TextMaskFormat = MaskFormat.IncludeLiterals;
        _licenseKey.Font = new Font("Cascadia Mono", 12f); _licenseKey.BackColor = Color.FromArgb(249, 250, 253); _licenseKey.ForeColor = Color.FromArgb(25, 34, 53);
        _activationPage.Controls.Add(_licenseKey);
        var activate = AccentButton("ACTIVATE LICENSE");
        activate.Bounds = new Rectangle(434, 276, 190, 48);
        activate.Click += ActivateLicense_Click;
        _activationPage.Controls.Add(activate);
        var signatureTitle = FieldLabel("SYSTEM SIGNATURE");
        signatureTitle.Bounds = new Rectangle(434, 356, 460, 25); signatureTitle.Dock = DockStyle.None;
        _activationPage.Controls.Add(signatureTitle);
        _systemSignature.Bounds = new Rectangle(434, 384, 475, 36); _systemSignature.ReadOnly = true;
        _systemSignature.Font = new Font("Cascadia Mono", 9.5f); _systemSignature.BackColor = Color.FromArgb(249, 250, 253); _systemSignature.ForeColor = Color.FromArgb(25, 34, 53);
        _activationPage.Controls.Add(_systemSignature);
        var generate = LinkButton("GENERATE SYSTEM SIGNATURE");
        generate.Bounds = new Rectangle(424, 432, 220, 40);
        generate.Dock = DockStyle.None;
        // Asks the license service for the signature and shows it; the continuation returns to the
        // UI thread, so writing the text box after the await is allowed.
        generate.Click += async (_, _) => _systemSignature.Text = await _license.GetSystemSignatureAsync();
        _activationPage.Controls.Add(generate);
        var copy = LinkButton("COPY");
        copy.Bounds = new Rectangle(650, 432, 80, 40);
        copy.Dock = DockStyle.None;
        // Does nothing when the box is blank; otherwise it warns only if the clipboard write
        // reports failure.
        copy.Click += (_, _) =>
        {
            if (!string.IsNullOrWhiteSpace(_systemSignature.Text) && !UiClipboard.TrySetText(_systemSignature.Text))
            {
                MessageBox.Show("Could not copy to the clipboard.", "Copy", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        };
        _activationPage.Controls.Add(copy);
        var back = LinkButton("←  BACK");
        back.Bounds = new Rectangle(424, 510, 100, 40);
        back.Dock = DockStyle.None;
        // Returns to benefits instantly rather than by a slide, because the activation page is
        // outside the sliding pair.
        back.Click += (_, _) => ShowBenefitsPage();
        _activationPage.Controls.Add(back);
        var close = CloseButton();
        _activationPage.Controls.Add(close);
        close.BringToFront();
    }

    /// <summary>
    /// Being an event handler, this is async void, so service exceptions are caught here and shown.
    /// The sender button stays disabled during the call to block a second press.
    /// </summary>
    private async void ActivateLicense_Click(object? sender, EventArgs e)
    {
        if (sender is Button button) button.Enabled = false;
        try
        {
            // A false result means the service rejected the key; the user stays on the page to
            // correct it.
            if (!await _license.ActivateAsync(_licenseKey.Text))
            {
                MessageBox.Show("Enter a valid 18-character license key.", "Activation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            MessageBox.Show("License activated successfully.", "Activation", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // OK tells the caller that a license is now active.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Activation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            // After Close the form may already be disposed, so the button is re-enabled only while
            // the form still exists.
            if (sender is Button b && !IsDisposed) b.Enabled = true;
        }
    }

    /// <summary>
    /// Four columns: country list (42%), flag (42 px), dial code (62 px) and number (58%). The
    /// percent columns share whatever width the fixed ones leave.
    /// </summary>
    private Control BuildCountryAndPhoneRow()
    {
        var row = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, BackColor = Color.White, Margin = Padding.Empty };
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 42));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 62));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58));
        _country.Dock = DockStyle.Fill;
        // DropDownList stops free text, so SelectedItem is a list entry or null.
        _country.DropDownStyle = ComboBoxStyle.DropDownList;
        _country.FlatStyle = FlatStyle.Flat;
        _country.BackColor = Color.FromArgb(249, 250, 253);
        _country.ForeColor = Color.FromArgb(26, 35, 54);
        // An emoji-capable font on the list and flag label lets regional-indicator pairs render as
        // flags.
        _country.Font = new Font("Segoe UI Emoji", 9.5f);
        _country.Margin = new Padding(0, 2, 8, 4);
        _flag.Dock = DockStyle.Fill; _flag.TextAlign = ContentAlignment.MiddleCenter; _flag.Font = new Font("Segoe UI Emoji", 16f);
        _flag.BackColor = Color.FromArgb(249, 250, 253);
        _flag.Margin = new Padding(0, 2, 2, 4);
        _dialCode.Dock = DockStyle.Fill; _dialCode.TextAlign = ContentAlignment.MiddleCenter; _dialCode.Font = new Font("Segoe UI Semibold", 9.5f);
        _dialCode.BackColor = Color.FromArgb(249, 250, 253);
        _dialCode.ForeColor = Color.FromArgb(26, 35, 54); _dialCode.Margin = new Padding(0, 2, 8, 4);
        _mobile.PlaceholderText = "Mobile number";
        // Blocks typed characters other than digits, space, hyphen and parentheses, while letting
        // control keys such as Backspace through. Submit_Click strips the separators and checks
        // the digit count itself, so this filter only shapes typing.
        _mobile.KeyPress += (_, e) => { if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar) && e.KeyChar is not ' ' and not '-' and not '(' and not ')') e.Handled = true; };
        row.Controls.Add(_country, 0, 0);
        row.Controls.Add(_flag, 1, 0);
        row.Controls.Add(_dialCode, 2, 0);
        row.Controls.Add(_mobile, 3, 0);
        return row;
    }

    /// <summary>
    /// One selectable country. Iso is the two-letter code sent to registration and matched against
    /// the current region; ToString is what the combo box shows, for example "India (+91)".
    /// </summary>
    private sealed record CountryItem(string Iso, string Name, string DialCode)
    {
        /// <summary>
        /// Maps each letter to its Unicode regional indicator symbol, counted from the one for 'A';
        /// a pair renders as a flag. For "IN", 'I' gives 0x1F1E6 + 8 = 0x1F1EE and 'N' gives
        /// 0x1F1E6 + 13 = 0x1F1F3.
        /// </summary>
        public string Flag => string.Concat(Iso.ToUpperInvariant().Select(c => char.ConvertFromUtf32(0x1F1E6 + c - 'A')));
        public override string ToString() => $"{Name} ({DialCode})";
    }

    private static class Countries
    {
        /// <summary>
        /// Entries are sorted by code. Canada and United States share +1, so only the Iso code
        /// tells them apart downstream.
        /// </summary>
        public static readonly List<CountryItem> All = [
            new("AE","United Arab Emirates","+971"), new("AR","Argentina","+54"), new("AT","Austria","+43"), new("AU","Australia","+61"), new("BD","Bangladesh","+880"),
            new("BE","Belgium","+32"), new("BR","Brazil","+55"), new("CA","Canada","+1"), new("CH","Switzerland","+41"), new("CL","Chile","+56"), new("CN","China","+86"),
            new("CO","Colombia","+57"), new("CZ","Czechia","+420"), new("DE","Germany","+49"), new("DK","Denmark","+45"), new("EG","Egypt","+20"), new("ES","Spain","+34"),
            new("FI","Finland","+358"), new("FR","France","+33"), new("GB","United Kingdom","+44"), new("GR","Greece","+30"), new("HK","Hong Kong","+852"), new("HU","Hungary","+36"),
            new("ID","Indonesia","+62"), new("IE","Ireland","+353"), new("IL","Israel","+972"), new("IN","India","+91"), new("IT","Italy","+39"), new("JP","Japan","+81"),
            new("KE","Kenya","+254"), new("KR","South Korea","+82"), new("LK","Sri Lanka","+94"), new("MX","Mexico","+52"), new("MY","Malaysia","+60"), new("NG","Nigeria","+234"),
            new("NL","Netherlands","+31"), new("NO","Norway","+47"), new("NP","Nepal","+977"), new("NZ","New Zealand","+64"), new("PH","Philippines","+63"), new("PK","Pakistan","+92"),
            new("PL","Poland","+48"), new("PT","Portugal","+351"), new("QA","Qatar","+974"), new("RO","Romania","+40"), new("RU","Russia","+7"), new("SA","Saudi Arabia","+966"),
            new("SE","Sweden","+46"), new("SG","Singapore","+65"), new("TH","Thailand","+66"), new("TR","Türkiye","+90"), new("TW","Taiwan","+886"), new("UA","Ukraine","+380"),
            new("US","United States","+1"), new("VN","Vietnam","+84"), new("ZA","South Africa","+27")
        ];
    }

    /// <summary>
    /// Fills the country list and picks a default from the machine's region.
    /// </summary>
    private void ConfigureCountrySelector()
    {
        // Turning off integral height lets the fixed 260-pixel drop-down height apply.
        _country.IntegralHeight = false;
        _country.DropDownHeight = 260;
        // Items are added in list order, so an index found in Countries.All is also the combo box
        // index used below.
        _country.Items.AddRange(Countries.All.Cast<object>().ToArray());
        // Subscribed before SelectedIndex is set, so the initial selection also fills the flag and
        // dial-code labels.
        _country.SelectedIndexChanged += (_, _) => UpdateCountry();
        var currentRegion = TryGetCurrentRegion();
        var index = Countries.All.FindIndex(x => x.Iso == currentRegion);
        // A region missing from the list falls back to the "IN" entry. For example, a machine
        // reporting "FR" selects index 18 (France), while one reporting "LU" gets India.
        _country.SelectedIndex = index >= 0 ? index : Countries.All.FindIndex(x => x.Iso == "IN");
    }

    /// <summary>
    /// Ignores a null selection, leaving the previous flag and code in place.
    /// </summary>
    private void UpdateCountry()
    {
        if (_country.SelectedItem is not CountryItem item) return;
        _flag.Text = item.Flag;
        _dialCode.Text = item.DialCode;
    }

    /// <summary>
    /// Checks run in display order and stop at the first failure, whose text goes into the
    /// validation label. The label is cleared first so a passing submit shows no stale error.
    /// </summary>
    private async void Submit_Click(object? sender, EventArgs e)
    {
        _validation.Text = "";
        if (string.IsNullOrWhiteSpace(_name.Text)) { ShowError("Please enter your full name."); return; }
        if (!Validation.IsEmail(_email.Text)) { ShowError("Please enter a valid email address."); return; }
        if (_country.SelectedItem is not CountryItem country) { ShowError("Please select your country."); return; }
        // Removes whitespace, parentheses and hyphens, then requires 6 to 15 digits. "(98)
        // 765-43210" becomes "9876543210", 10 digits, and passes; "12 34" becomes "1234" and
        // fails.
        var mobile = System.Text.RegularExpressions.Regex.Replace(_mobile.Text, "[\\s()-]", "");
        if (!System.Text.RegularExpressions.Regex.IsMatch(mobile, "^\\d{6,15}$")) { ShowError("Enter a valid mobile number."); return; }
        // Disabled and relabelled during the service call so it cannot be pressed twice; it is
        // restored in finally.
        if (sender is Button button) { button.Enabled = false; button.Text = "Sending…"; }
        try
        {
            // Name, company and email go as typed; only the mobile number is normalised here.
            var result = await _license.RegisterTrialAsync(_name.Text, _company.Text, _email.Text, country.Iso, country.DialCode, mobile);
            // A blank verification id is treated as an existing registration: the user is told,
            // then taken to the activation page instead.
            if (string.IsNullOrWhiteSpace(result.VerificationId))
            {
                MessageBox.Show("This email is already registered or has already received a trial.\r\n\r\nEnter the license key previously sent to this address. If it was lost, contact support@videovendor.example.", "Existing registration", MessageBoxButtons.OK, MessageBoxIcon.Information);
                await ActivateExistingAsync();
                return;
            }

            // The dialog gets the verification id, the trimmed email and a callback that repeats
            // the same registration call, so it can request another code; the dialog is disposed
            // when this block ends.
            using var verification = new VerificationForm(_license, result.VerificationId, _email.Text.Trim(),
                () => _license.RegisterTrialAsync(_name.Text, _company.Text, _email.Text, country.Iso, country.DialCode, mobile));
            // Any result other than OK, such as the user cancelling, leaves the registration page
            // as it was.
            if (verification.ShowDialog(this) != DialogResult.OK) return;
            // A key that fails to activate becomes an exception, so the catch below reports it in
            // the validation label.
            if (!await _license.ActivateAsync(verification.LicenseKey))
                throw new InvalidOperationException("The generated trial key could not be activated.");
            MessageBox.Show("Email verified and your seven-day trial is now active on this machine. A backup copy of the key is being sent by email.", "Trial activated", MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex) { ShowError(ex.Message); }
        finally { if (sender is Button b && !IsDisposed) { b.Enabled = true; b.Text = "Send verification code"; } }
    }

    /// <summary>
    /// Switches to the activation page immediately, without a slide. Task.Yield first lets the
    /// current event, a click or the message box in Submit_Click, finish before pages change. Any
    /// running slide is stopped and its flag cleared so a later tick cannot move the hidden pages.
    /// </summary>
    private async Task ActivateExistingAsync()
    {
        await Task.Yield();
        _transitionTimer.Stop();
        _transitioning = false;
        _benefitsPage.Visible = false;
        _registrationPage.Visible = false;
        // The page may still be parked one width to the right from construction or a resize, so it
        // is moved to the viewport origin before being shown.
        _activationPage.Bounds = _viewport.ClientRectangle;
        _activationPage.Visible = true;
        _activationPage.BringToFront();
        _licenseKey.Focus();
    }

    /// <summary>
    /// Instantly resets to the benefits page at the viewport origin, also cancelling any slide.
    /// </summary>
    private void ShowBenefitsPage()
    {
        _transitionTimer.Stop();
        _transitioning = false;
        _registrationPage.Visible = false;
        _activationPage.Visible = false;
        _benefitsPage.Bounds = _viewport.ClientRectangle;
        _benefitsPage.Visible = true;
        _benefitsPage.BringToFront();
    }

    /// <summary>
    /// Ignored while a slide is running. Makes both sliding pages visible and hides activation,
    /// then orders them so the incoming page is on top: registration when going forward, benefits
    /// when going back.
    /// </summary>
    private void BeginTransition(int direction)
    {
        if (_transitioning) return;
        _activationPage.Visible = false;
        _benefitsPage.Visible = true;
        _registrationPage.Visible = true;
        _transitioning = true;
        _transitionDirection = direction;
        _registrationPage.BringToFront();
        _benefitsPage.BringToFront();
        if (direction > 0) _registrationPage.BringToFront();
        _transitionTimer.Start();
    }

    private void TransitionTimer_Tick(object? sender, EventArgs e)
    {
        // Forward ends with benefits one width to the left; backward ends with it at 0.
        var target = _transitionDirection > 0 ? -_viewport.Width : 0;
        var distance = target - _benefitsPage.Left;
        // Each step covers a fifth of the remaining distance but at least 18 pixels, so the slide
        // eases out. With a 1000-pixel viewport going forward, steps run -200, -160, -128 and so
        // on until fewer than 90 pixels remain, then 18 per tick.
        var step = Math.Sign(distance) * Math.Max(18, Math.Abs(distance) / 5);
        // Once the remaining distance fits in one step, both pages snap to their final spots and
        // the timer stops; this also ends a slide that starts already at its target.
        if (Math.Abs(distance) <= Math.Abs(step))
        {
            _benefitsPage.Left = target;
            _registrationPage.Left = target + _viewport.Width;
            _transitionTimer.Stop();
            _transitioning = false;
            // Focus moves to the first field only on arrival at registration.
            if (_transitionDirection > 0) _name.Focus();
            return;
        }
        _benefitsPage.Left += step;
        // Registration is placed from benefits on every tick rather than moved on its own, so the
        // pair stays exactly one width apart even if registration started elsewhere.
        _registrationPage.Left = _benefitsPage.Left + _viewport.Width;
    }

    /// <summary>
    /// Builds the close button for one page, placed 54 pixels in from the right edge and anchored
    /// top-right; clicking it cancels the dialog.
    /// </summary>
    private Button CloseButton()
    {
        var close = new Button
        {
            Text = "✕",
            Font = new Font("Segoe UI Symbol", 11f),
            Size = new Size(42, 42),
            Location = new Point(ClientSize.Width - 54, 8),
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(246, 247, 250),
            ForeColor = Color.FromArgb(65, 73, 91),
            Cursor = Cursors.Hand,
            TabStop = false
        };
        close.FlatAppearance.BorderSize = 0;
        close.FlatAppearance.MouseOverBackColor = Color.FromArgb(245, 246, 249);
        close.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        return close;
    }

    /// <summary>
    /// One benefit row: check mark, bold title and a fixed 435x34 detail label that wraps onto two
    /// lines.
    /// </summary>
    private static Control Benefit(string title, string detail)
    {
        var row = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        row.Controls.Add(new Label { Text = "✓", AutoSize = true, Font = new Font("Segoe UI Semibold", 11), ForeColor = Color.FromArgb(26, 170, 105), Location = new Point(0, 8) });
        row.Controls.Add(new Label { Text = title, AutoSize = true, Font = new Font("Segoe UI Semibold", 10.5f), ForeColor = Color.FromArgb(28, 37, 56), Location = new Point(31, 4) });
        row.Controls.Add(new Label { Text = detail, AutoSize = false, Size = new Size(435, 34), Font = new Font("Segoe UI", 9), ForeColor = Color.FromArgb(100, 109, 128), Location = new Point(31, 26) });
        return row;
    }

    private static Control InfoPill(string text) => new Label
    {
        Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
        BackColor = Color.FromArgb(231, 247, 239), ForeColor = Color.FromArgb(18, 126, 78), Font = new Font("Segoe UI Semibold", 9.5f), Margin = new Padding(0, 5, 0, 5)
    };

    /// <summary>
    /// Filled primary button; only the height is fixed here, so callers set Bounds or Dock.
    /// </summary>
    private static Button AccentButton(string text)
    {
        var button = new Button { Text = text, Height = 48, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(43, 79, 224), ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 10), Cursor = Cursors.Hand };
        button.FlatAppearance.BorderSize = 0;
        button.FlatAppearance.MouseOverBackColor = Color.FromArgb(35, 67, 196);
        return button;
    }

    /// <summary>
    /// Text-style button that docks to fill by default; callers that place it by coordinates reset
    /// Dock to None.
    /// </summary>
    private static Button LinkButton(string text)
    {
        var button = new Button { Text = text, Dock = DockStyle.Fill, FlatStyle = FlatStyle.Flat, BackColor = Color.Transparent, ForeColor = Color.FromArgb(40, 83, 205), Font = new Font("Segoe UI Semibold", 9.5f), Cursor = Cursors.Hand };
        button.FlatAppearance.BorderSize = 0;
        button.FlatAppearance.MouseOverBackColor = Color.FromArgb(241, 244, 252);
        return button;
    }

    /// <summary>
    /// A single non-wrapping line that mixes plain labels and links; the 13-pixel top padding
    /// pushes it down inside its row.
    /// </summary>
    private static Control BuildLegalLinks()
    {
        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            BackColor = Color.Transparent,
            Padding = new Padding(0, 13, 0, 0)
        };
        panel.Controls.Add(TextLabel("By continuing, you agree to our", 8.5f, Color.FromArgb(118, 126, 143)));
        panel.Controls.Add(WebLink("Terms", TermsUrl));
        panel.Controls.Add(TextLabel("and", 8.5f, Color.FromArgb(118, 126, 143)));
        panel.Controls.Add(WebLink("Privacy Policy", PrivacyUrl));
        return panel;
    }

    private static LinkLabel WebLink(string text, string url)
    {
        var link = new LinkLabel
        {
            Text = text,
            AutoSize = true,
            LinkColor = Color.FromArgb(40, 83, 205),
            Font = new Font("Segoe UI", 8.5f),
            Margin = new Padding(3, 0, 3, 0)
        };
        // Opens the address through the shell's default handler; any launch failure is ignored, so
        // the click raises no error.
        link.LinkClicked += (_, _) => { try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { } };
        return link;
    }

    /// <summary>
    /// Adds the label, then the input, so they take consecutive rows of the table.
    /// </summary>
    private static void AddField(TableLayoutPanel panel, string label, TextBox input)
    {
        panel.Controls.Add(FieldLabel(label));
        panel.Controls.Add(input);
    }

    private static Label FieldLabel(string text) => new()
    {
        Text = text, Dock = DockStyle.Fill, ForeColor = Color.FromArgb(81, 90, 109),
        Font = new Font("Segoe UI Semibold", 9), TextAlign = ContentAlignment.BottomLeft
    };

    /// <summary>
    /// Field initialisers call this, so it has to stay static and independent of instance state.
    /// </summary>
    private static TextBox Input() => new()
    {
        Dock = DockStyle.Fill, BackColor = Color.FromArgb(249, 250, 253), ForeColor = Color.FromArgb(25, 34, 53),
        BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10.5f), Margin = new Padding(0, 2, 0, 5)
    };

    /// <summary>
    /// Docked, left-centred label; the semibold flag picks the heavier font.
    /// </summary>
    private static Label TextLabel(string text, float size, Color color, bool semibold = false) => new()
    {
        Text = text, Dock = DockStyle.Fill, ForeColor = color,
        Font = new Font(semibold ? "Segoe UI Semibold" : "Segoe UI", size), TextAlign = ContentAlignment.MiddleLeft
    };

    /// <summary>
    /// Errors appear inline in the validation label rather than in a message box.
    /// </summary>
    private void ShowError(string message) => _validation.Text = message;

    /// <summary>
    /// Falls back to "IN" when the current region cannot be read; a readable region that is missing
    /// from the country list is handled in ConfigureCountrySelector.
    /// </summary>
    private static string TryGetCurrentRegion()
    {
        try { return RegionInfo.CurrentRegion.TwoLetterISORegionName; }
        catch { return "IN"; }
    }
}
