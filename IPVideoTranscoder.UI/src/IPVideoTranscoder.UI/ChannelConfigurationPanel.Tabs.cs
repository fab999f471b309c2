/*
 * Lays out the channel editor as four tab pages (Video, Audio, Output, Monitor) under a source
 * strip, using a three-column grid of caption-over-control cells for the shared field controls. An
 * encoding-preset combo writes a bundle of video settings into those fields once a channel is
 * loaded, refusing codecs the chosen transports don't offer, and marks the panel dirty. Public
 * helpers switch pages, apply a preset by index and render a diagnostics text. BuildTabbedEditor
 * has to run before dirty tracking is wired so that its controls get hooked.
 */
using System.Windows.Forms;
using IPVideoTranscoder.Models;

namespace IPVideoTranscoder.UI;

internal sealed partial class ChannelConfigurationPanel
{
    /// <summary>
    /// Page order is relied on by index: 0 is Video, 3 is Monitor, and SetEditingEnabled toggles
    /// the first three.
    /// </summary>
    private readonly StreamEditorTabs _editorTabs = new();
    private readonly Panel _sourceFields = new()
    {
        Dock = DockStyle.Top,
        Height = 164,
        Padding = new Padding(16, 10, 16, 0),
        BackColor = Theme.Panel
    };
    private readonly ComboBox _encodingPreset = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly Label _monitorText = new()
    {
        AutoSize = true,
        Font = new System.Drawing.Font("Segoe UI", 10F),
        ForeColor = Theme.Text
    };

    /// <summary>
    /// Text box that asks the native edit control for inner left and right margins each time its
    /// window handle is created, so the padding survives handle recreation.
    /// </summary>
    private sealed class PaddedTextBox : TextBox
    {
        private const int EmSetMargins = 0x00D3;
        private const int EcLeftMargin = 0x0001;
        private const int EcRightMargin = 0x0002;

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr handle, int message, IntPtr wParam, IntPtr lParam);

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (!OperatingSystem.IsWindows()) return;
            // The low word is the left margin and the high word the right, giving 8 pixels on each
            // side.
            IntPtr margins = new((8 << 16) | 8);
            SendMessage(Handle, EmSetMargins, (IntPtr)(EcLeftMargin | EcRightMargin), margins);
        }
    }

    private void BuildTabbedEditor()
    {
        // Turns off the scrolling the constructor enabled, since the tab control below is docked
        // to fill the panel.
        AutoScroll = false;
        Padding = Padding.Empty;
        _editorTabs.Dock = DockStyle.Fill;
        _editorTabs.Font = new System.Drawing.Font("Segoe UI", 10.5F);

        var video = EditorPage("Video");
        var audio = EditorPage("Audio");
        var output = EditorPage("Output");
        var monitor = EditorPage("Monitor");

        _encodingPreset.Items.AddRange([
            "Custom / current settings",
            "HD · H.264 · 1080p25",
            "HD · H.265 · 1080p25",
            "Pass-through · video + audio copy"
        ]);
        _encodingPreset.SelectedIndex = 0;
        // Returns early during loads, with no channel, and for index 0; that index is what the
        // reset below and SelectPreset assign, so those writes don't recurse. Example: index 2
        // sets H.265, 1920 × 1080, 25 fps and 4500 kbps, while index 3 only selects pass-through
        // and leaves size, rate and bitrate untouched.
        _encodingPreset.SelectedIndexChanged += (_, _) =>
        {
            if (_loading || _encodingPreset.SelectedIndex <= 0 || _channel is null)
                return;
            var codec = _encodingPreset.SelectedIndex switch
            {
                2 => VideoCodec.H265,
                3 => VideoCodec.PassThrough,
                _ => VideoCodec.H264
            };
            if (!CurrentVideoCodecOptions().Contains(codec))
            {
                _encodingPreset.SelectedIndex = 0;
                MessageBox.Show(FindForm(), "This preset is not supported by the selected input/output transport.",
                    "Encoding preset", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Selecting the codec runs its change handler first, refreshing profiles and field
            // locks before the size and rate fields are written.
            _videoCodec.SelectedItem = codec;
            _enableVideo.Checked = true;
            if (_encodingPreset.SelectedIndex != 3)
            {
                _frameSize.SelectedItem = "1920 × 1080";
                _frameRate.Value = 25;
                _videoBitrate.Value = 4500;
            }
            SetDirty(true);
        };

        var videoGrid = FieldMatrix();
        AddField(videoGrid, "Encoding preset", _encodingPreset, 0, 0);
        AddField(videoGrid, "Video enabled", _enableVideo, 1, 0);
        AddField(videoGrid, "Processing", _deinterlace, 2, 0);
        AddField(videoGrid, "Video codec", _videoCodec, 0, 1);
        AddField(videoGrid, "Hardware acceleration", _hardware, 1, 1);
        AddField(videoGrid, "Resolution", _frameSize, 2, 1);
        AddField(videoGrid, "Frame rate (fps)", _frameRate, 0, 2);
        AddField(videoGrid, "Video bitrate (kbps)", _videoBitrate, 1, 2);
        AddField(videoGrid, "Quality / CRF", _quality, 2, 2);
        AddField(videoGrid, "Keyframe distance", _gop, 0, 3);
        AddField(videoGrid, "Encoder preset", _preset, 1, 3);
        AddField(videoGrid, "Codec profile", _profile, 2, 3);
        AddField(videoGrid, "Pass-through TS rate control", _constantBitrate, 0, 4);
        AddField(videoGrid, "Total TS CBR (kbps; 0 = automatic)", _passThroughMuxrate, 1, 4);
        video.Controls.Add(videoGrid);
        audio.Controls.Add(BuildAudio());
        var routeGrid = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 1
        };
        routeGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        routeGrid.Controls.Add(BuildGeneral());
        routeGrid.Controls.Add(BuildReliability());
        output.Controls.Add(routeGrid);
        monitor.Controls.Add(_monitorText);

        // The fill-docked tabs are added before the top-docked strip; docking runs in reverse add
        // order, so the strip takes the top first and the tabs fill what remains.
        Controls.Add(_editorTabs);
        var sourceGrid = FieldMatrix();
        AddField(sourceGrid, "Stream name", _name, 0, 0);
        AddField(sourceGrid, "Source type", _inputType, 1, 0);
        AddField(sourceGrid, "Source URL / device", WithBrowse(_sourceUrl, BrowseSource), 0, 1);
        // The cell AddField placed at column 0, row 1 holds the URL field; making it span all
        // three columns gives the URL the full width.
        sourceGrid.SetColumnSpan(sourceGrid.GetControlFromPosition(0, 1)!, 3);
        _sourceFields.Controls.Add(sourceGrid);
        Controls.Add(_sourceFields);
    }

    private Panel EditorPage(string title) => _editorTabs.AddPage(title);

    private static TableLayoutPanel FieldMatrix()
    {
        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 3,
            GrowStyle = TableLayoutPanelGrowStyle.AddRows,
            BackColor = Theme.Panel
        };
        for (var i = 0; i < 3; i++) table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333F));
        return table;
    }

    /// <summary>
    /// The label is added after the control because both dock to the top and the later-added one
    /// docks first, which puts the caption above the control.
    /// </summary>
    private static void AddField(TableLayoutPanel table, string caption, Control control, int column, int row)
    {
        var cell = new Panel
        {
            Dock = DockStyle.Fill,
            Height = 76,
            Margin = new Padding(0, 0, 18, 5),
            BackColor = Theme.Panel
        };
        var label = Theme.Label(caption, muted: true);
        label.Font = new System.Drawing.Font("Segoe UI", 10.8F);
        label.Dock = DockStyle.Top;
        label.Height = 28;
        label.AutoSize = false;
        control.Font = new System.Drawing.Font("Segoe UI", 13.8F);
        control.Dock = DockStyle.Top;
        control.Margin = Padding.Empty;
        control.Height = 36;
        cell.Controls.Add(control);
        cell.Controls.Add(label);
        table.Controls.Add(cell, column, row);
    }

    public void ShowMonitor() => _editorTabs.SelectedIndex = 3;

    public void ShowPresets()
    {
        _editorTabs.SelectedIndex = 0;
        _encodingPreset.Focus();
        if (_encodingPreset.Enabled && _channel is not null) _encodingPreset.DroppedDown = true;
    }

    /// <summary>
    /// Valid indexes run from 1 to the last preset. Setting 0 first makes SelectedIndexChanged fire
    /// even when that preset was already selected, so its settings are reapplied; the handler
    /// ignores the 0 step.
    /// </summary>
    public void SelectPreset(int index)
    {
        if (_channel is null || !_encodingPreset.Enabled || index < 1 || index >= _encodingPreset.Items.Count)
            return;
        _editorTabs.SelectedIndex = 0;
        _encodingPreset.SelectedIndex = 0;
        _encodingPreset.SelectedIndex = index;
    }

    /// <summary>
    /// Recovery reads Enabled only when auto reconnect and retry forever are both on, and the
    /// input-rate caption changes when the rate is an advertised HLS peak rather than a
    /// measurement.
    /// </summary>
    public void UpdateMonitor(TranscodeChannel? channel)
    {
        _monitorText.Text = channel is null
            ? "Select a stream to view its live diagnostics."
            : $"{channel.Name} · {channel.StatusDisplay}\n\n" +
              $"{(channel.InputBitrateIsAdvertised ? "Advertised HLS peak (not measured download throughput)" : "Measured input rate")}: {channel.InputBitrateDisplay}\n" +
              $"Sender rate: {channel.BitrateDisplay}\n" +
              $"Frames per second: {channel.Fps:N1}\n" +
              $"Encoding speed: {channel.EncodingSpeed:N2}×\n" +
              $"Uptime: {channel.Uptime}\n" +
              $"Expired HLS segments: {channel.HlsSkippedSegments:N0}\n" +
              $"Automatic recovery: {(channel.AutoReconnect && channel.RetryForever ? "Enabled" : "Disabled")}\n\n" +
              "Receiver playback is not verified by the sender.\n" +
              "Open full stream diagnostics from the ⋯ menu for transport warnings and recovery counts.";
    }
}
