using System;
using System.IO;
using System.Linq;

namespace Jalmebex.CsvOutput
{
    public class CsvWriter
    {
        #region Writing to a file
        /// <summary>
        /// Writes an object to the given file
        /// </summary>
        /// <param name="file">the file to write to</param>
        /// <param name="line">the value to write to the file</param>
        protected void Write(String file, String line)
        {
            // Replaces the whole file content and adds no newline after the line.
            File.WriteAllText(file, line, System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// Appends a given string with a new line to the given file
        /// </summary>
        /// <param name="file">the file to append to</param>
        /// <param name="line">the value to append to the file</param>
        protected void Append(String file, String[] line)
        {
            // Each entry is written followed by a line terminator.
            File.AppendAllLines(file, line, System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// This method reads the number of lines of the csv file.
        /// </summary>
        /// <param name="file">the file the number should be read from</param>
        /// <returns>number of lines of the given csv file</returns>
        protected int NumberOfLines(String file)
        {
            // Streams the file, and a zero-length file gives 0.
            return File.ReadLines(file).Count();
        }

        /// <summary>
        /// Returns the last line of a given text file
        /// </summary>
        /// <param name="file">the path to the file the last line should be read from</param>
        /// <returns>the last line of a given file</returns>
        protected String GetLastLine(String file)
        {
            try
            {
                // ReadLines streams the file, so only the last line is held. A file with no lines
                // makes Last throw, and the result is then an empty string.
                return File.ReadLines(file).Last();
            }
            catch (InvalidOperationException e)
            {
                return "";
            }
        }

        /// <summary>
        /// This file checks if a file ends with an empty line or not
        /// </summary>
        /// <param name="file">the path to the file to check</param>
        /// <returns>returns true for a file that ends with an empty line and false, if not</returns>
        protected Boolean FileEndWithNewLine(String file)
        {
            try
            {
                // Reads the whole file into memory. An empty file gives false.
                String content = File.ReadAllText(file);
                return content.EndsWith("\r\n") || content.EndsWith("\n");
            }
            catch (InvalidOperationException e)
            {
                return false;
            }
        }
        #endregion
    }
}
