/*
 * Holds the shared brand colors, with ready-made brushes and pens built once at type
 * initialization. Also loads a cursor from raw bytes by way of a temporary file and the Win32
 * LoadCursorFromFile call.
 */
using System;
using System.Drawing;

namespace Veltevan
{
    //=========================================================================================================================
    // Brand Colors and Graphics Objects
    //=========================================================================================================================
 
    public class VeltevanBrand
    {

        /// <summary>
        /// These are public mutable static fields, each holding one instance shared by every
        /// caller, so disposing or reassigning one affects all drawing that uses it.
        /// </summary>
        public static Color BrightOrange = Color.FromArgb(244, 123, 32);
        public static SolidBrush BrightOrangeBrush = new SolidBrush(BrightOrange);
        public static Pen BrightOrangePen = new Pen(BrightOrange);

        public static Color DeepBlue = Color.FromArgb(0, 65, 101);
        public static SolidBrush DeepBlueBrush = new SolidBrush(DeepBlue);

        public static Color MediumBlue = Color.FromArgb(128, 161, 182);
        public static SolidBrush MediumBlueBrush = new SolidBrush(MediumBlue);

        public static Color CoolGrey = Color.FromArgb(231, 231, 232);
        public static SolidBrush CoolGreyBrush = new SolidBrush(CoolGrey);
        public static Pen CoolGreyPen = new Pen(CoolGrey);

        public static Pen CoolGreyPen2 = new Pen(CoolGrey, 2.0F);
        public static Pen WhitePen2 = new Pen(Color.White, 2.0F);

        public static Color LightLightBlue = Color.FromArgb(224, 232, 238);

        public static Color NoTransparencyColor = Color.FromArgb(0, 0, 0, 0);
        /// <summary>
        /// The key color and brush are the same magenta, so areas filled with the brush match the
        /// key exactly.
        /// </summary>
        public static Color TransparentKeyColor = Color.Magenta;
        public static Brush TransparentKeyBrush = Brushes.Magenta;
    }

    //=========================================================================================================================
    // Custom Cursor Load
    //=========================================================================================================================


    public class VeltevanCursor
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr LoadCursorFromFile (string fileName);

        /// <summary>
        /// LoadCursorFromFile needs a path, so the bytes go to a temporary file first. Any
        /// exception while writing, loading or wrapping the handle is swallowed and null is
        /// returned, so callers must handle a null cursor.
        /// </summary>
        public static System.Windows.Forms.Cursor Load(byte[] resourceBytes)
        {
            System.Windows.Forms.Cursor cursor = null;
            string tempFileName = null;

            try
            {
                tempFileName = System.IO.Path.GetTempFileName();
                System.IO.File.WriteAllBytes(tempFileName, resourceBytes);
                IntPtr cursorHandle = LoadCursorFromFile (tempFileName);
                cursor = new System.Windows.Forms.Cursor (cursorHandle);
            }
            catch
            {
            }
            finally
            {
                // The temp file goes whether or not the cursor loaded.
                try { if (tempFileName != null) System.IO.File.Delete(tempFileName); } catch { }
            }

            return cursor;
        }
    }
}
