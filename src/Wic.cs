/*
 * Turns raw image bytes into a System.Drawing Image by decoding them with WPF's BitmapDecoder and
 * re-encoding the first frame as PNG in memory.
 */
using System.Drawing;
using System.IO;

namespace ZenreRel
{
    static class Wic
    {
        // HEIC などは WIC のコーデックで開き、PNG に書き直してから GDI+ の Bitmap にする。
        // Bitmap は Stream を使い続けるので、mem は閉じない。
        public static Image Load(byte[] raw)
        {
            using (var ms = new MemoryStream(raw)) {
                // OnLoad decodes everything at once, which lets ms be disposed when the using
                // block ends. Only frame 0 is kept, so later frames of multi-frame files are
                // dropped.
                var dec = System.Windows.Media.Imaging.BitmapDecoder.Create(
                    ms, System.Windows.Media.Imaging.BitmapCreateOptions.None,
                    System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
                enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(dec.Frames[0]));
                var mem = new MemoryStream();
                enc.Save(mem);
                mem.Position = 0;
                return new Bitmap(mem);
            }
        }
    }
}
