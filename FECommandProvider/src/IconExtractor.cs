/*
 * Rebuilds an .ico file in memory from an executable's resources. Resources.Of finds the resource
 * section's file position. Find then walks the three directory levels (type, name, language). The
 * group icon at the given position supplies the header and entries, and each entry's image is
 * fetched by its id. The directory is rewritten with file offsets, the images are appended, and
 * the Icon constructor picks the image nearest the asked size.
 */
using System;
using System.Drawing;
using System.IO;

namespace FECommandProvider
{
	/// <summary>
	/// Reads icons from the resources of a program or library file.
	/// </summary>
	public class IconExtractor
	{
		private const int RT_ICON = 3;
		private const int RT_GROUP_ICON = 14;

		/// <summary>
		/// The icon group at that index, 32 pixels wide when large and 16 otherwise; null when the
		/// file has no such icon.
		/// </summary>
		public static Icon ExtractIconFromExe(string file, bool large, int index)
		{
			byte[] image;
			try
			{
				image = File.ReadAllBytes(file);
			}
			catch (IOException)
			{
				return null;
			}
			Resources resources = Resources.Of(image);
			if (resources == null)
				return null;
			byte[] group = resources.Find(RT_GROUP_ICON, index, 0);
			if (group == null)
				return null;
			// The image count sits at byte 4 of the group header, after the 2-byte reserved and
			// type fields; those 6 bytes are copied unchanged.
			int count = BitConverter.ToUInt16(group, 4);
			MemoryStream ico = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(ico);
			writer.Write(group, 0, 6);
			byte[][] icons = new byte[count][];
			// The .ico directory uses 16 bytes per entry, while the resource group uses 14. With 3
			// images the first one starts at 6 + 48 = 54.
			int offset = 6 + count * 16;
			for (int i = 0; i < count; i++)
			{
				int entry = 6 + i * 14;
				// The entry's last 2 bytes are the image's resource id. A missing image becomes an
				// empty array with a size of 0.
				icons[i] = resources.Find(RT_ICON, -1, BitConverter.ToUInt16(group, entry + 12)) ?? new byte[0];
				// The first 8 bytes run from width to bit count. The two int writes then add the
				// 4-byte size and 4-byte file offset that .ico needs in place of the id.
				writer.Write(group, entry, 8);
				writer.Write(icons[i].Length);
				writer.Write(offset);
				offset += icons[i].Length;
			}
			foreach (byte[] icon in icons)
				writer.Write(icon);
			ico.Position = 0;
			int size = large ? 32 : 16;
			return new Icon(ico, size, size);
		}

		public static Bitmap GetBitmap(Icon icon)
		{
			return icon.ToBitmap();
		}

		/// <summary>
		/// The resource section of a PE image.
		/// </summary>
		private class Resources
		{
			private byte[] image;
			private int root;
			private int delta;

			public static Resources Of(byte[] image)
			{
				if (image.Length < 0x40 || image[0] != 'M' || image[1] != 'Z')
					return null;
				// The header offset is read at 0x3c and must point at the PE signature.
				int pe = BitConverter.ToInt32(image, 0x3c);
				if (pe < 0 || pe + 24 > image.Length || BitConverter.ToUInt32(image, pe) != 0x4550)
					return null;
				int optional = pe + 24;
				// The section table follows the optional header, whose size is stored at pe + 20.
				// The section count is read at pe + 6.
				int sections = optional + BitConverter.ToUInt16(image, pe + 20);
				// PE32+ images (magic 0x20b) have a longer optional header, so the data
				// directories start at 112 rather than 96. The resource directory is entry 2, 8
				// bytes each.
				int directory = optional + (BitConverter.ToUInt16(image, optional) == 0x20b ? 112 : 96) + 2 * 8;
				int rva = BitConverter.ToInt32(image, directory);
				for (int i = 0; i < BitConverter.ToUInt16(image, pe + 6); i++)
				{
					int section = sections + i * 40;
					int va = BitConverter.ToInt32(image, section + 12);
					int raw = BitConverter.ToInt32(image, section + 20);
					if (rva != 0 && rva >= va && rva < va + BitConverter.ToInt32(image, section + 16))
					{
						Resources r = new Resources();
						r.image = image;
						// Adding delta to an RVA inside this section gives its file offset.
						r.delta = raw - va;
						r.root = rva + r.delta;
						return r;
					}
				}
				return null;
			}

			/// <summary>
			/// The entry of a directory at that position (index), or with that id when index is -1.
			/// </summary>
			private int Entry(int dir, int index, int id)
			{
				// The named and id entry counts are added, because both kinds of entry follow the
				// 16-byte directory header.
				int entries = BitConverter.ToUInt16(image, dir + 12) + BitConverter.ToUInt16(image, dir + 14);
				for (int i = 0; i < entries; i++)
				{
					int entry = dir + 16 + i * 8;
					if (index == i || (index == -1 && BitConverter.ToInt32(image, entry) == id))
						return root + (BitConverter.ToInt32(image, entry + 4) & 0x7FFFFFFF);
				}
				return -1;
			}

			public byte[] Find(int type, int index, int id)
			{
				int dir = Entry(root, -1, type);
				// The third level is the language, and the first one listed is taken.
				if (dir < 0 || (dir = Entry(dir, index, id)) < 0 || (dir = Entry(dir, 0, 0)) < 0)
					return null;
				// The data entry holds the data's RVA and size, and delta converts that RVA to a
				// file position.
				int data = BitConverter.ToInt32(image, dir) + delta;
				byte[] bytes = new byte[BitConverter.ToInt32(image, dir + 4)];
				Array.Copy(image, data, bytes, 0, bytes.Length);
				return bytes;
			}
		}
	}
}
