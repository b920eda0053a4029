// Stands in for the designer-generated resource class, whose images and icons are not here: each
// resource is a blank (transparent) placeholder made in code, once.
using System.Drawing;

namespace PRG007_V3.Properties
{
    internal class Resources
    {
        private static readonly Bitmap _Logo = new Bitmap(50, 50);
        // 30 x 30 is the size of the password prompt's picture box.
        private static readonly Bitmap _Lock = new Bitmap(30, 30);
        private static readonly Icon _Info = BlankIcon();
        private static readonly Icon _LockIcon = BlankIcon();

        internal static Bitmap Logo_SYLANIX_50x50
        {
            get { return _Logo; }
        }

        internal static Bitmap Lock
        {
            get { return _Lock; }
        }

        internal static Icon Info
        {
            get { return _Info; }
        }

        internal static Icon _lock
        {
            get { return _LockIcon; }
        }

        private static Icon BlankIcon()
        {
            using (Bitmap bmp = new Bitmap(16, 16))
                return Icon.FromHandle(bmp.GetHicon());
        }
    }
}
