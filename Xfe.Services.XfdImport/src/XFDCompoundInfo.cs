/*
 * Reads a versioned binary block that lists compounds and how they are loaded into wells. It first
 * drops a leading int32 and reads a double version. From version above 1 it fills a drug table,
 * and from version above 1.1 it fills four parallel per-well port arrays. Each port entry names a
 * drug by its index into m_vDrugInfo. Fields are stored back to back, so the reads must keep this
 * exact order and these version tests, or every later field shifts.
 */
namespace Xfe.Services.XfdImport;

public class XFDCompoundInfo
{
	public PortInfoData[] m_vPortA;
	public PortInfoData[] m_vPortB;
	public PortInfoData[] m_vPortC;
	public PortInfoData[] m_vPortD;
	public DrugInfoData[] m_vDrugInfo;

	public void Import(XFDBinaryReader Reader)
	{
		// The leading int32 is consumed and dropped only so that the version double is read from
		// the right offset.
		Reader.ReadInt32();
		double version = Reader.ReadDouble();

		if (version > 1)
		{
			// The count is stored as an int32 and widened; a negative value makes the array
			// allocation throw.
			long drugCount = Reader.ReadInt32();
			m_vDrugInfo = new DrugInfoData[drugCount];
			for (int drug = 0; drug < drugCount; drug++)
			{
				char[] nameChars = new char[256];
				nameChars.Initialize();

				// Each name takes a fixed 256-char field whatever its length; the array ReadChars
				// returns replaces the one allocated above.
				nameChars = Reader.ReadChars(256);
				m_vDrugInfo[drug].m_diName = XFDBinaryReader.NullTrimmed(nameChars);
				m_vDrugInfo[drug].m_diInitialConcentration = Reader.ReadSingle();
				m_vDrugInfo[drug].m_diWorkingConcentration = Reader.ReadSingle();
				m_vDrugInfo[drug].m_diVolume = Reader.ReadSingle();
				// Unit codes are present only above version 1.1; in a version 1.1 block they are
				// left unset.
				if (version > 1.1)
				{
					m_vDrugInfo[drug].m_diIConcentrationUnit = Reader.ReadInt32();
					m_vDrugInfo[drug].m_diWConcentrationUnit = Reader.ReadInt32();
				}
			}
		}

		if (version > 1.1)
		{
			// Each well record holds four volumes, then four drug indices, then optionally four
			// unit codes, always in A, B, C, D order.
			long numWells = Reader.ReadInt32();
			Initialize(numWells);
			for (int well = 0; well < numWells; well++)
			{
				m_vPortA[well].piVolume = Reader.ReadSingle();
				m_vPortB[well].piVolume = Reader.ReadSingle();
				m_vPortC[well].piVolume = Reader.ReadSingle();
				m_vPortD[well].piVolume = Reader.ReadSingle();
				m_vPortA[well].piDrugIndex = Reader.ReadInt32();
				m_vPortB[well].piDrugIndex = Reader.ReadInt32();
				m_vPortC[well].piDrugIndex = Reader.ReadInt32();
				m_vPortD[well].piDrugIndex = Reader.ReadInt32();
				// Example: a version 1.2 block reads 8 values per well and sets the units to 0,
				// while a version 1.4 block reads 12 values.
				if (version > 1.3)
				{
					m_vPortA[well].piVolumeUnit = Reader.ReadInt32();
					m_vPortB[well].piVolumeUnit = Reader.ReadInt32();
					m_vPortC[well].piVolumeUnit = Reader.ReadInt32();
					m_vPortD[well].piVolumeUnit = Reader.ReadInt32();
				}
				else
				{
					m_vPortA[well].piVolumeUnit = 0;
					m_vPortB[well].piVolumeUnit = 0;
					m_vPortC[well].piVolumeUnit = 0;
					m_vPortD[well].piVolumeUnit = 0;
				}
			}
		}
	}

	/// <summary>
	/// Allocates all four port arrays at the same length and sets every well's drug index to -1 and
	/// its volume to 0. Import then overwrites each entry it reads.
	/// </summary>
	private void Initialize(long numWells)
	{
		m_vPortA = new PortInfoData[numWells];
		m_vPortB = new PortInfoData[numWells];
		m_vPortC = new PortInfoData[numWells];
		m_vPortD = new PortInfoData[numWells];
		for (int well = 0; well < numWells; well++)
		{
			m_vPortA[well].piDrugIndex = -1L;
			m_vPortB[well].piDrugIndex = -1L;
			m_vPortC[well].piDrugIndex = -1L;
			m_vPortD[well].piDrugIndex = -1L;
			m_vPortA[well].piVolume = 0.0f;
			m_vPortB[well].piVolume = 0.0f;
			m_vPortC[well].piVolume = 0.0f;
			m_vPortD[well].piVolume = 0.0f;
			m_vPortA[well].piVolume = 0.0f;
			m_vPortB[well].piVolume = 0.0f;
			m_vPortC[well].piVolume = 0.0f;
			m_vPortD[well].piVolume = 0.0f;
		}
	}
}
