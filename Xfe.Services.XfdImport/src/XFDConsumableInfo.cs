/*
 * Holds cartridge and plate identification read from a versioned binary block. The constructor
 * sets the plate fields and the cartridge serial, lot and type to empty strings, and fills the
 * four sensor slots with empty names and zeros, so older blocks that lack these fields still leave
 * defined values. Import drops a leading int32, reads a double version, and then follows one of
 * two fixed layouts. Each layout is a sequence of 256-char text fields and numbers. Before version
 * 2, only the cartridge serial, lot and type are kept, and everything else is read and dropped.
 */
namespace Xfe.Services.XfdImport;

public class XFDConsumableInfo
{
	public string m_ciCartridgeBarcode;
	public string m_ciCartridgeSerial;
	public string m_ciCartridgeLot;
	public string m_ciCartridgeType;
	/// <summary>
	/// Row i holds the four constants for sensor i, matching index i in the sensor type and
	/// reference arrays.
	/// </summary>
	public double[,] m_ciCartridgeSensorConstant;
	public long[] m_ciCartridgeSensorReference;
	public string[] m_ciCartridgeSensorType;
	public string m_ciPlateBarcode;
	public string m_ciPlateSerial;
	public string m_ciPlateLot;
	public string m_ciPlateType;
	public string m_ciPlateOrientation;

	public XFDConsumableInfo()
	{
		m_ciPlateSerial = "";
		m_ciPlateLot = "";
		m_ciPlateType = "";
		m_ciPlateOrientation = "";
		m_ciPlateBarcode = "";
		m_ciCartridgeSerial = "";
		m_ciCartridgeLot = "";
		m_ciCartridgeType = "";
		m_ciCartridgeSensorType = new string[4];
		m_ciCartridgeSensorConstant = new double[4, 4];
		m_ciCartridgeSensorReference = new long[4];
		for (int i = 0; i < 4; i++)
		{
			m_ciCartridgeSensorType[i] = "";
			m_ciCartridgeSensorReference[i] = 0L;
			for (int j = 0; j < 4; j++)
			{
				m_ciCartridgeSensorConstant[i, j] = 0.0;
			}
		}
	}

	public void Import(XFDBinaryReader Reader)
	{
		// This int32 is read only to move past it to the version.
		Reader.ReadInt32();
		double version = Reader.ReadDouble();

		// The pre-2 layout is seven 256-char fields with two doubles placed among them. Only the
		// first three fields are stored.
		if (version < 2)
		{
			char[] text = new char[256];
			text.Initialize();

			text = Reader.ReadChars(256);
			m_ciCartridgeSerial = XFDBinaryReader.NullTrimmed(text);
			text.Initialize();

			text = Reader.ReadChars(256);
			m_ciCartridgeLot = XFDBinaryReader.NullTrimmed(text);
			text.Initialize();

			text = Reader.ReadChars(256);
			m_ciCartridgeType = XFDBinaryReader.NullTrimmed(text);
			text.Initialize();

			// From here on, the text fields and both doubles are read only to advance the stream.
			text = Reader.ReadChars(256);
			Reader.ReadDouble();
			text.Initialize();

			text = Reader.ReadChars(256);
			text.Initialize();

			text = Reader.ReadChars(256);
			Reader.ReadDouble();
			text.Initialize();

			text = Reader.ReadChars(256);
		}
		else
		{
			// The version 2 and later layout: cartridge barcode, serial, lot and type, then four
			// sensor records, then plate barcode, serial, lot, type and orientation.
			char[] buffer = new char[256];
			buffer.Initialize();

			buffer = Reader.ReadChars(256);
			m_ciCartridgeBarcode = XFDBinaryReader.NullTrimmed(buffer);
			buffer.Initialize();

			buffer = Reader.ReadChars(256);
			m_ciCartridgeSerial = XFDBinaryReader.NullTrimmed(buffer);
			buffer.Initialize();

			buffer = Reader.ReadChars(256);
			m_ciCartridgeLot = XFDBinaryReader.NullTrimmed(buffer);
			buffer.Initialize();

			buffer = Reader.ReadChars(256);
			m_ciCartridgeType = XFDBinaryReader.NullTrimmed(buffer);

			// Each sensor record is a 256-char type name, four doubles and one int32. Example: for
			// i = 2 this fills m_ciCartridgeSensorType[2], m_ciCartridgeSensorConstant[2,0]
			// through [2,3], and m_ciCartridgeSensorReference[2].
			for (int i = 0; i < 4; i++)
			{
				buffer.Initialize();

				buffer = Reader.ReadChars(256);
				m_ciCartridgeSensorType[i] = XFDBinaryReader.NullTrimmed(buffer);

				for (int j = 0; j < 4; j++)
				{
					m_ciCartridgeSensorConstant[i, j] = Reader.ReadDouble();
				}

				m_ciCartridgeSensorReference[i] = Reader.ReadInt32();
			}

			buffer.Initialize();

			buffer = Reader.ReadChars(256);
			m_ciPlateBarcode = XFDBinaryReader.NullTrimmed(buffer);
			buffer.Initialize();

			buffer = Reader.ReadChars(256);
			m_ciPlateSerial = XFDBinaryReader.NullTrimmed(buffer);
			buffer.Initialize();

			buffer = Reader.ReadChars(256);
			m_ciPlateLot = XFDBinaryReader.NullTrimmed(buffer);
			buffer.Initialize();

			buffer = Reader.ReadChars(256);
			m_ciPlateType = XFDBinaryReader.NullTrimmed(buffer);
			buffer.Initialize();

			buffer = Reader.ReadChars(256);
			m_ciPlateOrientation = XFDBinaryReader.NullTrimmed(buffer);
		}
	}
}
