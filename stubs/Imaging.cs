// Stand-in for the imaging library that Form1 uses: only the members Form1 calls, with the
// TIFF decoding and encoding handed to BitMiracle.LibTiff.NET.
using System;
using System.Collections.Generic;
using System.IO;
using BitMiracle.LibTiff.Classic;
using Atalasoft.Imaging.Codec;

namespace Atalasoft.Imaging
{
	/// <summary>
	/// One page: its layout tags and its decoded rows.
	/// </summary>
	public class AtalaImage
	{
		static readonly TiffTag[] Tags = { TiffTag.IMAGEWIDTH, TiffTag.IMAGELENGTH, TiffTag.BITSPERSAMPLE,
			TiffTag.SAMPLESPERPIXEL, TiffTag.PHOTOMETRIC, TiffTag.EXTRASAMPLES, TiffTag.SAMPLEFORMAT,
			TiffTag.COLORMAP, TiffTag.XRESOLUTION, TiffTag.YRESOLUTION, TiffTag.RESOLUTIONUNIT };
		readonly Dictionary<TiffTag, object[]> fields = new Dictionary<TiffTag, object[]>();
		byte[] rows;
		int rowSize, height;

		public AtalaImage(string fileName)
		{
			using (Tiff tif = Tiff.Open(fileName, "r"))
			{
				if (tif == null)
					throw new IOException("Cannot read TIFF " + fileName);
				Read(tif);
			}
		}

		internal AtalaImage(Tiff tif)
		{
			Read(tif);
		}

		void Read(Tiff tif)
		{
			foreach (TiffTag tag in Tags)
			{
				FieldValue[] value = tif.GetField(tag);
				if (value != null)
					fields[tag] = Array.ConvertAll(value, v => v.Value);
			}
			height = tif.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
			rowSize = tif.ScanlineSize();
			rows = new byte[rowSize * height];
			for (int row = 0; row < height; row++)
				if (!tif.ReadScanline(rows, row * rowSize, row, 0))
					throw new IOException("Cannot decode row " + row);
		}

		internal void Write(Tiff tif, Compression compression)
		{
			foreach (KeyValuePair<TiffTag, object[]> field in fields)
				tif.SetField(field.Key, field.Value);
			tif.SetField(TiffTag.COMPRESSION, compression);
			tif.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
			tif.SetField(TiffTag.ROWSPERSTRIP, tif.DefaultStripSize(0));
			for (int row = 0; row < height; row++)
				tif.WriteScanline(rows, row * rowSize, row, 0);
			tif.WriteDirectory();
		}
	}

	/// <summary>
	/// The pages of a multi-page TIFF.
	/// </summary>
	public class ImageCollection : IDisposable
	{
		readonly List<AtalaImage> pages = new List<AtalaImage>();

		public int Count
		{
			get { return pages.Count; }
		}

		public void Insert(int index, AtalaImage image)
		{
			pages.Insert(index, image);
		}

		public void Clear()
		{
			pages.Clear();
		}

		/// <summary>
		/// Adds every page of the TIFF in the stream, which is left open.
		/// </summary>
		public void ReadImages(Stream stream, object progress)
		{
			// The progress argument is ignored in this stub, whereas the library reports reading
			// progress through it.
			MemoryStream copy = new MemoryStream();
			stream.CopyTo(copy);
			copy.Position = 0;
			using (Tiff tif = Tiff.ClientOpen("stream", "r", copy, new TiffStream()))
			{
				if (tif == null)
					throw new IOException("Not a TIFF stream");
				do
					pages.Add(new AtalaImage(tif));
				while (tif.ReadDirectory());
			}
		}

		/// <summary>
		/// Writes every page to one multi-page TIFF.
		/// </summary>
		public void Save(string fileName, TiffEncoder encoder, object progress)
		{
			using (FileStream file = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite))
			using (Tiff tif = Tiff.ClientOpen(fileName, "w", file, new TiffStream()))
				foreach (AtalaImage page in pages)
					page.Write(tif, (Compression)encoder.Compression);
		}

		public void Dispose()
		{
			Clear();
		}
	}

	public class AtalaFileStream : FileStream
	{
		public AtalaFileStream(string path, FileMode mode, FileAccess access)
			: base(path, mode, access)
		{
		}
	}
}

namespace Atalasoft.Imaging.Codec
{
	public enum TiffCompression
	{
		Lzw = (int)Compression.LZW
	}

	public class TiffEncoder
	{
		public TiffEncoder(TiffCompression compression)
		{
			Compression = compression;
		}

		public TiffCompression Compression { get; }
	}
}
