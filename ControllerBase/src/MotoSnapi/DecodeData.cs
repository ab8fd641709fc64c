using System;
using System.Text;

namespace MotoSnapi
{
	//dataBuf is a byte array sent by the barcode module. It containes both the code data and barcode type.
	//dataLength contains the number of valid items in the dataBuf.
	public class DecodeData : EventArgs
	{
		int codeType;
		string text;
		byte[]	data;

		/// <summary>
		/// The first byte holds the code type and the next is skipped; dataLen below 2 makes the
		/// copy length negative and throws.
		/// </summary>
		public DecodeData(byte[] dataBuf, int dataLen)
		{
			codeType = dataBuf[0];			
			data = new byte[dataLen - 2];			
			Array.Copy(dataBuf, 2, data, 0, dataLen -2);

			// Packet type 153 carries several segments: a code type, a segment count, then
			// length-prefixed ASCII pieces that are joined.
			if(dataBuf[0] == 153)
			{
				codeType = data[0];
				int count = data[1];
				int index =2;
				StringBuilder temp = new StringBuilder(dataLen);
				while(count-- > 0)
				{
					// Zero padding bytes before each length prefix are skipped.
					while(data[index]==0)
					{
						index++;
					}
					int len =data[index++];
					temp.Append(Encoding.ASCII.GetString(data, index, len));
					index+=len;
				}

				text = temp.ToString();
			}
			else
			{
				text = Encoding.ASCII.GetString(data, 0, data.Length);
			}
		}

		public int CodeType
		{
			
			get{ return codeType; }
		}

		public byte[] RawData
		{
			get{ return data; }
		}

		public string Text
		{			
			get{ return text; }
		}
	}
}
