/*
 * Hosts a KListControl with 40-pixel rows on a 240×160 form and checks it from outside: it paints
 * the control into a bitmap and samples pixels, and it drives taps and drags through the mouse
 * helpers in Dialogs. Row n covers y = 40n to 40n+39, which is how each tap and pixel position
 * below picks its row. xUnit builds a new instance for each fact, so the form, the list and the
 * click counter start fresh every time, and Dispose closes the form.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace BelteNo.Tests
{
	/// <summary>
	/// The list items draw and select in the touch list that FileSelector uses.
	/// </summary>
	public class KListTests : IDisposable
	{
		private Form form = new Form();
		private KListControl list = new KListControl();
		/// <summary>
		/// Counts SelectedItemClicked raisings; the first fact expects one per tap, so two taps on
		/// rows 0 and 1 give 2.
		/// </summary>
		private int clicks;

		public KListTests()
		{
			form.ClientSize = new Size(240, 160);
			list.ItemHeight = 40;
			list.MaxVelocity = 60;
			list.Size = new Size(240, 160);
			list.ForeColor = Color.Black;
			list.SelectedItemClicked += delegate { clicks++; };
			form.Controls.Add(list);
			form.Show();
		}

		public void Dispose()
		{
			form.Dispose();
		}

		private Color PixelOfRow(int row)
		{
			using (Bitmap bitmap = new Bitmap(240, 160))
			{
				using (Graphics g = Graphics.FromImage(bitmap))
				{
					// OnPaint is protected, so reflection calls it to draw into the test's own
					// Graphics without a message loop.
					typeof(Control).GetMethod("OnPaint", BindingFlags.NonPublic | BindingFlags.Instance)
						.Invoke(list, new object[] { new PaintEventArgs(g, new Rectangle(0, 0, 240, 160)) });
				}
				// Samples three pixels below the row's top edge, so the pixel is inside the row
				// and not on its border; for example, row 2 gives (120, 83).
				return bitmap.GetPixel(120, row * 40 + 3);
			}
		}

		[Fact]
		public void ItemsDrawOneUnderAnotherAndATapSelects()
		{
			list.AddItem("file.txt", "file");
			list.AddItem("folder", "dir", new FolderKListItem(list, null, null));
			CheckedKListItem check = new CheckedKListItem(list, null, null);
			check.Checked = true;
			list.AddItem("Wifi", "wifi", check);
			TxtKListItem txt = new TxtKListItem(list, null, null);
			txt.TextValue = "5";
			list.AddItem("Count", "count", txt);

			Assert.Equal(Color.LightGray.ToArgb(), PixelOfRow(0).ToArgb());
			Assert.Equal(Color.LightYellow.ToArgb(), PixelOfRow(1).ToArgb());
			Assert.Equal(Color.White.ToArgb(), PixelOfRow(2).ToArgb());

			// y=5 lies in row 0, y=45 in row 1, y=85 in row 2 and y=125 in row 3.
			Dialogs.Tap(list, 10, 5);
			Assert.Equal("file", list.SelectedItem.Value);
			Assert.Equal(Color.LightBlue.ToArgb(), PixelOfRow(0).ToArgb());
			Dialogs.Tap(list, 10, 45);
			Assert.Equal("dir", list.SelectedItem.Value);
			Assert.Equal(Color.Yellow.ToArgb(), PixelOfRow(1).ToArgb());
			Assert.Equal(Color.LightGray.ToArgb(), PixelOfRow(0).ToArgb());
			// Bounds are expected to start at row × ItemHeight and span the control's full width.
			Assert.Equal(new Rectangle(0, 40, 240, 40), list.SelectedItem.Bounds);
			Assert.Equal(2, clicks);

			Dialogs.Tap(list, 10, 125);
			Assert.Same(txt, list.SelectedItem);
			txt.BeginEdit();
			TextBox box = Dialogs.Find<TextBox>(list);
			Assert.Equal("5", box.Text);
			box.Text = "8";
			// Tapping another row while the text box is open is expected to commit "8" into
			// TextValue and hide the box.
			Dialogs.Tap(list, 10, 85);
			Assert.Same(check, list.SelectedItem);
			Assert.Equal("8", txt.TextValue);
			Assert.False(box.Visible);

			// Disposing one item leaves the shared pictures and text box to the others and to new ones.
			new CheckedKListItem(list, null, null).Dispose();
			new TxtKListItem(list, null, null).Dispose();
			list.AddItem("More", "more", new TxtKListItem(list, null, null));
			Assert.Equal(Color.White.ToArgb(), PixelOfRow(2).ToArgb());
		}

		[Fact]
		public void ADragScrollsNoFasterThanMaxVelocityAndSelectsNothing()
		{
			for (int i = 0; i < 10; i++)
				list.AddItem("item" + i, i);
			// The drag covers 150 pixels, but scrolling is capped at MaxVelocity 60. The later tap
			// at y=5 then lands at list offset 65, which is inside the second item (40–79), whose
			// value is 1.
			Dialogs.Mouse(list, "OnMouseDown", 10, 150);
			Dialogs.Mouse(list, "OnMouseMove", 10, 0);
			Dialogs.Mouse(list, "OnMouseUp", 10, 0);
			Assert.Null(list.SelectedItem);
			Assert.Equal(0, clicks);
			Dialogs.Tap(list, 10, 5);
			Assert.Equal(1, list.SelectedItem.Value);
		}
	}
}
