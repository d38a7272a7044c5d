using System;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.IO;

namespace Rennonor.Gif
{
    /// <summary>
    /// Writes a GIF89a stream in pieces: headers once, then per frame an optional control extension
    /// and an image, then the trailer. Each Write* call has a Get* twin that returns the same bytes
    /// instead of writing them to the stream.
    /// </summary>
    public class GifWriter
    {
        int width     = 0;
        int height    = 0;
        Image paletteImage;
        Stream stream;
        GifPalette palette;
        byte bgColor = 0;

        /// <summary>
        /// Width and height are written as 16-bit values, so anything above 65535 is truncated when
        /// cast.
        /// </summary>
        public GifWriter(int width, int height, Stream stream)
        {
            this.width = width;
            this.height = height;
            this.stream = stream;

            palette = new GifPalette();
        }

        public GifPalette Palette
        {
            set { palette = value; }
            get { return palette; }
        }
        public byte BgColor
        {
            set { bgColor = value; }
            get { return bgColor; }
        }
        public Image PaletteImage
        {
            set { paletteImage = value; }
            get { return paletteImage; }
        }

        /// <summary>
        /// Copies 256 entries from PaletteImage, which must be set before this is called.
        /// </summary>
        public Bitmap GetImage()
        {
            Bitmap result = new Bitmap(width, height, PixelFormat.Format8bppIndexed);
            ColorPalette resultPalette = result.Palette;

            for (int i = 0; i <= 255; i++)
                resultPalette.Entries[i] = paletteImage.Palette.Entries[i];

            result.Palette = resultPalette;
            return result;
        }

        #region Headers
        public void WriteHeaders()
        {
            writeHeadersInternal(stream);
        }

        public byte[] GetHeaders()
        {
            MemoryStream ms = new MemoryStream();
            writeHeadersInternal(ms);
            return ms.ToArray();
        }

        /// <summary>
        /// The 0xF7 flag byte promises a 256-entry global colour table, so exactly 256 RGB triples
        /// must follow it. A shorter table would shift every later block.
        /// </summary>
        void writeHeadersInternal(Stream s)
        {
            BinaryWriter bw = new BinaryWriter(s);

            // GIF Header
            bw.Write(new byte[] { 0x47, 0x49, 0x46, 0x38, 0x39, 0x61 });

            // Logical Screen Descriptor

            // Width - 16 bit
            bw.Write((ushort)width);
            // Height - 16 bit
            bw.Write((ushort)height);

            // Bit 7: the Global Color Table flag
            // Bits 4 - 6: the color resolution
            // Bit 3: the sort flag
            // Bits 0 - 2: the size of the GCT
            // These bits tell us that we have an unsorted GCT of 256 entries.
            bw.Write((byte)0xF7);

            // Background color index
            bw.Write(bgColor);

            // Pixel aspect ratio
            bw.Write((byte)0);

            // The palette is indexed 0 to 255, which matches the fixed 256-entry table declared in
            // the flag byte.
            for (int i = 0; i < 256; i++)
            {
                Color color = palette[i];
                bw.Write(new byte[] { color.R, color.G, color.B });
            }
        }
        #endregion

        #region Trailer
        /// <summary>
        /// 0x3B is the GIF trailer. Nothing should be written after it.
        /// </summary>
        public void WriteTrailer()
        {
            stream.WriteByte(0x3B);
        }

        public byte[] GetTrailer()
        {
            return new byte[] { 0x3B };
        }
        #endregion
        #region Frame

        /// <summary>
        /// Data holds one palette index per pixel in row order, width times height bytes. It must
        /// hold at least one byte, because the compressor reads the first byte unconditionally.
        /// </summary>
        public void WriteFrame(byte[] data)
        {
            writeFrameInternal(stream, data);
        }

        public byte[] GetFrame(byte[] data)
        {
            MemoryStream ms = new MemoryStream();
            writeFrameInternal(ms, data);
            return ms.ToArray();
        }

        /// <summary>
        /// The frame always covers the whole logical screen at offset 0,0 and uses the global
        /// colour table.
        /// </summary>
        void writeFrameInternal(Stream s, byte[] data)
        {
            GifCompressor gc = new GifCompressor(s);
            BinaryWriter bw  = new BinaryWriter(s);

            // Image Separator - Identifies the start of an Image.
            bw.Write((byte)0x2C);
            // Image Left Difference - Xoffset
            bw.Write((ushort)0);
            // Image Top Difference - Yoffset
            bw.Write((ushort)0);
            // 16 bit Width of the Image Frame.
            bw.Write((ushort)width);
            // 16 bit Height of the Image Frame.
            bw.Write((ushort)height);
            // No local color table and not interlaced
            bw.Write((byte)0x00);
            // A code size of 8 matches the 256-entry global table, so every byte value is a valid
            // index.
            gc.WriteDataBlocks(data, 8);
        }
        #endregion      
        #region GraphicControlExtension

        /// <summary>
        /// Writes a graphic control extension to the stream.
        /// </summary>
        /// <param name="delay">How long to wait after showing this image, to display the next one.</param>
        public void WriteControl(ushort delay)
        {
            // A transparent value of -1 falls outside 0 to 255, so the transparency flag stays
            // clear.
            WriteControl(delay, -1, false, GifDisposalMethod.NoDisposal);
        }

        /// <summary>
        /// Writes a graphic control extension to the stream.
        /// </summary>
        /// <param name="delay">How long to wait after showing this image, to display the next one.</param>
        /// <param name="transparent">Which entry in the color map should be transparent?</param>
        public void WriteControl(ushort delay, int transparent)
        {
            WriteControl(delay, transparent, false, GifDisposalMethod.NoDisposal);
        }

        /// <summary>
        /// Writes a graphic control extension to the stream.
        /// </summary>
        /// <param name="delay">How long to wait after showing this image, to display the next one.</param>
        /// <param name="transparent">Which entry in the color map should be transparent?</param>
        /// <param name="userInput">Does the viewer need user input before showing the next frame?</param>
        /// <param name="disposalMethod">How should this frame clean up?</param>
        public void WriteControl(ushort delay, int transparent, bool userInput, GifDisposalMethod disposalMethod)
        {
            writeControlInternal(this.stream, delay, transparent, userInput, disposalMethod);
        }

        /// <summary>
        /// Returns a graphic control extension as bytes.
        /// </summary>
        /// <param name="delay">How long to wait after showing this image, to display the next one.</param>
        public byte[] GetControl(ushort delay)
        {
            return GetControl(delay, -1, false, GifDisposalMethod.NoDisposal);
        }

        /// <summary>
        /// Returns a graphic control extension as bytes.
        /// </summary>
        /// <param name="delay">How long to wait after showing this image, to display the next one.</param>
        /// <param name="transparent">Which entry in the color map should be transparent?</param>
        public byte[] GetControl(ushort delay, int transparent)
        {
            return GetControl(delay, transparent, false, GifDisposalMethod.NoDisposal);
        }

        /// <summary>
        /// Returns a graphic control extension as bytes.
        /// </summary>
        /// <param name="delay">How long to wait after showing this image, to display the next one.</param>
        /// <param name="transparent">Which entry in the color map should be transparent?</param>
        /// <param name="userInput">Does the viewer need user input before showing the next frame?</param>
        /// <param name="disposalMethod">How should this frame clean up?</param>
        public byte[] GetControl(ushort delay, int transparent, bool userInput, GifDisposalMethod disposalMethod)
        {
            MemoryStream ms = new MemoryStream();
            writeControlInternal(ms, delay, transparent, userInput, disposalMethod);
            return ms.ToArray();
        }

        /// <summary>
        /// The block is always 8 bytes: introducer, label, size 4, packed flags, 16-bit delay,
        /// index and terminator. For example, a delay of 10 gives a 0.1 second pause.
        /// </summary>
        void writeControlInternal(Stream s, ushort delay, int transparent, bool userInput, GifDisposalMethod disposalMethod)
        {
            BinaryWriter bw = new BinaryWriter(s);
            
            // Extension Introducer - Identify the beginning of an Extension block.
            bw.Write((byte)0x21);
            // GraphicControlLabel - Identifies the current block as a Graphic Control Extension.
            bw.Write((byte)0xF9);
            // Byte size of the block.
            bw.Write((byte)4);

            // Packed Fields
            // 3 Reserved, bits Reserved for future use.
            // 3 Disposal Method, Indicates the way in which the graphic is to be treated after being displayed.
            // 1 User Input Flag, Indicates whether or not user input is expected before continuing.
            // 1 Transparent Color Flag, Indicates whether a transparency index is given in the Transparent Index field.
            byte flags = 0;
            
            // Only indices 0 to 255 set the flag. Any other value writes index 0 with the flag
            // clear.
            if (transparent >= 0 && transparent <= 255)
                flags |= 0x1;
            
            if (userInput)
                flags |= 0x2;

            // The disposal method occupies bits 2 to 4. For example, RestoreBgColor (2) becomes
            // 0x08.
            flags |= (byte)((byte)disposalMethod << 2);

            bw.Write(flags);
            
            // 16 bit delay between showing frames in ticks of 1/100th of a Second.
            bw.Write(delay);

            // Transparent Color Index - Entry in color table to be used as transparent color.
            if (transparent >= 0 && transparent <= 255)
                bw.Write((byte)transparent);
            else
                bw.Write((byte)0);

            // Block terminator
            bw.Write((byte)0);
        }

        #endregion
    }
}
