/*
 * Reads past a versioned block of display settings without keeping any value, so its only effect
 * is to move the reader to the end of the block. After a dropped int32 and the double version, it
 * follows one of two base layouts, one for versions before 2 and one for versions from 2 on. It
 * then walks a ladder of version tests, each adding fields at the end. The tests run in ascending
 * version order to match the stored field order, so the read sequence must not be reordered.
 */
namespace Xfe.Services.XfdImport;

public class XFDDisplay
{
	public void Import(XFDBinaryReader Reader)
	{
		Reader.ReadInt32();
		double version = Reader.ReadDouble();
		// Only blocks at version 2 or later reach the loops that use this count, and those blocks
		// first recompute it.
		long seriesCount = 14L;
		if (version < 2)
		{
			Reader.ReadInt32();
			if (version < 1.2)
			{
				Reader.ReadSingle();
				Reader.ReadSingle();
				Reader.ReadSingle();
				Reader.ReadSingle();
			}
			Reader.ReadBytes(16);
			if (version >= 1.1)
			{
				long flagCount = Reader.ReadInt32();
				for (int i = 0; i < flagCount; i++)
				{
					Reader.ReadBoolean();
				}
			}
			if (version >= 1.2)
			{
				long numBytes = Reader.ReadInt32();
				// The count is a number of 4-byte items; for example, 3 skips 12 bytes.
				Reader.ReadBytes((int)(numBytes * 4));
			}
		}
		else
		{
			for (int j = 0; j < 3; j++)
			{
				Reader.ReadInt32();
				Reader.ReadInt32();
			}
			Reader.ReadInt32();
			// Series count by version: below 3.7 gives 8, up to 3.9 gives 10, up to 5.9 gives 11,
			// up to 6.1 gives 13, and above that 14. For example, version 5.0 gives 11.
			seriesCount = (version < 3.7 ? 8L : ((!(version <= 3.9)) ? ((!(version <= 5.9)) ? ((!(version <= 6.1)) ? 14 : 13) : 11) : 10));
			for (int k = 0; k < seriesCount; k++)
			{
				// Below 2.3 the loop stops after reading the entry at k = 6, so seven entries are
				// read even though the count is 8.
				if (version < 2.3 && k == 6)
				{
					Reader.ReadSingle();
					Reader.ReadSingle();
					Reader.ReadInt32();
					break;
				}
				Reader.ReadSingle();
				Reader.ReadSingle();
				Reader.ReadInt32();
			}
			long itemCount = Reader.ReadInt32();
			for (int l = 0; l < itemCount; l++)
			{
				Reader.ReadBoolean();
				// Above 2.6 each item also carries an int32 after its flag.
				if (version > 2.6)
				{
					Reader.ReadInt32();
				}
			}
		}
		if (version > 2)
		{
			Reader.ReadInt32();
		}
		if (version > 2.3)
		{
			Reader.ReadInt32();
			Reader.ReadInt32();
			Reader.ReadInt32();
			Reader.ReadInt32();
			Reader.ReadInt32();
			Reader.ReadInt32();
			if (version > 3.9)
			{
				Reader.ReadInt32();
			}
			Reader.ReadInt32();
			Reader.ReadInt32();
			Reader.ReadInt32();
			Reader.ReadBoolean();
			Reader.ReadBoolean();
		}
		if (version > 2.4)
		{
			Reader.ReadInt32();
		}
		if (version > 2.5)
		{
			long count = Reader.ReadInt32();
			int i;
			for (i = 0; i < count; i++)
			{
				Reader.ReadBoolean();
				if (version > 2.6)
				{
					Reader.ReadInt32();
				}
			}
			count = Reader.ReadInt32();
			for (i = 0; i < count; i++)
			{
				Reader.ReadBoolean();
				if (version > 2.6)
				{
					Reader.ReadInt32();
				}
			}
			count = Reader.ReadInt32();
			for (i = 0; i < count; i++)
			{
				Reader.ReadBoolean();
			}
			Reader.ReadBoolean();
			Reader.ReadBoolean();
		}
		if (version > 2.6)
		{
			long valueCount = Reader.ReadInt32();
			for (long l = 0L; l < valueCount; l++)
			{
				Reader.ReadInt32();
			}
		}
		if (version > 2.7)
		{
			for (int m = 0; m < 3; m++)
			{
				Reader.ReadBoolean();
			}
		}
		if (version > 2.8)
		{
			long valueCount = Reader.ReadInt32();
			for (long l = 0L; l < valueCount; l++)
			{
				Reader.ReadInt32();
			}
		}
		if (version > 2.9)
		{
			Reader.ReadBoolean();
			Reader.ReadBoolean();
			seriesCount = (version < 3.7 ? 8L : ((!(version <= 3.9)) ? ((!(version <= 5.9)) ? ((!(version <= 6.1)) ? 14 : 13) : 11) : 10));
			for (int n = 0; n < seriesCount; n++)
			{
				Reader.ReadSingle();
				Reader.ReadSingle();
				Reader.ReadSingle();
				Reader.ReadSingle();
				Reader.ReadSingle();
				Reader.ReadSingle();
			}
		}
		// This boolean exists only for versions above 3 and up to 6.8.
		if (version > 3 && version <= 6.8)
		{
			Reader.ReadBoolean();
		}
		if (version > 3.1)
		{
			Reader.ReadBoolean();
			Reader.ReadBoolean();
			Reader.ReadBoolean();
		}
		if (version > 3.2)
		{
			Reader.ReadBoolean();
			long flagCount = Reader.ReadInt32();
			for (int f = 0; f < flagCount; f++)
			{
				Reader.ReadBoolean();
			}
		}
		if (version > 3.3)
		{
			Reader.ReadBoolean();
		}
		if (version > 3.4)
		{
			Reader.ReadBoolean();
		}
		if (version > 3.5)
		{
			Reader.ReadInt32();
		}
		if (version > 3.7)
		{
			Reader.ReadBoolean();
		}
		if (version > 3.8)
		{
			Reader.ReadInt32();
			Reader.ReadInt32();
		}
		if (version > 4)
		{
			Reader.ReadChars(256);
			// Above 7, a second 256-char field and a BOOL follow the first text field.
			if (version > 7)
			{
				Reader.ReadChars(256);
				Reader.ReadBOOL();
			}
		}
		if (version > 4.2)
		{
			Reader.ReadBoolean();
		}
		if (version > 4.3)
		{
			Reader.ReadInt32();
		}
		if (version > 4.4)
		{
			Reader.ReadBoolean();
		}
		if (version > 4.5)
		{
			Reader.ReadInt32();
		}
		if (version > 4.6)
		{
			Reader.ReadBOOL();
		}
		if (version > 4.7)
		{
			Reader.ReadBOOL();
			Reader.ReadInt32();
		}
		if (version > 4.8)
		{
			// The same two values are stored as singles above 5.7 and as int32s at 5.7 or below.
			if (version > 5.7)
			{
				Reader.ReadSingle();
				Reader.ReadSingle();
			}
			else
			{
				Reader.ReadInt32();
				Reader.ReadInt32();
			}
		}
		if (version > 4.9)
		{
			Reader.ReadInt32();
		}
		if (version > 5)
		{
			Reader.ReadInt32();
		}
		if (version > 5.2)
		{
			// This uses the count from the version 2.9 branch, which any version above 5.2 has
			// passed through. For example, version 6.0 reads 13 pairs.
			for (int s = 0; s < seriesCount; s++)
			{
				Reader.ReadSingle();
				Reader.ReadSingle();
			}
			Reader.ReadBoolean();
		}
		if (version > 5.3)
		{
			Reader.ReadBoolean();
		}
		if (version > 5.4)
		{
			// Each entry is a 256-char field and an int32, then two singles above 5.6 or two
			// int32s otherwise, then one more int32 above 5.5.
			long entryCount = Reader.ReadInt32();
			for (int e = 0; e < entryCount; e++)
			{
				Reader.ReadChars(256);
				Reader.ReadInt32();
				if (version > 5.6)
				{
					Reader.ReadSingle();
					Reader.ReadSingle();
				}
				else
				{
					Reader.ReadInt32();
					Reader.ReadInt32();
				}
				if (version > 5.5)
				{
					Reader.ReadInt32();
				}
			}
		}
		if (version > 5.8)
		{
			Reader.ReadInt32();
		}
		if (version > 6)
		{
			Reader.ReadInt32();
		}
		if (version > 6.2)
		{
			Reader.ReadInt32();
		}
		if (version > 6.3)
		{
			Reader.ReadInt32();
		}
		if (version > 6.4)
		{
			Reader.ReadBOOL();
		}
		if (version > 6.5)
		{
			Reader.ReadInt32();
		}
		if (version > 6.6)
		{
			// Each flag counted here is read with ReadBOOL, not ReadBoolean like the earlier flag
			// lists.
			long flagCount = Reader.ReadInt32();
			for (int f = 0; f < flagCount; f++)
			{
				Reader.ReadBOOL();
			}
		}
		if (version > 6.7)
		{
			Reader.ReadChars(256);
		}
		if (version > 6.9)
		{
			Reader.ReadBOOL();
			Reader.ReadBOOL();
		}
	}
}
