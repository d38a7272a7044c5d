/*
 * Tests the GIF encoder by building streams in memory and comparing them with byte layouts from
 * the GIF format, or by decoding them with System.Drawing and checking every pixel. Most writer
 * tests call a Get method and the matching Write method on the same writer, then check that the
 * stream holds exactly the returned bytes. The compressor test writes the headers by hand and
 * calls the compressor on its own, so its blocks are checked apart from the writer.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;

namespace Rennonor.Gif.Tests
{
    public class GifWriterTests
    {
        [Fact]
        public void HeadersHoldScreenAndWholePalette()
        {
            MemoryStream ms = new MemoryStream();
            GifWriter writer = new GifWriter(300, 513, ms);
            writer.Palette[1] = Color.FromArgb(10, 20, 30);
            writer.BgColor = 7;

            byte[] headers = writer.GetHeaders();
            writer.WriteHeaders();

            // A 13-byte screen block is followed by a 256-entry colour table of 3 bytes each, 781
            // bytes in all.
            Assert.Equal(13 + 256 * 3, headers.Length);
            // Width 300 is written low byte first as 0x2C, 0x01, and height 513 as 0x01, 0x02.
            // Packed byte 0xF7 sets the global table flag, colour resolution 7 and size 7, which
            // gives 2^(7+1) = 256 entries. The background index is 7 and the aspect byte is 0.
            Assert.Equal(new byte[] { 0x47, 0x49, 0x46, 0x38, 0x39, 0x61, 0x2C, 0x01, 0x01, 0x02, 0xF7, 7, 0 },
                headers.Take(13));
            // Entry 0 was never set and is written as black, and entry 1 holds the colour set
            // above.
            Assert.Equal(new byte[] { 0, 0, 0, 10, 20, 30 }, headers.Skip(13).Take(6));
            Assert.Equal(headers, ms.ToArray());
        }

        [Fact]
        public void ControlPacksDelayTransparencyUserInputAndDisposal()
        {
            MemoryStream ms = new MemoryStream();
            GifWriter writer = new GifWriter(1, 1, ms);

            byte[] plain = writer.GetControl(300);
            byte[] transparent = writer.GetControl(10, 255);
            byte[] full = writer.GetControl(10, 4, true, GifDisposalMethod.RestoreBgColor);
            // Delay 300 is written low byte first as 0x2C, 0x01, and a zero packed byte means no
            // flags and no disposal method.
            Assert.Equal(new byte[] { 0x21, 0xF9, 4, 0x00, 0x2C, 0x01, 0, 0 }, plain);
            Assert.Equal(new byte[] { 0x21, 0xF9, 4, 0x01, 10, 0, 255, 0 }, transparent);
            // 0x0B is disposal 2 shifted left by two (8), plus the user-input bit (2) and the
            // transparency bit (1).
            Assert.Equal(new byte[] { 0x21, 0xF9, 4, 0x0B, 10, 0, 4, 0 }, full);
            // Index 256 is outside a byte, so the transparency flag stays clear and the index byte
            // is 0, just as with -1.
            Assert.Equal(new byte[] { 0x21, 0xF9, 4, 0x00, 10, 0, 0, 0 }, writer.GetControl(10, 256));
            Assert.Equal(new byte[] { 0x21, 0xF9, 4, 0x0C, 10, 0, 0, 0 },
                writer.GetControl(10, -1, false, GifDisposalMethod.RestorePrevious));

            writer.WriteControl(300);
            writer.WriteControl(10, 255);
            writer.WriteControl(10, 4, true, GifDisposalMethod.RestoreBgColor);
            Assert.Equal(plain.Concat(transparent).Concat(full), ms.ToArray());
        }

        [Fact]
        public void FrameCoversScreenInLengthPrefixedSubBlocks()
        {
            MemoryStream ms = new MemoryStream();
            GifWriter writer = new GifWriter(300, 200, ms);
            byte[] data = RandomIndices(300 * 200, 256, 1);

            byte[] frame = writer.GetFrame(data);
            writer.WriteFrame(data);

            // Left 0, top 0, width 300, height 200, a packed byte of 0 (no local colour table),
            // then LZW minimum code size 8.
            Assert.Equal(new byte[] { 0x2C, 0, 0, 0, 0, 0x2C, 0x01, 0xC8, 0x00, 0x00, 8 }, frame.Take(11));
            int pos = 11;
            int fullBlocks = 0;
            // Each sub-block starts with its length, so jumping length + 1 reaches the next one,
            // until a zero terminator.
            while (frame[pos] != 0)
            {
                if (frame[pos] == 255)
                    fullBlocks++;
                pos += frame[pos] + 1;
            }
            // The terminator must be the frame's last byte, so no bytes follow the last sub-block.
            Assert.Equal(frame.Length - 1, pos);
            // More than two 255-byte blocks show that the 60,000 pixels are split across many
            // sub-blocks, not one.
            Assert.True(fullBlocks > 2);
            Assert.Equal(frame, ms.ToArray());
        }

        [Fact]
        public void TrailerIsOneByte()
        {
            MemoryStream ms = new MemoryStream();
            GifWriter writer = new GifWriter(1, 1, ms);
            writer.WriteTrailer();
            Assert.Equal(new byte[] { 0x3B }, writer.GetTrailer());
            Assert.Equal(new byte[] { 0x3B }, ms.ToArray());
        }

        [Fact]
        public void AnimatedFileDecodesToWrittenColours()
        {
            MemoryStream ms = new MemoryStream();
            GifWriter writer = new GifWriter(300, 200, ms);
            Color[] colours = new Color[256];
            for (int i = 0; i < 256; i++)
            {
                colours[i] = Color.FromArgb(i, 255 - i, (i * 7) & 255);
                writer.Palette[i] = colours[i];
            }
            // The second frame uses only 16 indices, so the two frames compress differently but
            // share one palette.
            byte[][] frames = { RandomIndices(300 * 200, 256, 2), RandomIndices(300 * 200, 16, 3) };

            writer.WriteHeaders();
            foreach (byte[] frame in frames)
            {
                writer.WriteControl(10);
                writer.WriteFrame(frame);
            }
            writer.WriteTrailer();

            ms.Position = 0;
            using (Image image = Image.FromStream(ms))
            {
                FrameDimension dimension = new FrameDimension(image.FrameDimensionsList[0]);
                Assert.Equal(new Size(300, 200), image.Size);
                // Two control and frame pairs must decode as exactly two frames.
                Assert.Equal(2, image.GetFrameCount(dimension));
                for (int f = 0; f < frames.Length; f++)
                {
                    image.SelectActiveFrame(dimension, f);
                    AssertPixels((Bitmap)image, frames[f], colours);
                }
            }
        }

        [Fact]
        public void GetImageCarriesPaletteOfPaletteImage()
        {
            Bitmap source = new Bitmap(1, 1, PixelFormat.Format8bppIndexed);
            ColorPalette sourcePalette = source.Palette;
            for (int i = 0; i < 256; i++)
                sourcePalette.Entries[i] = Color.FromArgb(i, 0, 255 - i);
            source.Palette = sourcePalette;
            GifWriter writer = new GifWriter(4, 3, new MemoryStream());
            writer.PaletteImage = source;

            Bitmap image = writer.GetImage();

            Assert.Equal(PixelFormat.Format8bppIndexed, image.PixelFormat);
            Assert.Equal(new Size(4, 3), image.Size);
            Color[] entries = image.Palette.Entries;
            Assert.Equal(256, entries.Length);
            for (int i = 0; i < 256; i++)
                Assert.Equal(Color.FromArgb(i, 0, 255 - i).ToArgb(), entries[i].ToArgb());
        }

        /// <summary>
        /// A fixed seed gives the same indices on every run, so a failure can be repeated.
        /// </summary>
        internal static byte[] RandomIndices(int count, int range, int seed)
        {
            Random random = new Random(seed);
            byte[] data = new byte[count];
            for (int i = 0; i < count; i++)
                data[i] = (byte)random.Next(range);
            return data;
        }

        /// <summary>
        /// Indices are row-major, y * Width + x. Colours are compared with ToArgb, so Color objects
        /// that hold the same value count as equal.
        /// </summary>
        internal static void AssertPixels(Bitmap image, byte[] indices, Color[] colours)
        {
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                    Assert.Equal(colours[indices[y * image.Width + x]].ToArgb(), image.GetPixel(x, y).ToArgb());
        }
    }

    public class GifCompressorTests
    {
        [Fact]
        public void LowDepthBlocksCountAndDecode()
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);
            Color[] colours = { Color.Red, Color.Lime, Color.Blue, Color.White };
            // Packed byte 0xF1 sets the global table flag, colour resolution 7 and size 1, which
            // gives 2^(1+1) = 4 entries. This matches the four colours written below.
            bw.Write(new byte[] { 0x47, 0x49, 0x46, 0x38, 0x39, 0x61, 200, 0, 200, 0, 0xF1, 0, 0 });
            foreach (Color c in colours)
                bw.Write(new byte[] { c.R, c.G, c.B });
            // The image descriptor ends after its packed byte. The LZW minimum code size byte is
            // left for WriteDataBlocks to write.
            bw.Write(new byte[] { 0x2C, 0, 0, 0, 0, 200, 0, 200, 0, 0 });
            bw.Flush();
            long start = ms.Position;
            byte[] data = GifWriterTests.RandomIndices(200 * 200, 4, 4);

            ulong written = new GifCompressor(ms).WriteDataBlocks(data, 2);
            // The first byte written is the minimum code size passed in, 2, which is enough for
            // the four colour indices.
            Assert.Equal(2, ms.ToArray()[start]);
            // The returned count covers every byte written, including the code-size byte and the
            // block terminator.
            Assert.Equal((ulong)(ms.Length - start), written);
            // A trailer byte is appended so the decoder sees a complete file.
            ms.WriteByte(0x3B);

            ms.Position = 0;
            using (Bitmap image = (Bitmap)Image.FromStream(ms))
                GifWriterTests.AssertPixels(image, data, colours);
        }
    }
}
