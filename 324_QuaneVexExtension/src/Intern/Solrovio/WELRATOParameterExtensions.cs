/*
 * Formats a parameter as a command-line argument "--name:value", where name is the parameter's
 * ToString(); e.g. a parameter printing "mode" with value "1" gives "--mode:1".
 */
namespace QuaneVex.Extension.Intern.Solrovio
{
    using System;

    static class WELRATOParameterExtensions {

        public static String generateParamterValuePair(this Parameters welratoParamter, String value) {
            return string.Format("--{0}:{1}", welratoParamter.ToString(), value);
        }
    }
}
