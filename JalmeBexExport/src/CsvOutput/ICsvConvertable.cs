using System;

namespace Jalmebex.CsvOutput
{
    /// <summary>
    /// An object that CollectionCsvWriter can write as one line of a .csv file.
    /// </summary>
    public interface ICsvConvertable
    {
        /// <summary>
        /// The object as one CSV line, without a line break.
        /// </summary>
        String Serialize();

        /// <summary>
        /// The header line of the file, without a line break.
        /// </summary>
        String GetCsvHeaders();
    }
}
