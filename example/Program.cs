using System;
using System.Drawing;
using System.IO;

namespace Rennonor.Gif.Example
{
    /// <summary>
    /// Writes an animated GIF of a square that moves across the screen and changes colour.
    /// </summary>
    class Program
    {
        const int Side = 64;
        const int Square = 16;

        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono Rennonor.Gif.Example.exe OUTPUT.gif");
                return 2;
            }

            using (FileStream stream = File.Create(args[0]))
            {
                GifWriter writer = new GifWriter(Side, Side, stream);
                writer.Palette[0] = Color.White;
                writer.Palette[1] = Color.Red;
                writer.Palette[2] = Color.Green;
                writer.Palette[3] = Color.Blue;
                writer.BgColor = 0;

                writer.WriteHeaders();
                for (int frame = 0; frame < 3; frame++)
                {
                    byte[] data = new byte[Side * Side];
                    int corner = frame * (Side - Square) / 2;
                    for (int y = corner; y < corner + Square; y++)
                        for (int x = corner; x < corner + Square; x++)
                            data[y * Side + x] = (byte)(frame + 1);

                    // Half a second per frame; the white background is transparent and is
                    // restored after each frame, so only the current square shows.
                    writer.WriteControl(50, 0, false, GifDisposalMethod.RestoreBgColor);
                    writer.WriteFrame(data);
                }
                writer.WriteTrailer();
            }

            Console.WriteLine("wrote {0} ({1} bytes)", Path.GetFullPath(args[0]), new FileInfo(args[0]).Length);
            return 0;
        }
    }
}
