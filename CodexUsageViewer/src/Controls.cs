/*
 * Provides two Windows Forms controls that draw themselves in the app's palette colors.
 * ThemeComboBox paints its closed face in OnPaint (fill, a border chosen by background brightness,
 * clipped text, a drop arrow and a focus rectangle) and draws each dropdown row in OnDrawItem.
 * ThemedInputBorder hosts a borderless TextBox and centers it with DPI-scaled side padding in
 * OnLayout. It paints a DPI-scaled edge whose color switches when the editor gains or loses focus.
 * Until ApplyPalette is called, the edge uses the light palette.
 */
namespace CodexUsageViewer;

using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>
/// Owner-drawn combo box that follows the app palette instead of relying on the OS dark or light theme.
/// </summary>
internal sealed class ThemeComboBox : ComboBox
{
    /// <summary>
    /// UserPaint with AllPaintingInWmPaint sends painting of the closed box through OnPaint, while
    /// OwnerDrawFixed sends each dropdown row through OnDrawItem.
    /// </summary>
    public ThemeComboBox() {
        DropDownStyle = ComboBoxStyle.DropDownList;
        DrawMode = DrawMode.OwnerDrawFixed;
        FlatStyle = FlatStyle.Flat;
        SetStyle(
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.UserPaint,
            true);
    }

    protected override void OnPaint(PaintEventArgs e) {
        e.Graphics.Clear(BackColor);

        // A background with brightness under 0.5 counts as dark and takes the dark palette's
        // border; otherwise the light border is used.
        using var border = new Pen(BackColor.GetBrightness() < .5f ? ThemePalette.DarkPalette.Border : ThemePalette.Light.Border);
        e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        // The text area stops 28 px short of the right edge to leave room for the arrow, and
        // Math.Max keeps its width from going negative on very narrow boxes.
        TextRenderer.DrawText(
            e.Graphics,
            Text,
            Font,
            new Rectangle(5, 1, Math.Max(0, Width - 28), Height - 2),
            ForeColor,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

        int midY = Height / 2;
        using (var arrow = new SolidBrush(ForeColor)) {
            // This is a downward triangle 8 px wide (Width-17 to Width-9) and 4 px tall around
            // midY, with its tip at Width-13.
            e.Graphics.FillPolygon(arrow, [
                new Point(Width - 17, midY - 2),
                new Point(Width - 9, midY - 2),
                new Point(Width - 13, midY + 2)
            ]);
        }
        if (Focused) {
            ControlPaint.DrawFocusRectangle(
                e.Graphics,
                new Rectangle(3, 3, Math.Max(0, Width - 25), Math.Max(0, Height - 6)),
                ForeColor,
                BackColor);
        }
        base.OnPaint(e);
    }

    protected override void OnDrawItem(DrawItemEventArgs e) {
        bool selected = e.State.HasFlag(DrawItemState.Selected);
        using var background = new SolidBrush(selected ? SystemColors.Highlight : BackColor);
        e.Graphics.FillRectangle(background, e.Bounds);
        // A negative index falls back to the control's Text, since there is no item to read.
        string label = e.Index >= 0 ? GetItemText(Items[e.Index]) : Text;
        TextRenderer.DrawText(
            e.Graphics,
            label,
            Font,
            e.Bounds,
            selected ? SystemColors.HighlightText : ForeColor,
            TextFormatFlags.VerticalCenter);
        e.DrawFocusRectangle();
        base.OnDrawItem(e);
    }
}

// Borders are painted after the editor because a painted parent is otherwise hidden by the child text box.
internal sealed class ThemedInputBorder : Panel {
    private readonly TextBox _editor;
    private ThemePalette _palette = ThemePalette.Light;

    public ThemedInputBorder(TextBox editor) {
        _editor = editor;
        Tag = "surface";
        TabStop = false;
        DoubleBuffered = true;
        SetStyle(ControlStyles.ResizeRedraw, true);
        editor.BorderStyle = BorderStyle.None;
        editor.Dock = DockStyle.None;
        editor.Margin = Padding.Empty;
        editor.GotFocus += (_, _) => Invalidate();
        editor.LostFocus += (_, _) => Invalidate();
        editor.FontChanged += (_, _) => PerformLayout();
        Controls.Add(editor);
    }

    internal void ApplyPalette(ThemePalette palette) {
        _palette = palette;
        BackColor = palette.Surface;
        _editor.BackColor = palette.Surface;
        _editor.ForeColor = palette.Text;
        Invalidate();
    }

    // Control.DeviceDpi (.NET 4.7) is missing from Mono's Windows Forms; the screen's Graphics
    // gives the DPI on both, without creating a handle.
    private new int DeviceDpi { get { using var graphics = Graphics.FromHwnd(IntPtr.Zero); return (int)graphics.DpiX; } }

    protected override void OnLayout(LayoutEventArgs e) {
        base.OnLayout(e);
        // Layout may fire before the constructor has stored the editor, so a null editor is
        // skipped.
        if (_editor is null) {
            return;
        }
        // Side padding is 6 px scaled by DPI and never below 4: at 144 DPI it gives 9.
        int padding = Math.Max(4, (int)Math.Round(6 * DeviceDpi / 96.0));
        int editorHeight = _editor.PreferredHeight;
        // The editor is centered vertically but kept at least 1 px from the top, and its width
        // shrinks to zero rather than going negative.
        _editor.SetBounds(
            padding,
            Math.Max(1, (ClientSize.Height - editorHeight) / 2),
            Math.Max(0, ClientSize.Width - padding * 2),
            editorHeight);
    }

    protected override void OnMouseDown(MouseEventArgs e) {
        base.OnMouseDown(e);
        // Clicks on the padding around the editor move focus into it.
        _editor.Focus();
    }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        // Edge thickness scales with DPI: 1 px at 96, and 2 px at 144 (1.5 rounds to 2) or 192.
        int thickness = Math.Max(1, (int)Math.Round(DeviceDpi / 96.0));
        // The focused editor gets Muted edges and otherwise Border; the GotFocus and LostFocus
        // handlers invalidate so this repaints.
        using var edge = new SolidBrush(_editor.Focused ? _palette.Muted : _palette.Border);
        e.Graphics.FillRectangle(edge, 0, 0, ClientSize.Width, thickness);
        e.Graphics.FillRectangle(edge, 0, ClientSize.Height - thickness, ClientSize.Width, thickness);
        e.Graphics.FillRectangle(edge, 0, 0, thickness, ClientSize.Height);
        e.Graphics.FillRectangle(edge, ClientSize.Width - thickness, 0, thickness, ClientSize.Height);
    }
}
