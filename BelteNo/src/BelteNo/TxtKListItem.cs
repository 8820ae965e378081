/*
 * A KListControl item that shows a label and an editable text value. Every instance shares one
 * hidden TextBox and one black pen, which are counted through Instances. SelectedControl records
 * which item the TextBox is currently editing. BeginEdit copies the value into the box and shows
 * it. Clearing Selected copies the text back and hides the box. While an item is being edited,
 * TextValue is read live from the box. Render draws a white cell: a selected item gets a border
 * with the box placed at the right, and any other item shows "text (value)".
 */
using System;
using System.Drawing;
using System.Windows.Forms;


namespace BelteNo
{
	public class TxtKListItem : KListControl.IKListItem, IDisposable
	{
		private static TextBox _TxtBox;
		private static TxtKListItem SelectedControl=null;
		private static Pen BlackPen=null;
		/// <summary>
		/// Number of live items; the first constructor creates the shared objects, and the Dispose
		/// that brings it back to zero releases them.
		/// </summary>
		private static int Instances=0;
		public string TextValue{
			get{
				// Only the item being edited reads from the shared box, so every other item keeps
				// its stored value.
				if (SelectedControl==this)
					_TextValue=_TxtBox.Text;
				return _TextValue;
			}
			set{_TextValue=value;}
		}

		/// <summary>
		/// Makes the shared TextBox and pen when no item holds them.
		/// </summary>
		private static void LoadShared()
		{
			if (_TxtBox==null)
			{
				_TxtBox=new TextBox();
				_TxtBox.Visible=false;
			}
			if (BlackPen==null)
				BlackPen=new Pen(Color.Black);
			SelectedControl=null;
		}


		private KListControl m_parent;
		private Rectangle m_bounds;
		private string m_text;
		private object m_value;
		private bool m_selected;
		private int m_x=-1,m_y=-1;
		private string _TextValue="";

		private StringFormat m_stringFormat=new StringFormat();

		public TxtKListItem(KListControl parent, string text, object value)
		{
			// The count is compared before it is incremented, so only the item that finds zero
			// creates the shared objects; a new item made after all were disposed creates them
			// again.
			if (Instances++==0)
				LoadShared();
			// The shared box is added only to the first parent that receives it, so later items in
			// another parent still use a box hosted by the first one.
			if (_TxtBox.Parent==null)
				parent.Controls.Add(_TxtBox);
			m_parent=parent;
			m_text=text;
			m_value=value;

			m_stringFormat.Alignment=StringAlignment.Near;
			m_stringFormat.LineAlignment=StringAlignment.Center;
		}

		/// <summary>
		/// The TextBox and pen are shared, so only the last item disposed releases them.
		/// </summary>
		public virtual void Dispose()
        {
			m_stringFormat.Dispose();
			// The shared objects survive until the last live item is disposed, because the others
			// still draw with them.
			if (--Instances==0)
			{
				if (_TxtBox!=null)
				{
					_TxtBox.Dispose();
					_TxtBox=null;
				}
				if (BlackPen!=null)
				{
					BlackPen.Dispose();
					BlackPen=null;
				}
			}
            SelectedControl=null;
            m_parent=null;
			
		}

		public bool Selected
		{
			get{return m_selected;}
			set
			{
				m_selected=value;
				if (!value)
					if (SelectedControl==this)
					{
							// The text is copied back before SelectedControl is cleared, because
							// after that the getter no longer reads from the box.
							TextValue=_TxtBox.Text;
							SelectedControl=null;
							_TxtBox.Visible=false;
					}
			}
		}

		public void BeginEdit()
		{
			_TxtBox.Text=TextValue;
			SelectedControl=this;
			_TxtBox.Visible=true;
			m_parent.Invalidate();
		}


		public string Text
		{
			get{return m_text;}
			set{m_text=value;}
		}

		public object Value
		{
			get{return m_value;}
			set{m_value=value;}
		}

		public KListControl Parent
		{
			get{return m_parent;}
			set{m_parent=value;}
		}

		public Rectangle Bounds
		{
			get{return m_bounds;}
			set{m_bounds=value;}
		}

		public int XIndex
		{
			get{return m_x;}
			set{m_x=value;}
		}

		public int YIndex
		{
			get{return m_y;}
			set{m_y=value;}
		}



		public virtual void Render(Graphics g,Rectangle bounds)
		{
			using (SolidBrush b=new SolidBrush(Color.White))
				g.FillRectangle(b,bounds);

			if (m_selected)
			{
				Rectangle r=new Rectangle(bounds.X,bounds.Y,bounds.Width,bounds.Height);
				g.DrawRectangle(BlackPen,r);

				if (_TxtBox!=null)
				{
					_TxtBox.Top=bounds.Top+5;
					_TxtBox.Width=70;
					// The box is right-aligned with a 5-pixel margin; for example, Left 0 and
					// Width 240 give 240-70-5 = 165.
					_TxtBox.Left=bounds.Width+bounds.Left-_TxtBox.Width-5;
					_TxtBox.Visible=true;
				}
				
				if (!String.IsNullOrEmpty(m_text))
				{
					using (SolidBrush b2=new SolidBrush(m_parent.ForeColor))
					{
						// The label leaves room for the box; with Width 240 this gives 240-(70-10)
						// = 180, which becomes x+1 and width 178 after the offset and shrink.
						Rectangle r2= new Rectangle(bounds.X,bounds.Y,bounds.Width-(_TxtBox.Width-10),bounds.Height);
						r2.Offset(1,1);
						r2.Width-=2;
						r2.Height-=2;
						g.DrawString(m_text,m_parent.Font,b2,r2,m_stringFormat);
					}
				}
			}
			else
			{
				if (!String.IsNullOrEmpty(m_text))
				{
					using (SolidBrush b2=new SolidBrush(m_parent.ForeColor))
					{
						Rectangle r2= new Rectangle(bounds.X,bounds.Y,bounds.Width-(_TxtBox.Width-10),bounds.Height);
						r2.Offset(1,1);
						r2.Width-=2;
						r2.Height-=2;
						// Both branches read _TxtBox.Width, so the shared box must still exist,
						// meaning at least one item has not been disposed.
						g.DrawString(m_text+" ("+_TextValue+")",m_parent.Font,b2,r2,m_stringFormat);
					}
				}
			}
		}

	}
}
