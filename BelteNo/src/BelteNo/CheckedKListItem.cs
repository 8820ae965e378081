/*
 * Draws one row of a KListControl as a text label with an on/off switch image at its right edge.
 * It also keeps the checked, selected, text, value and position state that the control reads and
 * writes through the item interface. All items share one pair of switch bitmaps and one pen
 * through a static instance count. The constructor loads them when the count rises from zero, and
 * Dispose releases them when it falls back to zero, so every constructed item must be disposed
 * exactly once for the count to stay right.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace BelteNo
{
    public class CheckedKListItem : KListControl.IKListItem, IDisposable
    {
        private bool _Checked = false;
        public bool Checked
        {
            get { return _Checked; }
            set { _Checked = value; }
        }

        /// <summary>
        /// Shared by every item and null while no item is alive; Render skips the switch when OnBmp
        /// is null.
        /// </summary>
        private static Bitmap OnBmp;
        private static Bitmap OffBmp;
        private static Pen BlackPen;
        /// <summary>
        /// Count of live items, raised by each constructor and lowered by each Dispose.
        /// </summary>
        private static int Instances;

        /// <summary>
        /// Loads them when no item holds them, so every item shares one pair of switch bitmaps and
        /// one pen instead of loading the resources per item.
        /// </summary>
        private static void LoadShared()
        {
            // OffBmp is loaded in the same branch, so a non-null OnBmp means both bitmaps exist.
            if (OnBmp == null)
            {
                System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
                OnBmp = new Bitmap(ResourceExtractor.ExtractResource("on-switch", assembly));
                OffBmp = new Bitmap(ResourceExtractor.ExtractResource("off-switch", assembly));
            }

            if (BlackPen == null)
            {
                BlackPen = new Pen(Color.Black);
            }
        }

        private KListControl m_parent;
        private Rectangle m_bounds;
        private StringFormat m_stringFormat = new StringFormat();

        private string m_text;
        private object m_value;
        private bool m_selected;

        /// <summary>
        /// Both start at -1 and change only through XIndex and YIndex.
        /// </summary>
        private int m_x = -1;
        private int m_y = -1;

        public CheckedKListItem(KListControl parent, string text, object value)
        {
            // The post-increment tests the old count, so only an item created while none are alive
            // triggers the load.
            if (Instances++ == 0)
                LoadShared();
            m_parent = parent;
            m_text = text;
            m_value = value;

            // Text is drawn left-aligned and vertically centred within its rectangle.
            m_stringFormat.Alignment = StringAlignment.Near;
            m_stringFormat.LineAlignment = StringAlignment.Center;
        }

        #region IDisposable Members

        /// <summary>
        /// The bitmaps and pen are shared, so only the last item disposed releases them.
        /// </summary>
        public virtual void Dispose()
        {
            m_stringFormat.Dispose();
            // The pre-decrement releases the shared resources only when this call brings the count
            // to zero; disposing one item twice lowers the count twice.
            if (--Instances == 0)
            {
                if (OnBmp != null)
                {
                    OnBmp.Dispose();
                    OnBmp = null;
                }
                if (OffBmp != null)
                {
                    OffBmp.Dispose();
                    OffBmp = null;
                }
                if (BlackPen != null)
                {
                    BlackPen.Dispose();
                    BlackPen = null;
                }
            }
            m_parent = null;
        }

        #endregion

        #region IKListItem Members

        public bool Selected
        {
            get { return m_selected; }
            set { m_selected = value; }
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

        public virtual void Render(System.Drawing.Graphics g, System.Drawing.Rectangle bounds)
        {
            // Filling the whole row first gives the switch, border and text a white background.
            using (SolidBrush sb = new SolidBrush(Color.White))
                g.FillRectangle(sb, bounds);

            if (OnBmp != null)
            {
                ImageAttributes ia = new ImageAttributes();
                // Pure magenta pixels become transparent, so the white fill shows around the
                // switch shape.
                ia.SetColorKey(Color.FromArgb(255, 0, 255), Color.FromArgb(255, 0, 255));

                if (_Checked)
                {
                    // The switch sits 5 pixels in from the right edge and is centred vertically;
                    // for example, width 240, height 40 and a 60x20 bitmap at left 0 and top 0
                    // give x=175, y=10.
                    Rectangle cdrawRect = new Rectangle(bounds.Right - OnBmp.Width - 5, bounds.Top + (bounds.Height - OnBmp.Height) / 2, OnBmp.Width, OnBmp.Height);
                    g.DrawImage(OnBmp, cdrawRect, 0, 0, OnBmp.Width, OnBmp.Height, GraphicsUnit.Pixel, ia);
                }
                else
                {
                    Rectangle cdrawRect = new Rectangle(bounds.Right - OffBmp.Width - 5, bounds.Top + (bounds.Height - OffBmp.Height) / 2, OffBmp.Width, OffBmp.Height);
                    g.DrawImage(OffBmp, cdrawRect, 0, 0, OffBmp.Width, OffBmp.Height, GraphicsUnit.Pixel, ia);
                }
                ia.Dispose();
            }

            if (m_selected)
            {
                Rectangle rec = new Rectangle(bounds.X, bounds.Y, bounds.Width, bounds.Height);
                // Width and height shrink by one because DrawRectangle draws one pixel past the
                // rectangle's size, which would push the right and bottom edges outside the row.
                rec.Width -= 1;
                rec.Height -= 1;
                g.DrawRectangle(BlackPen, rec);
            }

            if (!string.IsNullOrEmpty(m_text))
            {
                using (SolidBrush sb = new SolidBrush(m_parent.ForeColor))
                {
                    // The text area stops short of the switch by the bitmap width plus 10 pixels,
                    // covering the 5-pixel right margin and a 5-pixel gap; for example, width 240
                    // and a 60-pixel bitmap leave 170, then 168 after the inset below.
                    Rectangle rec = new Rectangle(bounds.X, bounds.Y, bounds.Width - (OffBmp.Width + 10), bounds.Height);

                    rec.Offset(1, 1);
                    rec.Width -= 2;
                    rec.Height -= 2;

                    g.DrawString(m_text, m_parent.Font, sb, rec, m_stringFormat);
                }
            }
        }

        #endregion
    }
}
