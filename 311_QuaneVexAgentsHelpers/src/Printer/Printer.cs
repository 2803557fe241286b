/*
 * Guesses a printer's manufacturer from two strings, the system name and the device name given to
 * the constructor, by lower-casing each and searching it for brand substrings. Each isX method
 * tests both strings. detectPrinterMethod runs every one of them in a fixed order and keeps the
 * last brand that matched. It falls back to Default, or to Unknown when both strings are empty.
 * Two object-identifier strings are exposed as constants, but nothing in the class reads them.
 */
using System;
using System.Linq;

namespace QuaneVex.Agents.Helpers.Printer
{
    public class Printer
    {
        /// <summary>
        /// Public constants for callers; no method in this class uses either value.
        /// </summary>
        public static readonly string OID_SYS_NAME = ".1.3.6.1.2.1.1.1.0";
        public static readonly string OID_DEV_NAME = ".1.3.6.1.2.1.25.3.2.1.3.1";

        private string sysName = string.Empty;
        private string devName = string.Empty;

        /// <summary>
        /// Stores the strings as given. Every brand check calls ToLower on both, so neither may be
        /// null.
        /// </summary>
        public Printer(string sysName, string deviceName)
        {
            this.sysName = sysName;
            this.devName = deviceName;
        }

        /// <summary>
        /// Every check runs and none returns early, so a later match overwrites an earlier one. For
        /// example, a sysName containing "utax_ta printing system" first makes isUtax true and then
        /// isKyocera true, and the isKyocera result is returned.
        /// </summary>
        public PrinterManufacturer detectPrinterMethod()
        {
            PrinterManufacturer pm = PrinterManufacturer.Default;

            // With both strings empty, no check below can match, because Contains with a non-empty
            // word is false on an empty string. Unknown is therefore the final result. Non-empty
            // strings that match nothing give Default.
            if (string.IsNullOrEmpty(this.sysName) && string.IsNullOrEmpty(this.devName))
            {
                pm = PrinterManufacturer.Unknown;
            }

            if (isOKI())
            {
                pm = PrinterManufacturer.OKI;
            }

            if (isHP())
            {
                pm = PrinterManufacturer.HP;
            }

            if (isBrother())
            {
                pm = PrinterManufacturer.Brother;
            }

            if (isCanon())
            {
                pm = PrinterManufacturer.Canon;
            }

            if (isKonicaMinolta())
            {
                pm = PrinterManufacturer.KonicaMinolta;
            }

            if (isRicoh())
            {
                pm = PrinterManufacturer.Ricoh;
            }

            if (isSharp())
            {
                pm = PrinterManufacturer.Sharp;
            }

            if (isUtax())
            {
                pm = PrinterManufacturer.Utax;
            }

            if (isXerox())
            {
                pm = PrinterManufacturer.Xerox;
            }

            if (isMuratec())
            {
                pm = PrinterManufacturer.Muratec;
            }

            if (isDevelop())
            {
                pm = PrinterManufacturer.Develop;
            }

            if (isSamsung())
            {
                pm = PrinterManufacturer.Samsung;
            }

            // The isGeneric check sits before isLexmark, isKyocera, isToshiba and isEpson, so a
            // match from any of those replaces a Generic result.
            if (isGeneric())
            {
                pm = PrinterManufacturer.Generic;
            }

            if (isLexmark())
            {
                pm = PrinterManufacturer.Lexmark;
            }

            if (isKyocera())
            {
                pm = PrinterManufacturer.Kyocera;
            }

            if (isToshiba())
            {
                pm = PrinterManufacturer.Toshiba;
            }

            // isEpson runs last, so its match beats any other brand found in the same strings.
            if (isEpson())
            {
                pm = PrinterManufacturer.Epson;
            }

            return pm;
        }

        public bool isEpson()
        {
            return this.devName.ToLower().Contains("epson") || this.sysName.ToLower().Contains("epson");
        }

        public bool isToshiba()
        {
            return this.devName.ToLower().Contains("toshiba") || this.sysName.ToLower().Contains("toshiba");
        }

        /// <summary>
        /// Matching is on plain substrings, so any word containing these three letters counts, and
        /// a later check in detectPrinterMethod may still override it.
        /// </summary>
        public bool isOKI()
        {
            return (this.devName.ToLower().Contains("oki")|| this.sysName.ToLower().Contains("oki"));
        }

        public bool isHP()
        {
            return (this.devName.ToLower().Contains("hp") || this.sysName.ToLower().Contains("hp") || this.sysName.ToLower().Contains("designjetT"));
        }

        public bool isBrother()
        {
            return (this.devName.ToLower().Contains("brother") || this.sysName.ToLower().Contains("brother"));
        }

        public bool isSharp()
        {
            return (this.devName.ToLower().Contains("sharp") || this.sysName.ToLower().Contains("sharp"));
        }

        public bool isKonicaMinolta()
        {
            // Accepts the two-letter "km" as well as the full name, so any text holding those
            // letters together, such as "pkm-200", matches.
            return (this.devName.ToLower().Contains("km") || this.sysName.ToLower().Contains("km") ||
                    this.devName.ToLower().Contains("konica minolta") || this.sysName.ToLower().Contains("konica minolta")); //konica minolta
        }

        public bool isUtax()
        {
            return (this.devName.ToLower().Contains("utax") || this.sysName.ToLower().Contains("utax")); //utax
        }

        public bool isCanon()
        {
            return (this.devName.ToLower().Contains("canon") || this.sysName.ToLower().Contains("canon"));
        }

        public bool isSamsung()
        {
            return (this.devName.ToLower().Contains("samsung") || this.sysName.ToLower().Contains("samsung"));
        }

        public bool isRicoh()
        {
            // Strings containing "nrg" are counted here as well as those containing "ricoh".
            return (this.devName.ToLower().Contains("ricoh") || this.sysName.ToLower().Contains("ricoh") || 
                    this.devName.ToLower().Contains("nrg") || this.sysName.ToLower().Contains("nrg"));
        }

        public bool isXerox()
        {
            return (this.devName.ToLower().Contains("xerox") || this.sysName.ToLower().Contains("xerox"));
        }

        public bool isDevelop()
        {
            return (this.devName.ToLower().Contains("develop") || this.sysName.ToLower().Contains("develop"));
        }

        public bool isKyocera()
        {
            // Besides "kyocera", strings with "olivetti", or a sysName with "utax_ta printing
            // system", are classed here. Because this check runs after isUtax, such devices end up
            // in this category rather than Utax.
            return (this.devName.ToLower().Contains("kyocera") || this.sysName.ToLower().Contains("kyocera") ||
                    this.devName.ToLower().Contains("olivetti") || this.sysName.ToLower().Contains("olivetti") ||
                    this.sysName.ToLower().Contains("utax_ta printing system")); //Kyocera/Olivetti
        }

        public bool isMuratec()
        {
            return (this.devName.ToLower().Contains("muratec") || this.sysName.ToLower().Contains("muratec"));
        }

        public bool isLexmark()
        {
            return (this.devName.ToLower().Contains("lexmark") || this.sysName.ToLower().Contains("lexmark"));
        }

        public bool isGeneric()
        {
            return (this.devName.ToLower().Contains("generic") || this.sysName.ToLower().Contains("generic"));
        }
    }
}
