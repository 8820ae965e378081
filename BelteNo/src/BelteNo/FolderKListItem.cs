/*
 * List row for a folder in a KListControl, holding its caption, a Value of any type, selection
 * state, bounds and grid indexes for the control to set and read. Render fills the row inset by
 * one pixel, yellow when selected and light yellow otherwise, then draws the caption left-aligned
 * and vertically centred in the parent's font and fore colour. It differs from KListItem only in
 * its colours and in insetting the fill as well as the text.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BelteNo
{
  public class FolderKListItem : KListControl.IKListItem, IDisposable
  {
    private KListControl m_parent;
    private Rectangle m_bounds;
    private string m_text;
    private object m_value;
    private bool m_selected;
    private StringFormat m_stringFormat = new StringFormat();
    /// <summary>
    /// Grid position starts at -1 until the control assigns one.
    /// </summary>
    private int m_x = -1;
    private int m_y = -1;

    public FolderKListItem(KListControl parent, string text, object value)
    {
      m_parent = parent;
      m_text = text;
      m_value = value;
      m_stringFormat.Alignment = StringAlignment.Near;
      m_stringFormat.LineAlignment = StringAlignment.Center;
    }

    #region IDisposable Members

    public virtual void Dispose()
    {
      // Drops the parent reference; a later Render with a caption needs Parent again for its font
      // and colour.
      m_parent = null;
    }

    #endregion

    #region IKListItem Members

    public bool Selected
    {
      set { m_selected = value; }
      get { return m_selected; }
    }

    public string Text
    {
      get { return m_text; }
      set { m_text = value; }
    }

    public object Value
    {
      get { return m_value; }
      set { m_value = value; }
    }

    public KListControl Parent
    {
      get { return m_parent; }
      set { m_parent = value; }
    }

    public Rectangle Bounds
    {
      get { return m_bounds; }
      set { m_bounds = value; }
    }
    public int XIndex
    {
      get { return m_x; }
      set { m_x = value; }
    }
    public int YIndex
    {
      get { return m_y; }
      set { m_y = value; }
    }

    public virtual void Render(Graphics g, Rectangle bounds)
    {
      // Bounds of (0,40,240,40) become (1,41,239,39), leaving a one-pixel gap on the top and left
      // edges while the right and bottom edges stay put.
      Rectangle textBounds = new Rectangle(bounds.X, bounds.Y, bounds.Width, bounds.Height);
      textBounds.Offset(1, 1);
      textBounds.Width -= 1;
      textBounds.Height -= 1;
      if (m_selected)
      {
        using (SolidBrush background = new SolidBrush(Color.Yellow))
        {
          g.FillRectangle(background, textBounds);
        }
      }
      else
      {
        using (SolidBrush background = new SolidBrush(Color.LightYellow))
        {
          g.FillRectangle(background, textBounds);
        }
      }

      if (!(string.IsNullOrEmpty(m_text)))
      {
        using (SolidBrush fore = new SolidBrush(m_parent.ForeColor))
        {
          g.DrawString(m_text, m_parent.Font, fore, textBounds, m_stringFormat);
        }
      }
    }
    #endregion
  }
}
