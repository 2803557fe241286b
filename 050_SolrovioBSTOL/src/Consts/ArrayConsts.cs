/*
 * Single-character arrays shared as static fields, so callers can pass them wherever a char array
 * is needed without allocating one per call.
 */
namespace Solrovio.BSTOL.Consts
{
    public static class ArrayConsts
    {
        public static readonly char[] Dot = { '.' };
        public static readonly char[] DoubleBackslash = { '\\' };
        public static readonly char[] Semicolon = { ';' };
        public static readonly char[] LineBreak = { '\n' };
        public static readonly char[] DoubleQuotes = { '\"' };
    }
}
