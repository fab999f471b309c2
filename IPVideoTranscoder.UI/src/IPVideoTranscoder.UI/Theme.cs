/*
 * Holds the current palette that the Theme colour properties read, and builds labels and buttons
 * from it. SetMode only swaps the palette, so controls keep whatever colours they were created
 * with. Apply also walks a form and remaps each colour from the old palette to the same role in
 * the new one. Matching is by exact ARGB value, so a control recoloured by hand to a non-palette
 * colour is left alone.
 */
namespace IPVideoTranscoder.UI;

/// <summary>The Light and Dark palettes and the styled controls the forms are built from.</summary>
internal static class Theme
{
    /// <summary>
    /// The property order of All and Foreground pairs old and new colours by position, so both
    /// palettes must list the roles in the same order.
    /// </summary>
    private sealed record Palette(Color Background, Color Panel, Color Panel2, Color Input, Color Text, Color Muted, Color Accent, Color Border, Color Danger, Color Success)
    {
        public Color[] All => [Background, Panel, Panel2, Input, Text, Muted, Accent, Border, Danger, Success];
        /// <summary>
        /// Foreground is a narrower set, so that a ForeColor which happens to equal a background
        /// role such as Panel is not remapped as if it were one.
        /// </summary>
        public Color[] Foreground => [Text, Muted, Accent, Danger, Success];
    }

    private static readonly Palette Light = new(Color.FromArgb(243, 245, 249), Color.White, Color.FromArgb(236, 239, 245), Color.FromArgb(250, 251, 253),
        Color.FromArgb(25, 34, 53), Color.FromArgb(100, 109, 128), Color.FromArgb(43, 79, 224), Color.FromArgb(218, 223, 233),
        Color.FromArgb(200, 45, 45), Color.FromArgb(22, 140, 84));
    private static readonly Palette Dark = new(Color.FromArgb(24, 27, 34), Color.FromArgb(33, 37, 46), Color.FromArgb(44, 49, 60), Color.FromArgb(28, 31, 39),
        Color.FromArgb(232, 236, 243), Color.FromArgb(150, 158, 174), Color.FromArgb(96, 132, 255), Color.FromArgb(58, 64, 78),
        Color.FromArgb(240, 96, 96), Color.FromArgb(70, 200, 130));
    /// <summary>
    /// Read once when the type is first used, so a font installed while the app runs is not picked
    /// up.
    /// </summary>
    private static readonly bool HasIconFont = FontFamily.Families.Any(family => family.Name == "Segoe MDL2 Assets");
    private static Palette _current = Light;

    public static Color Background => _current.Background;
    public static Color Panel => _current.Panel;
    public static Color Panel2 => _current.Panel2;
    public static Color Input => _current.Input;
    public static Color Text => _current.Text;
    public static Color Muted => _current.Muted;
    public static Color Accent => _current.Accent;
    public static Color Border => _current.Border;
    public static Color Danger => _current.Danger;
    public static Color Success => _current.Success;

    public static void SetMode(string? name) => _current = string.Equals(name, "Dark", StringComparison.OrdinalIgnoreCase) ? Dark : Light;

    /// <summary>Switches the mode and recolours the form's controls from the old palette to the new one.</summary>
    public static void Apply(Form form, string? name)
    {
        var old = _current;
        SetMode(name);
        // Leaving early when the mode is unchanged skips a remap that would only map each colour
        // to itself.
        if (old == _current) return;
        // If two roles in the old palette share an ARGB value, GroupBy keeps the first pair, so
        // the earlier role in the list decides the new colour.
        Dictionary<int, Color> Map(Func<Palette, Color[]> colours) => colours(old).Zip(colours(_current), (from, to) => (from, to)).GroupBy(pair => pair.from.ToArgb()).ToDictionary(group => group.Key, group => group.First().to);
        var map = Map(palette => palette.All);
        var foreMap = Map(palette => palette.Foreground);
        void Recolour(Control control)
        {
            if (map.TryGetValue(control.BackColor.ToArgb(), out var back)) control.BackColor = back;
            if (foreMap.TryGetValue(control.ForeColor.ToArgb(), out var fore)) control.ForeColor = fore;
            if (control is Button button && map.TryGetValue(button.FlatAppearance.BorderColor.ToArgb(), out var border))
                button.FlatAppearance.BorderColor = border;
            foreach (Control child in control.Controls) Recolour(child);
        }
        Recolour(form);
        // Invalidate(true) repaints the children too, not only the form itself.
        form.Invalidate(true);
    }

    public static Label Label(string text, bool muted = false) => new()
    {
        Text = text, AutoSize = true, ForeColor = muted ? Muted : Text, Font = new Font("Segoe UI", 10F), Margin = new Padding(0, 4, 0, 4),
    };

    /// <summary>
    /// With a custom back colour, the text is White and the border matches the fill. White is in
    /// neither map, so Apply leaves that text white in both modes.
    /// </summary>
    public static Button Button(string text, Color? back = null)
    {
        var button = new Button
        {
            Text = text, Height = 36, Width = 120, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, Font = new Font("Segoe UI Semibold", 9.5F),
            BackColor = back ?? Panel2, ForeColor = back is null ? Text : Color.White, Margin = new Padding(0, 0, 8, 0),
        };
        button.FlatAppearance.BorderColor = back ?? Border;
        return button;
    }

    /// <summary>
    /// Without the icon font, the glyph would show as a box, so only the text is used. With it, two
    /// spaces separate the glyph and the text.
    /// </summary>
    public static Button IconButton(string glyph, string text, Color? back = null) => Button(HasIconFont ? $"{glyph}  {text}" : text, back);
}
