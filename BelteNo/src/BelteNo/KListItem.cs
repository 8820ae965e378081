/*
 * Default list row for a KListControl, storing the caption, a Value, the selection flag, bounds
 * and grid indexes that the control sets and reads. Render paints the whole row light blue when
 * selected and light gray otherwise, then draws any non-empty caption left-aligned and vertically
 * centred in the parent's font and fore colour. Unlike FolderKListItem, the fill covers the full
 * bounds and only the text box is inset.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BelteNo
{
  public class KListItem : KListControl.IKListItem, IDisposable
  {
    private KListControl m_parent;
    private Rectangle m_bounds;
    private string m_text;
    private object m_value;
    private bool m_selected;
    private StringFormat m_stringFormat = new StringFormat();
    /// <summary>
    /// Grid indexes stay -1 until the control assigns them.
    /// </summary>
    private int m_x = -1;
    private int m_y = -1;

    public KListItem(KListControl parent, string text, object value)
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
      // Clears Parent; a later Render with a caption would need it set again.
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
      {
        Rectangle textBounds = new Rectangle(bounds.X, bounds.Y, bounds.Width, bounds.Height);
        if (m_selected)
        {
          using (SolidBrush background = new SolidBrush(Color.LightBlue))
          {
            g.FillRectangle(background, textBounds);
          }
        }
        else
        {
          using (SolidBrush background = new SolidBrush(Color.LightGray))
          {
            g.FillRectangle(background, textBounds);
          }
        }

        if (!(string.IsNullOrEmpty(m_text)))
        {
          using (SolidBrush fore = new SolidBrush(m_parent.ForeColor))
          {
            // For bounds of (0,40,240,40) the text box becomes (1,41,239,39), so captions sit one
            // pixel in from the top-left corner while the fill still covers the whole row.
            textBounds.Offset(1, 1);
            textBounds.Width -= 1;
            textBounds.Height -= 1;
            g.DrawString(m_text, m_parent.Font, fore, textBounds, m_stringFormat);
          }
        }
      }
    }


    #endregion
  }
}
