/*
 * Supplies the splash dialog that shows live preflight progress, plus two themed drawing panels.
 * RoundedSurface paints a rounded border over a plain panel. MetricCard builds on it to draw a
 * caption, a large value with a detail line, and a bar filled to a clamped fraction. SplashForm
 * starts the preflight service once it is visible and receives each step through Progress<T>,
 * updating one table row per step name. It closes itself with OK when preflight allows continuing;
 * otherwise it reveals a Close button that returns Cancel.
 */
using IPVideoTranscoder.Models;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace IPVideoTranscoder.UI;

internal class RoundedSurface : Panel
{
    public RoundedSurface()
    {
        DoubleBuffered = true;
        BackColor = Theme.Panel;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using GraphicsPath path = new();
        // Width - 1 and Height - 1 keep the right and bottom border strokes inside the client
        // area.
        Rectangle r = new(0, 0, Width - 1, Height - 1);
        // Below 12 pixels the 12x12 corner arcs would not fit, so only the plain background is
        // drawn.
        if (r.Width < 12 || r.Height < 12) return;
        // The arcs start at 180, 270, 0 and 90 degrees, giving the top-left, top-right,
        // bottom-right and bottom-left corners. CloseFigure joins them with straight edges.
        path.AddArc(r.Left, r.Top, 12, 12, 180, 90);
        path.AddArc(r.Right - 12, r.Top, 12, 12, 270, 90);
        path.AddArc(r.Right - 12, r.Bottom - 12, 12, 12, 0, 90);
        path.AddArc(r.Left, r.Bottom - 12, 12, 12, 90, 90);
        path.CloseFigure();
        using Pen border = new(Theme.Border);
        e.Graphics.DrawPath(border, path);
    }
}

internal sealed class MetricCard : RoundedSurface
{
    private readonly string _caption;
    private double _fraction;
    private string _value = "—";
    private string _detail = "";
    private static readonly Font CaptionFont = new("Segoe UI", 10F);
    private static readonly Font ValueFont = new("Segoe UI", 20F, FontStyle.Bold);

    public MetricCard(string caption)
    {
        _caption = caption;
        Dock = DockStyle.Fill;
    }

    public void Set(string value, string detail, double fraction)
    {
        _value = value;
        _detail = detail;
        // Out-of-range input is pinned to the bar's limits: 1.4 becomes 1 and -0.2 becomes 0.
        // Invalidate then queues a repaint.
        _fraction = Math.Clamp(fraction, 0, 1);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        TextRenderer.DrawText(e.Graphics, _caption, CaptionFont, new Rectangle(18, 14, Width - 36, 23), Theme.Muted, TextFormatFlags.EndEllipsis);
        Size valueSize = TextRenderer.MeasureText(_value, ValueFont);
        TextRenderer.DrawText(e.Graphics, _value, ValueFont, new Rectangle(16, 39, valueSize.Width + 5, 38), Theme.Text);
        // The detail line starts just past the measured width of the value. Its width is floored
        // at 0 so a wide value cannot produce a negative rectangle.
        TextRenderer.DrawText(e.Graphics, _detail, CaptionFont, new Rectangle(20 + valueSize.Width, 52, Math.Max(0, Width - valueSize.Width - 40), 22), Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
        using SolidBrush trackBrush = new(Theme.Panel2);
        using SolidBrush fillBrush = new(Theme.Accent);
        e.Graphics.FillRectangle(trackBrush, 18, Height - 20, Width - 36, 4);
        // The fill is a share of the track. For example, a 236-pixel-wide card has a 200-pixel
        // track, and a fraction of 0.25 fills 50 pixels.
        e.Graphics.FillRectangle(fillBrush, 18, Height - 20, (float)((Width - 36) * _fraction), 4);
    }
}

/// <summary>Shows the preflight checks; OK when they allow the program to continue.</summary>
internal sealed class SplashForm : Form
{
    private readonly IPVideoTranscoder.Core.IPreflightService _preflight;
    private readonly TableLayoutPanel _steps = new() { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2 };
    private readonly ProgressBar _progress = new() { Dock = DockStyle.Top, Height = 8, Maximum = 100 };
    private readonly Button _close = Theme.Button("Close");

    public SplashForm(IPVideoTranscoder.Core.IPreflightService preflight)
    {
        _preflight = preflight;
        Text = "IP Video Transcoder Pro";
        Icon = Branding.LoadIcon();
        ClientSize = new Size(560, 400);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        BackColor = Theme.Panel;
        ForeColor = Theme.Text;
        Padding = new Padding(32, 24, 32, 24);
        _steps.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        _steps.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        _close.Visible = false;
        _close.Dock = DockStyle.Bottom;
        _close.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        var title = Theme.Label("IP Video Transcoder Pro");
        title.Font = new Font("Segoe UI Semibold", 18F);
        title.Dock = DockStyle.Top;
        // Controls docked to the top are laid out in reverse order of adding. From the top down
        // this gives the logo, the title, the progress bar, a spacer and the steps table.
        Controls.Add(_steps);
        Controls.Add(new Panel { Dock = DockStyle.Top, Height = 16 });
        Controls.Add(_progress);
        Controls.Add(title);
        Controls.Add(new PictureBox { Image = Branding.LoadLogo(Theme.Panel), SizeMode = PictureBoxSizeMode.Zoom, Dock = DockStyle.Top, Height = 110 });
        Controls.Add(_close);
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // The Progress instance is created on the UI thread, so Show runs on the UI thread for
        // each reported step.
        var result = await _preflight.RunAsync(new Progress<PreflightStep>(Show));
        if (result.CanContinue)
        {
            DialogResult = DialogResult.OK;
            Close();
            return;
        }
        // Without an OK result, the form stays open showing the failed steps until the user closes
        // it, which yields Cancel.
        _close.Visible = true;
    }

    private void Show(PreflightStep step)
    {
        // Looks for a row whose first-column label matches the step name, or returns -1 if none
        // does. Repeated reports for one step therefore update one row.
        var row = Enumerable.Range(0, _steps.RowCount).FirstOrDefault(r => _steps.GetControlFromPosition(0, r)?.Text == step.Name, -1);
        if (row < 0)
        {
            // The postfix increment returns the old row count as the index of the new row.
            row = _steps.RowCount++;
            _steps.Controls.Add(Theme.Label(step.Name), 0, row);
            var label = Theme.Label("", muted: true);
            // Capping the width makes long details wrap instead of widening the table.
            label.MaximumSize = new Size(ClientSize.Width - 230, 0);
            _steps.Controls.Add(label, 1, row);
        }
        var detail = _steps.GetControlFromPosition(1, row)!;
        detail.Text = step.State == PreflightState.Checking ? "Checking…" : $"{step.State}: {step.Detail}";
        detail.ForeColor = step.State switch { PreflightState.Failed => Theme.Danger, PreflightState.Warning => Color.DarkOrange, PreflightState.Passed => Theme.Success, _ => Theme.Muted };
        _progress.Value = Math.Clamp(step.Progress, 0, 100);
        // The form only ever grows in height, to fit the table plus the spacing, the Close button
        // and the bottom padding; it never shrinks.
        ClientSize = new Size(ClientSize.Width, Math.Max(ClientSize.Height, _steps.Bottom + 16 + _close.Height + Padding.Bottom));
    }
}
