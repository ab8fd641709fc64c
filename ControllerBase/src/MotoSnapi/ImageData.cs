/*
 * Wraps scanner image bytes as event data. The protected constructor decodes the first len bytes
 * into a Bitmap and keeps its own copy of those bytes, and the internal ImageDataFactory subclass
 * reaches that constructor through CreateImageData.
 */
using System;
using System.Drawing;
using System.IO;

namespace MotoSnapi
{	
	/// <summary>
	/// Represents a raw image linked to a scanner scan event.
	/// </summary>
	public class ImageData : EventArgs
	{
		private Image image;
		private byte[] rawData;

		protected ImageData(byte[] rawData, int len)
		{
			MemoryStream stream = new MemoryStream(rawData,0,len);
			image = new Bitmap(stream);
			this.rawData = new byte[len];
			// Because of this copy, later writes to the caller's buffer do not change rawData.
			System.Array.Copy(rawData, 0, this.rawData, 0, len);
		}	

		public System.Drawing.Image Image
		{
			get{ return image; }
		}

		//unused at the moment...
		private void SaveTo(string Filename)
		{
			BinaryWriter bo = new BinaryWriter(File.Create(Filename));
			bo.Write(rawData);
			bo.Close();
		}
	}

	
	internal class ImageDataFactory : ImageData
	{
		protected ImageDataFactory(byte[] rawData, int len)
			:base(rawData, len)
		{
		}

		public static ImageData CreateImageData(byte[] rawData, int len)
		{ 
			return new ImageDataFactory(rawData, len);
		}
	}
}
