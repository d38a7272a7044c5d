/*
 * Encodes an array of palette indices as LZW-compressed GIF image data. GifCompressor walks the
 * pixels, finds the longest run already in its string table, emits that run's code and adds the
 * run plus the next pixel as a new code. BitPacker packs each variable-width code into bytes, low
 * bit first, and writes them as length-prefixed sub-blocks. WriteDataBlocks drives the process and
 * returns the byte count written.
 */
using System;
using System.Linq;
using System.Drawing.Imaging;
using System.IO;

namespace Rennonor.Gif
{
    public class GifCompressor
    {
        BitPacker bp;
        ulong nofdata;
        ulong curordinal;
        byte pixel;
        byte[] data;
        ushort datadepth;
        ushort nbits;
        /// <summary>
        /// The string table is a tree indexed by code: axon holds a node's first child, next its
        /// next sibling, and pix the pixel it adds. A value of 0 means none, because added codes
        /// start at cc + 2.
        /// </summary>
        ushort[] axon;
        ushort[] next;
        byte[] pix;
        ulong cc, eoi;
        ushort freecode;
        Stream stream;

        public GifCompressor(Stream stream)
        {
            this.stream = stream;
        }

        void iniroots()
        {
            // Roots are the codes 0 to 2^max(2, datadepth) - 1, one per possible pixel, each
            // starting with no children.
            ushort treecap = (ushort)(1 << Math.Max((ushort)2, datadepth));
            for (ushort i = 0; i < treecap; i++)
            {
                axon[i] = 0;
                pix[i] = (byte)i;
            }
        }

        /// <summary>
        /// Clearing only the roots' child links drops every added code, since added codes are
        /// reached only through roots. Their old slots are reset when freecode reuses them.
        /// </summary>
        void flushStringTable()
        {
            ushort mc = (ushort)(1 << Math.Max((ushort)2, datadepth));
            for (ushort i = 0; i < mc; i++)
                axon[i] = 0;
        }

        /// <summary>
        /// Follows the sibling chain of headnode's children and returns the child that adds pixel,
        /// or 0 if that string is not yet in the table.
        /// </summary>
        ushort findPixelOutlet(ushort headnode, byte pixel)
        {
            ushort cursor = axon[headnode];
            while (cursor > 0)
            {
                if (pix[cursor] == pixel)
                    return cursor;
                cursor = next[cursor];
            }
            return 0;
        }

        /// <summary>
        /// Starting from the current pixel as a root, follows children while the next pixel matches
        /// and emits the longest match. It then records that match plus the unmatched pixel as code
        /// freecode, linked as the last child of first. The unmatched pixel stays in pixel and
        /// starts the next step. At the end of input it emits the match without adding a code.
        /// </summary>
        ulong weiter()
        {
            ushort first = pixel;
            curordinal++;
            if (curordinal > nofdata)
            {
                bp.Submit(first, nbits);
                return curordinal;
            }
            pixel = data[curordinal - 1];
            ushort treenode;
            while ((treenode = findPixelOutlet(first, pixel)) != 0)
            {
                first = treenode;
                curordinal++;
                if (curordinal > nofdata)
                {
                    bp.Submit(first, nbits);
                    return curordinal;
                }
                pixel = data[curordinal - 1];
            }
            bp.Submit(first, nbits);

            //encode codes for the new previously unknown strings
            pix[freecode] = pixel;
            next[freecode] = 0;
            axon[freecode] = 0;

            treenode = axon[first];
            if (treenode == 0)
                axon[first] = freecode;
            else
            {
                while (next[treenode] > 0)
                    treenode = next[treenode];
                next[treenode] = freecode;
            }
            return curordinal;
        }

        /// <summary>
        /// pixeldata must hold at least one byte, because its first pixel is read before any check.
        /// With dd = 8: nbits = 9, cc = 256, eoi = 257, and the first free code is 258. The result
        /// adds 2 for the code-size byte and the zero terminator.
        /// </summary>
        public ulong WriteDataBlocks(byte[] pixeldata, ushort dd)
        {
            nofdata = (ulong)pixeldata.LongLength;
            this.data = pixeldata;
            curordinal = 1;
            pixel = data[curordinal - 1];
            datadepth = dd;
            nbits = (ushort)Math.Max(3, dd + 1);
            //stdcode bit settings 
            cc = (ulong)(1 << (nbits - 1));
            eoi = cc + 1;
            freecode = (ushort)(cc + 2);

            bp = new BitPacker(stream);
            
            //0x1000 == 4096
            axon    = new ushort[4096];
            next    = new ushort[4096];
            pix     = new byte[4096];

            iniroots();
            
            stream.WriteByte(Math.Max((byte)datadepth, (byte)2));

            bp.Submit(cc, nbits);
            while (true)
            {
                weiter();

                // The code width grows when the next code would no longer fit. For example, at 9
                // bits the width becomes 10 when freecode reaches 512. This also holds after the
                // final code, which the decoder still adds, so the end code uses the new width.
                if (freecode == (1 << nbits))
                    nbits++;

                if (curordinal > nofdata)
                {
                    bp.Submit(eoi, nbits);
                    bp.WriteFlush();
                    stream.WriteByte(0x00);
                    
                    //clean up
                    axon    = null;
                    next    = null;
                    pix     = null;

                    ulong byteswritten = 2 + bp.BytesWritten;
                    bp = null;
                    return byteswritten;
                }
                freecode++;
                // At 4095 the table is cleared, a clear code is sent at the current width, and
                // width and free code restart.
                if (freecode == 4095)
                {
                    flushStringTable();
                    bp.Submit(cc, nbits);
                    nbits = (ushort)Math.Max(3, 1 + datadepth);
                    freecode = (ushort)(cc + 2);
                }
            }
        }
    }

    public class BitPacker
    {
        Stream stream;
        byte[] buffer;
        int pos;
        ushort need;
        ulong bytesWritten;

        public BitPacker(Stream stream)
        {
            this.stream = stream;
            need = 8;
            buffer = new byte[260];
            bytesWritten = 0;
            pos = 0; 
            buffer[0] = 0;
        }

        public ulong BytesWritten { get { return bytesWritten; } }

        /// <summary>
        /// need counts the free high bits left in buffer[pos], and is 8 when that byte is empty. A
        /// 9-bit code fills an empty byte with its low 8 bits, then puts its top bit at bit 0 of
        /// the next byte, leaving need = 7. A negative n pads out a partly filled byte.
        /// </summary>
        int addCodeToBuffer(ulong code, short n)
        {
            if (n < 0)
            {
                if (need < 8)
                {
                    pos++;
                    buffer[pos] = 0;
                }
                need = 8;
                return pos;
            }
            while (n >= need)
            {
                ulong mask = (ulong)((1 << need) - 1);
                buffer[pos] |= (byte)((mask & code) << (8 - need));
                pos++;
                buffer[pos] = 0;
                code >>= need;
                n -= (short)need;
                need = 8;
            }
            if (n > 0)
            {
                ulong mask = (ulong)((1 << n) - 1);
                buffer[pos] |= (byte)((mask & code) << (8 - need));
                need -= (ushort)n;
            }
            return pos;
        }

        public int Submit(ulong code, ushort n)
        {
            addCodeToBuffer(code, (short)n);
            // A full 255-byte sub-block goes out behind its length byte. The bytes past it move to
            // the front, and 256 bytes are counted.
            if (pos >= 255)
            {
                stream.WriteByte(255);
                stream.Write(buffer, 0, 255);
                buffer[0] = buffer[255];
                buffer[1] = buffer[256];
                buffer[2] = buffer[257];
                buffer[3] = buffer[258];
                pos -= 255;
                bytesWritten += 256;
            }
            return pos;
        }

        public void WriteFlush()
        {
            addCodeToBuffer(0, -1);
            if (pos > 0)
            {
                stream.WriteByte((byte)pos);
                stream.Write(buffer, 0, pos);
                this.bytesWritten += (ulong)(pos + 1);
                pos = 0; buffer[0] = 0;
                need = 8;
            }
        }
    }
}
