namespace MelviLin.DVDProfiler
{
    using System;
    using System.IO;
    using System.Text;
    using System.Text.RegularExpressions;

    public static class Utilities
    {
        // Characters that XML 1.0 does not allow: control characters other than tab, LF and CR,
        // raw or as character references (&#1; ... &#31;, &#x1; ... &#x1F;).
        private static readonly Regex s_InvalidCharacterRegex = new Regex(
            @"[\x00-\x08\x0B\x0C\x0E-\x1F]|&#(x0*([0-8BbCcEeFf]|1[0-9A-Fa-f])|0*([0-8]|1[124-9]|2[0-9]|3[01]));");

        /// <summary>
        /// Writes a copy of the collection file without the characters that keep XmlSerializer from reading it.
        /// </summary>
        /// <returns>The path of the corrected copy.</returns>
        public static String CorrectXml(String fileName)
        {
            // ISO-8859-1 maps every byte to one character and back, so the declared encoding still holds.
            Encoding encoding = Encoding.GetEncoding("ISO-8859-1");

            String text = encoding.GetString(File.ReadAllBytes(fileName));

            // The input file is left untouched, and this method never deletes the temporary copy.
            String correctedFileName = Path.GetTempFileName();

            // Tab, LF, CR and references such as &#10; or &#x41; stay, so only the listed
            // characters go.
            File.WriteAllBytes(correctedFileName, encoding.GetBytes(s_InvalidCharacterRegex.Replace(text, String.Empty)));

            return correctedFileName;
        }
    }
}
