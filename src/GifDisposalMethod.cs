/*
 * Values for the disposal-method field of a GIF graphic control extension.
 */
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

namespace Rennonor.Gif
{
    public enum GifDisposalMethod
    {
        NoDisposal = 0x00,
        DoNotDispose = 0x01,
        RestoreBgColor = 0x02,
        RestorePrevious = 0x03
    }
}
