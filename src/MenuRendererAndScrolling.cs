/*
 * Gives WinForms menus a flat, rounded look from the shared Theme and sends mouse-wheel input to
 * the scrollable container under the pointer rather than the focused control. The color table
 * feeds Theme colors to the professional renderer. The renderer draws its own rounded backgrounds
 * for active items and for resting menu-bar items, and leaves every other item to the base
 * drawing. The message filter acts on wheel messages only once it is added to the application's
 * message loop. It scrolls the nearest auto-scrolling ancestor whose content overflows. The panel
 * is an auto-scrolling fill panel that does not jump to a child when that child gets focus.
 */
using System.Runtime.InteropServices;

namespace FennoRio.TcpTweaker;

/// <summary>
/// Each gradient's begin and end colors are the same, so drop-downs, image margins and the strip
/// render as solid fills with no gradient.
/// </summary>
public sealed class FennoRioColorTable : ProfessionalColorTable
{
    public override Color MenuItemSelected => Color.FromArgb(232, 242, 255);
    public override Color MenuItemSelectedGradientBegin => Color.FromArgb(232, 242, 255);
    public override Color MenuItemSelectedGradientEnd => Color.FromArgb(232, 242, 255);
    public override Color MenuItemPressedGradientBegin => Color.FromArgb(215, 232, 252);
    public override Color MenuItemPressedGradientEnd => Color.FromArgb(215, 232, 252);
    public override Color ToolStripDropDownBackground => Theme.Surface;
    public override Color ImageMarginGradientBegin => Theme.Surface;
    public override Color ImageMarginGradientMiddle => Theme.Surface;
    public override Color ImageMarginGradientEnd => Theme.Surface;
    public override Color MenuBorder => Theme.Border;
    public override Color MenuItemBorder => Theme.Cobalt;
    public override Color SeparatorDark => Theme.LightBorder;
    public override Color SeparatorLight => Theme.Surface;
    public override Color MenuStripGradientBegin => Theme.Surface;
    public override Color MenuStripGradientEnd => Theme.Surface;
}

public sealed class FennoRioMenuRenderer : ToolStripProfessionalRenderer
{
    /// <summary>
    /// Handing the table to the base renderer makes every part this class does not override use
    /// these colors.
    /// </summary>
    public FennoRioMenuRenderer() : base(new FennoRioColorTable()) { }

    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
    {
        // The highlight is inset 3 px on each side and 2 px top and bottom: a 100×24 item gets the
        // rectangle (3, 2, 94, 20) with corner radius 6.
        if (e.Item.Selected || e.Item.Pressed)
        {
            // Rounded pill highlight for active menus.
            using var path = Theme.CreateRoundedPath(new Rectangle(3, 2, e.Item.Width - 6, e.Item.Height - 4), 6);
            using var fill = new SolidBrush(e.Item.Pressed ? Color.FromArgb(212, 233, 254) : Color.FromArgb(232, 244, 255));
            using var border = new Pen(Theme.Cobalt, 1f);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            e.Graphics.FillPath(fill, path);
            e.Graphics.DrawPath(border, path);
            return;
        }

        // Only top-level items of a menu bar reach this branch while inactive; drop-down items
        // fall through to the base renderer and the color table.
        if (e.Item.Owner is MenuStrip)
        {
            // Flat rounded rest state so the menu bar reads like segmented tabs.
            using var path = Theme.CreateRoundedPath(new Rectangle(3, 3, e.Item.Width - 6, e.Item.Height - 6), 6);
            using var hover = new SolidBrush(Color.FromArgb(246, 250, 254));
            using var border = new Pen(Theme.LightBorder, 1f);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            e.Graphics.FillPath(hover, path);
            e.Graphics.DrawPath(border, path);
            return;
        }

        base.OnRenderMenuItemBackground(e);
    }
}

public sealed class MouseWheelMessageFilter : IMessageFilter
{
    private const int WM_MOUSEWHEEL = 0x020A;

    [DllImport("user32.dll")]
    private static extern IntPtr WindowFromPoint(Point pt);

    public bool PreFilterMessage(ref Message m)
    {
        if (m.Msg == WM_MOUSEWHEEL)
        {
            // Cursor.Position and WindowFromPoint both use screen coordinates, so the window found
            // is the one under the pointer.
            IntPtr hWnd = WindowFromPoint(Cursor.Position);
            if (hWnd != IntPtr.Zero)
            {
                // For a window that is not a WinForms control this is null, and the filter passes
                // the message on.
                Control? target = Control.FromHandle(hWnd);

                // Gracefully disengage global wheel interception for widgets with native scrolling
                if (target is TextBox tb && tb.Multiline) return false;
                if (target is DataGridView) return false;
                // A list box scrolls itself only when it has more items than visible rows: 100 px
                // of client height with 16 px items gives 6 rows, so 7 or more items are left
                // alone. Math.Max guards against an item height of 0.
                if (target is ListBox lb && lb.Items.Count > lb.ClientSize.Height / Math.Max(1, lb.ItemHeight)) return false;

                Control? current = target;
                // Walks outward through the parents; a container whose content fits is skipped so
                // that an outer one can scroll.
                while (current != null)
                {
                    if (current is ScrollableControl sc && sc.AutoScroll && sc.Visible)
                    {
                        if (sc.DisplayRectangle.Height > sc.ClientSize.Height)
                        {
                            // The signed wheel delta is the high word of WParam: a raw 0xFF88 is
                            // 65416, which becomes −120 after the sign fix.
                            int delta = (int)((m.WParam.ToInt64() >> 16) & 0xFFFF);
                            if (delta > 32767) delta -= 65536;

                            // AutoScrollPosition reads back as negative offsets, so negating it
                            // gives the distance scrolled down.
                            int currentY = -sc.AutoScrollPosition.Y;
                            // One 120-unit notch moves 55 px; a smaller delta (touchpad,
                            // high-resolution wheel) moves its share of that.
                            int scrollStep = delta * 55 / 120;
                            // A positive delta (wheel pushed away) lowers Y and scrolls up. A
                            // delta of −120 moves 55 px down, clamped between the top and the
                            // content height minus the viewport height.
                            int newY = Math.Clamp(currentY - scrollStep, 0, Math.Max(0, sc.DisplayRectangle.Height - sc.ClientSize.Height));
                            // The setter takes positive values, so the X offset is negated to keep
                            // the horizontal position unchanged.
                            sc.AutoScrollPosition = new Point(-sc.AutoScrollPosition.X, newY);
                            // Returning true consumes the message, so the control under the
                            // pointer does not scroll as well.
                            return true;
                        }
                    }
                    current = current.Parent;
                }
            }
        }
        return false;
    }
}

public class SmoothScrollPanel : Panel
{
    public SmoothScrollPanel()
    {
        Dock = DockStyle.Fill;
        AutoScroll = true;
        DoubleBuffered = true;
        // Painting is double-buffered and whole redraws happen on resize, which avoids flicker
        // while scrolling.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
    }

    /// <summary>
    /// WinForms scrolls to this point when a child is activated; returning the current position
    /// leaves the view where it is.
    /// </summary>
    protected override Point ScrollToControl(Control activeControl)
    {
        // Return current scroll position unaltered to stop auto-scrolling snap-back
        return AutoScrollPosition;
    }
}
