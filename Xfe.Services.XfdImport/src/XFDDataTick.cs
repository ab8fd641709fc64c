/*
 * Decodes one time point of sensor readings for a grid of wells from a versioned binary record. A
 * dataset code read after the header decides which families of arrays exist. Codes 0 and 1 carry
 * S1 and S2 pH, codes 0 to 3 carry S2 O2, only code 0 carries S1 O2, and codes 1 and 2 carry CO2
 * and per-well temperatures. Each family is allocated as outerCount jagged rows, and the rows are
 * then read in a fixed order mixed with version tests, so the blocks must stay in the order
 * written. Trailing blocks are only read past, and out-of-range temperatures are replaced with
 * fallbacks.
 */
namespace Xfe.Services.XfdImport;

public class XFDDataTick
{
	/// <summary>
	/// This is the version of the record just read, and every later optional field is gated on it.
	/// </summary>
	private double _VersionNumber;
	public double m_creationTime;
	public long m_action;
	public long m_lGridRows;
	public long m_lGridColumns;
	public long m_dataSet;
	public float[][] m_vvOCR;
	public float[][] m_vvECAR;
	public float[][] m_vvCPR;
	public float[][] m_vvPPR;
	public long[][] m_vvS1_PH_Dark;
	public long[][] m_vvS1_PH_Light;
	public long[][] m_vvS1_PH;
	public long[][] m_vvS1_O2_Dark;
	public long[][] m_vvS1_O2_Light;
	public long[][] m_vvS1_O2;
	public long[][] m_vvS2_PH_Dark;
	public long[][] m_vvS2_PH_Light;
	public long[][] m_vvS2_PH;
	public long[][] m_vvS2_O2_Dark;
	public long[][] m_vvS2_O2_Light;
	public long[][] m_vvS2_O2;
	public long[][] m_vvS2_CO2_Dark;
	public long[][] m_vvS2_CO2_Light;
	public long[][] m_vvS2_CO2;
	public long[][] m_vvRefPH_ON;
	public long[][] m_vvRefPH_OFF;
	public long[][] m_vvRefO2_ON;
	public long[][] m_vvRefO2_OFF;
	public long[][] m_vvRefCO2_ON;
	public long[][] m_vvRefCO2_OFF;
	public float[][] m_vvPreviousO2Level;
	public float[][] m_vvTemperature;
	public bool[][] m_vvValidWell;
	public double m_Temperature;
	public double m_TrayTemperature;

	public void Import(XFDBinaryReader _Reader)
	{
		_VersionNumber = _Reader.ReadDouble();
		m_creationTime = _Reader.ReadDouble();
		m_lGridRows = _Reader.ReadInt32();
		m_lGridColumns = _Reader.ReadInt32();
		// The dataset code defaults to 0 for records at version 1.8 or below, which lack the
		// field.
		m_dataSet = 0L;
		if (_VersionNumber > 1.8)
		{
			m_dataSet = _Reader.ReadInt32();
		}

		// These give the row count and row length for every 2D array in this record. They come
		// from the stream separately from m_lGridRows and m_lGridColumns.
		long outerCount = _Reader.ReadInt32();
		long innerCount = _Reader.ReadInt32();
		// This step only allocates the outer arrays, and families the dataset does not select stay
		// null. Example: dataset 3 allocates only the S2 O2, reference O2, valid-well and
		// previous-O2 arrays.
		if (m_dataSet == 0L || m_dataSet == 1)
		{
			m_vvS1_PH = new long[outerCount][];
			m_vvS2_PH = new long[outerCount][];
			m_vvRefPH_ON = new long[outerCount][];
			m_vvRefPH_OFF = new long[outerCount][];
			m_vvS1_PH_Light = new long[outerCount][];
			m_vvS1_PH_Dark = new long[outerCount][];
			m_vvS2_PH_Light = new long[outerCount][];
			m_vvS2_PH_Dark = new long[outerCount][];
		}

		if (m_dataSet == 0L || m_dataSet == 1 || m_dataSet == 2 || m_dataSet == 3)
		{
			m_vvS2_O2 = new long[outerCount][];
			m_vvRefO2_ON = new long[outerCount][];
			m_vvRefO2_OFF = new long[outerCount][];
			m_vvS2_O2_Light = new long[outerCount][];
			m_vvS2_O2_Dark = new long[outerCount][];
			m_vvValidWell = new bool[outerCount][];
			m_vvPreviousO2Level = new float[outerCount][];
		}

		if (m_dataSet == 0L)
		{
			m_vvS1_O2 = new long[outerCount][];
			m_vvS1_O2_Light = new long[outerCount][];
			m_vvS1_O2_Dark = new long[outerCount][];
		}

		if (m_dataSet == 1 || m_dataSet == 2)
		{
			m_vvS2_CO2 = new long[outerCount][];
			m_vvRefCO2_ON = new long[outerCount][];
			m_vvRefCO2_OFF = new long[outerCount][];
			m_vvS2_CO2_Light = new long[outerCount][];
			m_vvS2_CO2_Dark = new long[outerCount][];
			m_vvTemperature = new float[outerCount][];
		}

		long index;
		for (index = 0L; index < outerCount; index++)
		{
			// Previous-O2 rows are allocated here but not read from the stream, so they hold
			// zeros.
			m_vvPreviousO2Level[index] = new float[innerCount];
		}

		// The main blocks are read in this order: S1 pH, S1 O2, S2 pH, S2 O2, reference pH on and
		// off, then reference O2 on and off. Each block is outerCount rows of innerCount values.
		if (m_dataSet == 0L || m_dataSet == 1)
		{
			index = 0L;
			while (index < outerCount)
			{
				m_vvS1_PH[index] = new long[innerCount];
				// The array returned by ReadLongArray replaces the one allocated on the line
				// above.
				m_vvS1_PH[index] = _Reader.ReadLongArray(innerCount);
				index++;
			}
		}

		if (m_dataSet == 0L)
		{
			index = 0L;
			while (index < outerCount)
			{
				m_vvS1_O2[index] = new long[innerCount];
				m_vvS1_O2[index] = _Reader.ReadLongArray(innerCount);
				index++;
			}
		}

		if (m_dataSet == 0L || m_dataSet == 1)
		{
			index = 0L;
			while (index < outerCount)
			{
				m_vvS2_PH[index] = new long[innerCount];
				m_vvS2_PH[index] = _Reader.ReadLongArray(innerCount);
				index++;
			}
		}

		if (m_dataSet == 0L || m_dataSet == 1 || m_dataSet == 2 || m_dataSet == 3)
		{
			index = 0L;
			while (index < outerCount)
			{
				m_vvS2_O2[index] = new long[innerCount];
				m_vvS2_O2[index] = _Reader.ReadLongArray(innerCount);
				index++;
			}
		}

		if (m_dataSet == 0L || m_dataSet == 1)
		{
			index = 0L;
			while (index < outerCount)
			{
				m_vvRefPH_ON[index] = new long[innerCount];
				m_vvRefPH_ON[index] = _Reader.ReadLongArray(innerCount);
				index++;
			}

			index = 0L;
			while (index < outerCount)
			{
				m_vvRefPH_OFF[index] = new long[innerCount];
				m_vvRefPH_OFF[index] = _Reader.ReadLongArray(innerCount);
				index++;
			}
		}

		if (m_dataSet == 0L || m_dataSet == 1 || m_dataSet == 2 || m_dataSet == 3)
		{
			index = 0L;
			while (index < outerCount)
			{
				m_vvRefO2_ON[index] = new long[innerCount];
				m_vvRefO2_ON[index] = _Reader.ReadLongArray(innerCount);
				index++;
			}

			index = 0L;
			while (index < outerCount)
			{
				m_vvRefO2_OFF[index] = new long[innerCount];
				m_vvRefO2_OFF[index] = _Reader.ReadLongArray(innerCount);
				index++;
			}
		}

		// The action code sits between the main sensor blocks and the valid-well flags.
		m_action = _Reader.ReadInt32();
		index = 0L;
		while (index < outerCount)
		{
			m_vvValidWell[index] = new bool[innerCount];
			// Records before version 1.3 have no flags in the stream, so every well is marked
			// valid and nothing is consumed.
			if (_VersionNumber >= 1.3)
			{
				m_vvValidWell[index] = _Reader.ReadBOOLArray(innerCount);
			}
			else
			{
				for (int i = 0; i < innerCount; i++)
				{
					m_vvValidWell[index][i] = true;
				}
			}

			index++;
		}

		if (_VersionNumber >= 1.4)
		{
			m_Temperature = _Reader.ReadDouble();
		}
		else
		{
			m_Temperature = 37.0;
		}

		// Any temperature outside 20 to 50, whether read or defaulted, is replaced by 37.0. For
		// example, a stored 0.0 becomes 37.0.
		if (m_Temperature < 20.0 || m_Temperature > 50.0)
		{
			m_Temperature = 37.0;
		}

		// From version 1.5 the light and dark arrays follow in this order: S1 pH, S2 pH, S1 O2 and
		// S2 O2, each as light then dark. For datasets 1 and 2 the CO2 block comes next: S2 CO2,
		// its light and dark arrays, reference CO2 on and off, and float temperatures. Before 1.5
		// the rows of all these arrays stay null.
		if (_VersionNumber >= 1.5)
		{
			if (m_dataSet == 0L || m_dataSet == 1)
			{
				index = 0L;
				while (index < outerCount)
				{
					m_vvS1_PH_Light[index] = new long[innerCount];
					m_vvS1_PH_Light[index] = _Reader.ReadLongArray(innerCount);
					index++;
				}

				index = 0L;
				while (index < outerCount)
				{
					m_vvS1_PH_Dark[index] = new long[innerCount];
					m_vvS1_PH_Dark[index] = _Reader.ReadLongArray(innerCount);
					index++;
				}

				index = 0L;
				while (index < outerCount)
				{
					m_vvS2_PH_Light[index] = new long[innerCount];
					m_vvS2_PH_Light[index] = _Reader.ReadLongArray(innerCount);
					index++;
				}

				index = 0L;
				while (index < outerCount)
				{
					m_vvS2_PH_Dark[index] = new long[innerCount];
					m_vvS2_PH_Dark[index] = _Reader.ReadLongArray(innerCount);
					index++;
				}
			}

			if (m_dataSet == 0L)
			{
				index = 0L;
				while (index < outerCount)
				{
					m_vvS1_O2_Light[index] = new long[innerCount];
					m_vvS1_O2_Light[index] = _Reader.ReadLongArray(innerCount);
					index++;
				}

				index = 0L;
				while (index < outerCount)
				{
					m_vvS1_O2_Dark[index] = new long[innerCount];
					m_vvS1_O2_Dark[index] = _Reader.ReadLongArray(innerCount);
					index++;
				}
			}

			if (m_dataSet == 0L || m_dataSet == 1 || m_dataSet == 2 || m_dataSet == 3)
			{
				index = 0L;
				while (index < outerCount)
				{
					m_vvS2_O2_Light[index] = new long[innerCount];
					m_vvS2_O2_Light[index] = _Reader.ReadLongArray(innerCount);
					index++;
				}

				index = 0L;
				while (index < outerCount)
				{
					m_vvS2_O2_Dark[index] = new long[innerCount];
					m_vvS2_O2_Dark[index] = _Reader.ReadLongArray(innerCount);
					index++;
				}
			}

			if (m_dataSet == 1 || m_dataSet == 2)
			{
				index = 0L;
				while (index < outerCount)
				{
					m_vvS2_CO2[index] = new long[innerCount];
					m_vvS2_CO2[index] = _Reader.ReadLongArray(innerCount);
					index++;
				}

				index = 0L;
				while (index < outerCount)
				{
					m_vvS2_CO2_Light[index] = new long[innerCount];
					m_vvS2_CO2_Light[index] = _Reader.ReadLongArray(innerCount);
					index++;
				}

				index = 0L;
				while (index < outerCount)
				{
					m_vvS2_CO2_Dark[index] = new long[innerCount];
					m_vvS2_CO2_Dark[index] = _Reader.ReadLongArray(innerCount);
					index++;
				}

				index = 0L;
				while (index < outerCount)
				{
					m_vvRefCO2_ON[index] = new long[innerCount];
					m_vvRefCO2_ON[index] = _Reader.ReadLongArray(innerCount);
					index++;
				}

				index = 0L;
				while (index < outerCount)
				{
					m_vvRefCO2_OFF[index] = new long[innerCount];
					m_vvRefCO2_OFF[index] = _Reader.ReadLongArray(innerCount);
					index++;
				}

				index = 0L;
				while (index < outerCount)
				{
					m_vvTemperature[index] = new float[innerCount];
					m_vvTemperature[index] = _Reader.ReadFloatArray(innerCount);
					index++;
				}
			}
		}

		// From version 1.8 a boolean states whether the trailing blocks are present. Older records
		// always treat them as present.
		bool hasExtraArrays = true;
		if (_VersionNumber >= 1.8)
		{
			hasExtraArrays = _Reader.ReadBoolean();
		}

		// These blocks are read and discarded only to advance the stream. Rows gated on 1.6 or 1.7
		// consume nothing in older records. Example for dataset 0: version 1.5 skips nothing, 1.6
		// skips 8 blocks of outerCount arrays, and 1.7 or later skips 10.
		if (_VersionNumber <= 1.7 || hasExtraArrays)
		{
			if (m_dataSet == 0L || m_dataSet == 1)
			{
				index = 0L;
				while (index < outerCount)
				{
					if (_VersionNumber >= 1.6)
					{
						_Reader.ReadLongArray(innerCount);
					}

					index++;
				}

				index = 0L;
				while (index < outerCount)
				{
					if (_VersionNumber >= 1.6)
					{
						_Reader.ReadLongArray(innerCount);
					}

					index++;
				}

				index = 0L;
				while (index < outerCount)
				{
					if (_VersionNumber >= 1.6)
					{
						_Reader.ReadLongArray(innerCount);
					}

					index++;
				}

				index = 0L;
				while (index < outerCount)
				{
					if (_VersionNumber >= 1.6)
					{
						_Reader.ReadLongArray(innerCount);
					}

					index++;
				}
			}

			if (m_dataSet == 0L)
			{
				index = 0L;
				while (index < outerCount)
				{
					if (_VersionNumber >= 1.6)
					{
						_Reader.ReadLongArray(innerCount);
					}

					index++;
				}
			}

			if (m_dataSet == 0L || m_dataSet == 1 || m_dataSet == 2 || m_dataSet == 3)
			{
				index = 0L;
				while (index < outerCount)
				{
					if (_VersionNumber >= 1.6)
					{
						_Reader.ReadLongArray(innerCount);
					}

					index++;
				}
			}

			if (m_dataSet == 0L)
			{
				index = 0L;
				while (index < outerCount)
				{
					if (_VersionNumber >= 1.6)
					{
						_Reader.ReadLongArray(innerCount);
					}

					index++;
				}
			}

			if (m_dataSet == 0L || m_dataSet == 1 || m_dataSet == 2 || m_dataSet == 3)
			{
				index = 0L;
				while (index < outerCount)
				{
					if (_VersionNumber >= 1.6)
					{
						_Reader.ReadLongArray(innerCount);
					}

					index++;
				}
			}

			if (m_dataSet == 0L || m_dataSet == 1)
			{
				index = 0L;
				while (index < outerCount)
				{
					if (_VersionNumber >= 1.7)
					{
						_Reader.ReadLongArray(innerCount);
					}

					index++;
				}
			}

			if (m_dataSet == 0L || m_dataSet == 1 || m_dataSet == 2 || m_dataSet == 3)
			{
				index = 0L;
				while (index < outerCount)
				{
					if (_VersionNumber >= 1.7)
					{
						_Reader.ReadLongArray(innerCount);
					}

					index++;
				}
			}

			// These three CO2 blocks are skipped with no version test, so a dataset 1 or 2 record
			// reaching here always consumes them.
			if (m_dataSet == 1 || m_dataSet == 2)
			{
				index = 0L;
				while (index < outerCount)
				{
					_Reader.ReadLongArray(innerCount);
					index++;
				}

				index = 0L;
				while (index < outerCount)
				{
					_Reader.ReadLongArray(innerCount);
					index++;
				}

				index = 0L;
				while (index < outerCount)
				{
					_Reader.ReadLongArray(innerCount);
					index++;
				}
			}
		}

		// Tray temperature exists only above version 2.1. When it is absent, or outside 20 to 50,
		// it takes the already-corrected m_Temperature.
		if (_VersionNumber > 2.1)
		{
			m_TrayTemperature = _Reader.ReadDouble();
		}
		else
		{
			m_TrayTemperature = m_Temperature;
		}

		if (m_TrayTemperature < 20.0 || m_TrayTemperature > 50.0)
		{
			m_TrayTemperature = m_Temperature;
		}
	}
}
