/*
 * Draws a toolbar button as a gradient capsule holding a white dot and a white label: purple to
 * blue normally, amber on the last day. Set must be called to give it text, state and scale; it
 * sizes the item from the measured text and asks for a repaint. OnPaint then draws from the fields
 * Set stored. In right-to-left mode the dot moves to the right end and the text runs right to
 * left.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace VALNOVIK.Licensing;

// The badge in the toolbar: a capsule with a dot and a label, promoting the
// licence while the trial lasts and flagging the last day in amber.
internal sealed class TrialBadgeItem : ToolStripButton
{
    /// <summary>
    /// _last picks the amber colours; _ar mirrors the layout and switches to the Arabic tooltip.
    /// </summary>
    bool _last, _ar;
    /// <summary>
    /// This is the scale factor, 1 until Set is called, and it never goes below 1.
    /// </summary>
    float _dpi = 1f;

    public TrialBadgeItem()
    {
        Alignment = ToolStripItemAlignment.Right;
        // Set gives the item its size, instead of the strip sizing it.
        AutoSize = false;
        DisplayStyle = ToolStripItemDisplayStyle.None;
        Font = new Font("Segoe UI Semibold", 9F);
        AccessibleRole = AccessibleRole.PushButton;
    }

    public void Set(string text, bool last, bool ar, float dpi)
    {
        Text = text;
        AccessibleName = text;
        ToolTipText = ar ? "الترخيص" : "Licence";
        _last = last;
        _ar = ar;
        // Values below 1 are clamped to 1, so the badge is never drawn smaller than its base size.
        _dpi = Math.Max(1f, dpi);
        var sz = TextRenderer.MeasureText(text, Font);
        // For example, text measuring 60 by 15 at a scale of 1.5 gives a width of 60 + 51 = 111
        // and a height of max(33, 15 + 12) = 33.
        Size = new Size(sz.Width + (int)(34 * _dpi), Math.Max((int)(22 * _dpi), sz.Height + (int)(8 * _dpi)));
        Margin = new Padding((int)(6 * _dpi), (int)(1 * _dpi), (int)(8 * _dpi), (int)(1 * _dpi));
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The capsule height is the smaller of the item height minus 2 and 22 scaled: for a height
        // of 33 at 1.5, min(31, 33) = 31.
        var r = Math.Min(Height - 2, (int)(22 * _dpi));
        var rect = new Rectangle(0, (Height - r) / 2, Width - 1, r);
        using var path = new GraphicsPath();
        var d = r;   // fully rounded ends regardless of width
        // The left arc sweeps from 90 to 270 degrees and the right arc from 270 back to 90;
        // CloseFigure joins them with the straight top and bottom edges.
        path.AddArc(rect.X, rect.Y, d, d, 90, 180);
        path.AddArc(rect.Right - d, rect.Y, d, d, 270, 180);
        path.CloseFigure();
        var top = _last ? Color.FromArgb(245, 158, 11) : Color.FromArgb(139, 107, 255);
        var bot = _last ? Color.FromArgb(232, 113, 10) : Color.FromArgb(79, 123, 255);
        // Math.Max keeps the brush rectangle at least 1 wide and 1 high, because
        // LinearGradientBrush rejects an empty rectangle.
        using (var brush = new LinearGradientBrush(new Rectangle(rect.X, rect.Y, Math.Max(1, rect.Width), Math.Max(1, rect.Height)), top, bot, LinearGradientMode.Horizontal))
            g.FillPath(brush, path);
        // When the item is hovered, a translucent white layer lightens the whole capsule.
        if (Selected)
            using (var hover = new SolidBrush(Color.FromArgb(40, 255, 255, 255)))
                g.FillPath(hover, path);
        // The mark: a plain dot, with the text to its right in a left to right
        // layout and to its left otherwise.
        var dia = (int)(6 * _dpi);
        // pad is the gap from the capsule's end to the dot.
        var pad = (int)(11 * _dpi);
        using (var dot = new SolidBrush(Color.FromArgb(230, 255, 255, 255)))
            g.FillEllipse(dot, _ar ? rect.Right - pad - dia : rect.X + pad, rect.Y + (r - dia) / 2, dia, dia);
        // The text gets the width minus both pads, the dot and a 6-unit gap: at a scale of 1 and a
        // width of 100, that is 100 - 22 - 6 - 6 = 66.
        var textRect = _ar
            ? new Rectangle(rect.X + pad, rect.Y, rect.Width - pad * 2 - dia - (int)(6 * _dpi), r)
            : new Rectangle(rect.X + pad + dia + (int)(6 * _dpi), rect.Y, rect.Width - pad * 2 - dia - (int)(6 * _dpi), r);
        // EndEllipsis cuts text that is too long for the box and adds an ellipsis.
        var flags = TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | (_ar ? TextFormatFlags.RightToLeft : 0);
        TextRenderer.DrawText(g, Text, Font, textRect, Color.White, flags);
    }
}
