using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ImageRecompiler;

/// <summary>
/// Double-buffered containers, so the dark pages do not flicker while they resize.
/// </summary>
internal class BufferedPanel : Panel {
    public BufferedPanel() => DoubleBuffered = true;
}

internal sealed class BufferedLayout : TableLayoutPanel {
    public BufferedLayout() => DoubleBuffered = true;
}

/// <summary>
/// The backdrop behind the home and graphics pages. No art ships with the launcher, so it is a
/// blank placeholder that keeps the window's background colour.
/// </summary>
internal sealed class HomeBackdrop : BufferedPanel {
}

/// <summary>
/// Cuts a control's corners to a 6-pixel radius whenever its size changes.
/// </summary>
internal static class Rounding {
    public static void Apply(Control control) {
        const int diameter = 12;
        var bounds = control.ClientRectangle;
        if (bounds.Width < diameter || bounds.Height < diameter) return;
        using var path = new GraphicsPath();
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        var previous = control.Region;
        control.Region = new Region(path);
        previous?.Dispose();
    }
}

internal sealed class RoundedPanel : BufferedPanel {
    protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); Rounding.Apply(this); }
}

internal sealed class RoundedButton : Button {
    protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); Rounding.Apply(this); }
}

internal sealed class RoundedCheckBox : CheckBox {
    protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); Rounding.Apply(this); }
}

/// <summary>
/// The thin bar under the build page's status line. While Running, a segment slides across it
/// to show that a task is busy without a known end.
/// </summary>
internal sealed class BuildProgressBar : Control {
    private readonly Timer timer = new() { Interval = 30 };
    private int offset;

    public BuildProgressBar() {
        DoubleBuffered = true;
        timer.Tick += (_, _) => { offset = (offset + 6) % Math.Max(1, Width + Width / 4); Invalidate(); };
    }

    public bool Running {
        get => timer.Enabled;
        set { timer.Enabled = value; offset = 0; Invalidate(); }
    }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        if (!Running) return;
        using var brush = new SolidBrush(ForeColor);
        e.Graphics.FillRectangle(brush, offset - Width / 4, 0, Width / 4, Height);
    }

    protected override void Dispose(bool disposing) {
        if (disposing) timer.Dispose();
        base.Dispose(disposing);
    }
}
