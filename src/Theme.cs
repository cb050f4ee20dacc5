/*
 * Shared colours, fonts and button factories that give the forms one look. Primary and Secondary
 * build flat buttons from these values, and CardPanel, SecretBox and HeaderBar are small control
 * subclasses styled from the same palette. Each font is a single static instance that every
 * control given it shares.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Podgotvitelyat
{
  internal static class Theme
  {
    public static readonly Color Back = Color.FromArgb(246, 245, 240);
    public static readonly Color Card = Color.White;
    public static readonly Color Border = Color.FromArgb(216, 213, 204);
    public static readonly Color Head = Color.FromArgb(19, 42, 49);
    public static readonly Color HeadSub = Color.FromArgb(201, 214, 211);
    public static readonly Color Accent = Color.FromArgb(12, 138, 99);
    public static readonly Color AccentHover = Color.FromArgb(10, 112, 82);
    public static readonly Color Text = Color.FromArgb(19, 42, 49);
    public static readonly Color Muted = Color.FromArgb(58, 85, 96);
    public static readonly Color Ok = Color.FromArgb(21, 128, 61);
    public static readonly Color Bad = Color.FromArgb(185, 28, 28);
    public static readonly Color Warn = Color.FromArgb(180, 110, 20);

    public static readonly Font Base = new Font("Segoe UI", 10f);
    public static readonly Font Label = new Font("Segoe UI Semibold", 10f);
    public static readonly Font Hint = new Font("Segoe UI", 9f);
    public static readonly Font Section = new Font("Segoe UI Semibold", 12f);
    public static readonly Font Title = new Font("Segoe UI Semibold", 16f);
    public static readonly Font Sub = new Font("Segoe UI", 9.5f);
    public static readonly Font Mono = new Font("Consolas", 10f);

    public static Button Primary(string text)
    {
      var b = new Button
      {
        Text = text, FlatStyle = FlatStyle.Flat, BackColor = Accent, ForeColor = Color.White,
        Font = Label, AutoSize = true, MinimumSize = new Size(140, 38), Padding = new Padding(14, 2, 14, 2),
        Cursor = Cursors.Hand
      };
      b.FlatAppearance.BorderSize = 0;
      b.FlatAppearance.MouseOverBackColor = AccentHover;
      // A flat button keeps its fixed BackColor when disabled, so the handler swaps in gray when
      // Enabled goes false and Accent when it comes back.
      b.EnabledChanged += delegate { b.BackColor = b.Enabled ? Accent : Color.FromArgb(156, 163, 175); };
      return b;
    }

    public static Button Secondary(string text)
    {
      var b = new Button
      {
        Text = text, FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = Text,
        Font = Base, AutoSize = true, MinimumSize = new Size(120, 38), Padding = new Padding(12, 2, 12, 2),
        Cursor = Cursors.Hand
      };
      // Secondary buttons show a Border-coloured outline and a near-white hover fill instead of
      // the Accent fill that Primary uses.
      b.FlatAppearance.BorderColor = Border;
      b.FlatAppearance.MouseOverBackColor = Color.FromArgb(249, 250, 251);
      return b;
    }
  }

  /// <summary>
  /// A top-down column that grows and shrinks to fit its children, with an optional section title
  /// as its first control.
  /// </summary>
  internal sealed class CardPanel : FlowLayoutPanel
  {
    public CardPanel(string title)
    {
      FlowDirection = FlowDirection.TopDown;
      WrapContents = false;
      AutoSize = true;
      AutoSizeMode = AutoSizeMode.GrowAndShrink;
      BackColor = Theme.Card;
      Padding = new Padding(18, 12, 18, 14);
      Margin = new Padding(0, 0, 0, 12);
      if (!string.IsNullOrEmpty(title))
        Controls.Add(new Label { Text = title, Font = Theme.Section, ForeColor = Theme.Accent, AutoSize = true, Margin = new Padding(0, 0, 0, 6) });
      // ResizeRedraw makes the whole panel repaint on each size change, so the frame and stripe
      // from OnPaint follow the new edges.
      SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
    }
    protected override void OnPaint(PaintEventArgs e)
    {
      base.OnPaint(e);
      // A pen covers one pixel more than the given width and height, so Width - 1 and Height - 1
      // keep the right and bottom edges inside the panel.
      using (var p = new Pen(Theme.Border)) e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
      // A 4-pixel Accent stripe runs down the full left edge, drawn over the frame.
      using (var b = new SolidBrush(Theme.Accent)) e.Graphics.FillRectangle(b, 0, 0, 4, Height);
    }
  }

  /// <summary>
  /// A masked text box. The text is read and set through Secret, so callers name what they hold.
  /// </summary>
  internal sealed class SecretBox : TextBox
  {
    public SecretBox() { UseSystemPasswordChar = true; }
    /// <summary>
    /// Setting null stores "", so reading Secret back gives an empty string rather than null.
    /// </summary>
    public string Secret { get { return Text; } set { Text = value ?? ""; } }
  }

  /// <summary>
  /// A fixed 72-pixel dark band docked at the top, with a large title and a smaller subtitle line
  /// below it.
  /// </summary>
  internal sealed class HeaderBar : Panel
  {
    private readonly Label _title = new Label
    {
      AutoSize = true, Font = Theme.Title, ForeColor = Color.White, BackColor = Color.Transparent,
      Location = new Point(20, 10)
    };
    private readonly Label _sub = new Label
    {
      AutoSize = true, Font = Theme.Sub, ForeColor = Theme.HeadSub, BackColor = Color.Transparent,
      Location = new Point(22, 44)
    };
    public HeaderBar()
    {
      Dock = DockStyle.Top;
      Height = 72;
      BackColor = Theme.Head;
      Controls.Add(_title);
      Controls.Add(_sub);
    }
    /// <summary>
    /// A null subtitle is shown as an empty line.
    /// </summary>
    public void Set(string title, string sub) { _title.Text = title; _sub.Text = sub ?? ""; }
  }
}
