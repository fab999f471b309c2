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
        Rectangle r = new(0, 0, Width - 1, Height - 1);
        if (r.Width < 12 || r.Height < 12) return;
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
        _fraction = Math.Clamp(fraction, 0, 1);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        TextRenderer.DrawText(e.Graphics, _caption, CaptionFont, new Rectangle(18, 14, Width - 36, 23), Theme.Muted, TextFormatFlags.EndEllipsis);
        Size valueSize = TextRenderer.MeasureText(_value, ValueFont);
        TextRenderer.DrawText(e.Graphics, _value, ValueFont, new Rectangle(16, 39, valueSize.Width + 5, 38), Theme.Text);
        TextRenderer.DrawText(e.Graphics, _detail, CaptionFont, new Rectangle(20 + valueSize.Width, 52, Math.Max(0, Width - valueSize.Width - 40), 22), Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
        using SolidBrush trackBrush = new(Theme.Panel2);
        using SolidBrush fillBrush = new(Theme.Accent);
        e.Graphics.FillRectangle(trackBrush, 18, Height - 20, Width - 36, 4);
        e.Graphics.FillRectangle(fillBrush, 18, Height - 20, (float)((Width - 36) * _fraction), 4);
    }
}
