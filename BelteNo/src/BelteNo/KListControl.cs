/*
 * Shows a vertical list that is scrolled and tapped by touch. Items are stacked in the order they
 * were added, and each one's place is its YIndex times ItemHeight minus the scroll offset
 * m_offset. OnPaint and the tap hit test both use that offset. A press, a move and a release work
 * as one gesture: OnMouseDown records the start, OnMouseMove turns the gesture into a drag once it
 * has moved TapDistance pixels, and OnMouseUp selects the item under the finger only when no drag
 * happened.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace BelteNo
{
  /// <summary>
  /// Touch list. Items stand one under another, ItemHeight tall, and each draws itself. A tap
  /// selects an item and raises SelectedItemClicked; a drag scrolls the list, at most MaxVelocity
  /// pixels per move.
  /// </summary>
  public class KListControl : UserControl
  {
    public interface IKListItem
    {
      KListControl Parent { get; set; }
      Rectangle Bounds { get; set; }
      string Text { get; set; }
      object Value { get; set; }
      bool Selected { get; set; }
      int XIndex { get; set; }
      int YIndex { get; set; }
      void Render(Graphics g, Rectangle bounds);
    }

    public enum KListLayout
    {
      Vertical
    }

    /// <summary>
    /// A press that moves less than this many pixels is a tap.
    /// </summary>
    private const int TapDistance = 5;

    private List<IKListItem> m_items = new List<IKListItem>();
    private IKListItem m_selected;
    /// <summary>
    /// Pixels the list is scrolled down. OnMouseMove keeps it between 0 and the content height
    /// minus the control height.
    /// </summary>
    private int m_offset;
    /// <summary>
    /// Y at the press. Only this point decides tap versus drag, while m_lastY follows every move so
    /// each step scrolls by the distance since the last move.
    /// </summary>
    private int m_pressY;
    private int m_lastY;
    private bool m_pressed;
    private bool m_dragged;

    public int ItemHeight = 40;
    public int MaxVelocity = 60;
    /// <summary>
    /// The new keyword makes this field hide the Layout event inherited from Control.
    /// </summary>
    public new KListLayout Layout = KListLayout.Vertical;

    public event EventHandler SelectedItemClicked;

    public KListControl()
    {
      // Double buffering keeps the repeated Invalidate calls during a drag from flickering.
      SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
    }

    public IKListItem SelectedItem
    {
      get { return m_selected; }
    }

    public void Clear()
    {
      m_items.Clear();
      m_selected = null;
      m_offset = 0;
      Invalidate();
    }

    public void AddItem(string text, object value)
    {
      AddItem(text, value, new KListItem(this, text, value));
    }

    public void AddItem(string text, object value, IKListItem item)
    {
      item.Parent = this;
      item.Text = text;
      item.Value = value;
      item.XIndex = 0;
      // YIndex must match the item's index in m_items, because OnMouseUp turns a Y position
      // straight into a list index.
      item.YIndex = m_items.Count;
      m_items.Add(item);
      Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      e.Graphics.Clear(BackColor);
      foreach (IKListItem item in m_items)
      {
        Rectangle bounds = new Rectangle(0, item.YIndex * ItemHeight - m_offset, Width, ItemHeight);
        // Bounds is updated for every item, even one outside the clip rectangle, so each item
        // knows where it is now.
        item.Bounds = bounds;
        if (bounds.IntersectsWith(e.ClipRectangle))
        {
          item.Render(e.Graphics, bounds);
        }
      }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
      base.OnMouseDown(e);
      m_pressed = true;
      m_dragged = false;
      m_pressY = m_lastY = e.Y;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
      base.OnMouseMove(e);
      if (!m_pressed)
      {
        return;
      }
      // Once set, m_dragged stays true until the next press, so returning to the start point still
      // does not make the gesture a tap.
      if (Math.Abs(e.Y - m_pressY) >= TapDistance)
      {
        m_dragged = true;
      }
      if (m_dragged)
      {
        // The step is clamped to ±MaxVelocity. A move from Y 200 to Y 100 asks for 100 and scrolls
        // 60.
        int step = Math.Max(-MaxVelocity, Math.Min(MaxVelocity, m_lastY - e.Y));
        // Take 10 items 40 tall in a control 294 high: maxOffset is 400 - 294 = 106. A list
        // shorter than the control gets 0 and cannot scroll.
        int maxOffset = Math.Max(0, m_items.Count * ItemHeight - Height);
        m_offset = Math.Max(0, Math.Min(maxOffset, m_offset + step));
        m_lastY = e.Y;
        Invalidate();
      }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
      base.OnMouseUp(e);
      if (!m_pressed)
      {
        return;
      }
      m_pressed = false;
      if (m_dragged)
      {
        return;
      }
      // Take Y 50 and offset 30: (50 + 30) / 40 = 2. Integer division rounds toward zero, so a
      // negative Y such as -10 would also give 0, hence the e.Y < 0 test.
      int index = (e.Y + m_offset) / ItemHeight;
      if (e.Y < 0 || index >= m_items.Count)
      {
        return;
      }
      if (m_selected != null)
      {
        m_selected.Selected = false;
      }
      m_selected = m_items[index];
      m_selected.Selected = true;
      Invalidate();
      if (SelectedItemClicked != null)
      {
        SelectedItemClicked(this, EventArgs.Empty);
      }
    }
  }
}
