using Jalmebex.AppLogic;
using Jalmebex.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Jalmebex.CsvOutput
{
    public class CollectionCsvWriter : CsvWriter
    {
        /// <summary>
        /// This method can be used to write a list of ICsvConvertables into a file. The method will check the last line of the .csv file
        /// against the list of objects to prevent double entries.
        /// 
        /// It will write the CSV UTF-8 formatted.
        /// </summary>
        /// <param name="file">the path to the file to write the .csv to</param>
        /// <param name="objects">the list of objects to write to CSV</param>
        /// <returns></returns>
        public Boolean WriteCollection(String file, List<ICsvConvertable> objects)
        {
            try
            {
                // An empty list writes nothing, not even a header, and reports false.
                if (objects.Count == 0)
                    return false;

                // Serializes objects in list and stores them in separate list
                List<String> serializedObjects = new List<String>();
                foreach(ICsvConvertable csv in objects)
                {
                    serializedObjects.Add(csv.Serialize());
                }

                Boolean fileAlreadyExists = true;
                if (!File.Exists(file))
                {
                    fileAlreadyExists = false;
                    Logger.Info("File not found. Creating new file: " + file);
                    // A new file gets the header from the first object, and fileAlreadyExists
                    // stays false so the duplicate check below is skipped.
                    Write(file, objects[0].GetCsvHeaders());
                }

                if (Extensions.Helper.CanReadFile(file))
                {
                    // Case: file already exists
                    if (fileAlreadyExists)
                    {
                        // Search for position in list of new measurements, where the CSV lines need to be 
                        // appended
                        int pos = serializedObjects.IndexOf(GetLastLine(file));
                        if (pos >= 0) // Success: most recent object in file was found in objects list
                        {
                            // Remove all objects already contained in file
                            pos++;
                            serializedObjects = serializedObjects.GetRange(pos, serializedObjects.Count - pos);
                        }
                        else if (NumberOfLines(file) == 0) // File is empty and needs to have at least a header
                        {
                            // An existing file with no lines gets its header here. Write replaces
                            // the file content.
                            Write(file, objects[0].GetCsvHeaders());
                        }
                    }

                    // Start appending new lines to CSV file, which are measurements contained in the "objects" list
                    // If last existing line of file does not contain an empty line at the end, an empty line is added first
                    if (serializedObjects.Count > 0 && !FileEndWithNewLine(file))
                    {
                        // The header from Write has no trailing newline, so without this prefix
                        // the first new line would be joined onto the last existing line.
                        serializedObjects[0] = Environment.NewLine + serializedObjects[0];
                    }
                    // AppendAllLines ends every line with a newline, so the next call finds the
                    // file ending with one.
                    Append(file, serializedObjects.ToArray());
                    Logger.Info("Data were written to CSV successfully");

                }
                else
                {
                    // The localized OK caption applies only while this dialog is shown, between
                    // Register and Unregister.
                    MessageBoxManager.OK = Extensions.Extensions.GetLocalizedString("buttonOk");
                    MessageBoxManager.Register();
                    MessageBox.Show(Extensions.Extensions.GetLocalizedString("saveLocalCopyErrorText"), Extensions.Extensions.GetLocalizedString("saveLocalCopyErrorCaption"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    MessageBoxManager.Unregister();
                    Logger.Info("File is locked by another program, Couldn't write measurements.");
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                // Any exception, including one from Serialize or from file access, is logged and
                // reported as false.
                Logger.Error("Writing measurements to CSV failed", e, EventId.Application);
                return false;
            }
        }
    }
}
