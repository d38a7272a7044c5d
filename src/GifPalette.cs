/*
 * Holds a fixed table of 256 colors by index; unset entries stay default Color, and other indices
 * throw.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

namespace Rennonor.Gif
{
    public class GifPalette
    {
        Color[] entries;

        public GifPalette()
        {
            entries = new Color[256];
        }

        public Color this[int index]
        {
            set { entries[index] = value; }
            get { return entries[index]; }
        }
    }
}
