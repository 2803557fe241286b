/*
 * Shares one process-wide dictionary of bitmap images keyed by string; it stays null until some
 * code assigns it.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Windows.Media.Imaging;

namespace ErrorReportV2.Classes
{
    public static class GlobalDictionaryClass
    {
        public static Dictionary<string, BitmapImage> gravatarDic { get; set; }
    }

}
