/*
 * Maps a System.Drawing.Printing paper kind onto the monitor's own PaperFormat enum, folding
 * extra, rotated, transverse and similar variants into their base A size and falling back to
 * Unkown for anything else.
 */
using System.Drawing.Printing;

namespace ZenmeBex.Print.Monitor
{
    public static class PaperFormatHelper
    {
        /// <summary>
        /// Xsize and Ysize are only read for PaperKind.Custom; the watcher passes the job's paper
        /// length and width.
        /// </summary>
        public static PaperFormat ToZenmeBex(this PaperKind paper, int Xsize, int Ysize)
        {
            switch (paper)
            {
                case PaperKind.A2:
                    return PaperFormat.A2;
                case PaperKind.A3:
                case PaperKind.A3Extra:
                case PaperKind.A3ExtraTransverse:
                case PaperKind.A3Rotated:
                case PaperKind.A3Transverse:
                    return PaperFormat.A3;
                case PaperKind.A4:
                case PaperKind.A4Small:
                case PaperKind.A4Extra:
                case PaperKind.A4Transverse:
                case PaperKind.A4Plus:
                case PaperKind.A4Rotated:
                    return PaperFormat.A4;
                case PaperKind.A5:
                case PaperKind.A5Extra:
                case PaperKind.A5Rotated:
                case PaperKind.A5Transverse:
                    return PaperFormat.A5;
                case PaperKind.Custom:
                    // Custom sizes count as A3 or A4 only on an exact match, in either
                    // orientation; e.g. 2100 by 2970 or 2970 by 2100 gives A4, while 2100 by 2971
                    // gives Unkown.
                    if ((Xsize == 2970 && Ysize == 4200) || (Xsize == 4200 && Ysize == 2970))
                        return PaperFormat.A3;
                    else if ((Xsize == 2100 && Ysize == 2970) || (Xsize == 2970 && Ysize == 2100))
                        return PaperFormat.A4 ;
                    else return PaperFormat.Unkown;
                default: return PaperFormat.Unkown;
            }
        }
    }
}
