using MIVITIX_Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace NORDALIN
{
    /// <summary>
    /// Provides shared methods for drag/drop behaviour in both the Word and Excel add-ins.
    /// Ecm settings let you drag and drop folders and documents, this class provides methods 
    /// for isolating valid drag/drop data and retrieving the IDs of the dragged items.
    /// </summary>
    public static class EcmDragDropHelper
    {
        /// <summary>
        /// Name of the drag drop format
        /// </summary>
        private static readonly string _objectiveIdsFormat = @"ObjectiveObjectIds";

        /// <summary>
        /// Determines if the data object can support drag/drop ecm operations
        /// </summary>
        /// <param name="data">Drag drop data</param>
        /// <returns>True if valid drag drop data</returns>
        public static bool IsValidDragDropFormat(IDataObject data)
        {
            // This format is unique to the content server client, there is an official 'Object' drag format
            // but the client doesn't use it, so we'll use this one
            if (data.GetDataPresent(_objectiveIdsFormat))
            {
                // The server format is checked first, so when a drag carries both this format and
                // text, the text is ignored.
                return true;
            } 

            // Plain text drags (e.g. from browsers) are text or unicodetext, this is the best way
            // that I can find to detect plain text format
            return data.GetDataPresent(DataFormats.Text) || data.GetDataPresent(DataFormats.UnicodeText);
        }

        /// <summary>
        /// Gets a list of document or folder Ids from the drag drop data
        /// </summary>
        /// <param name="data">Drag drop data</param>
        /// <returns>List of ids</returns>
        public static List<string> GetIds(IDataObject data)
        {
            // This check runs in the same order as IsValidDragDropFormat, so the data type that
            // made the drag valid is the one parsed here.
            if (data.GetDataPresent(_objectiveIdsFormat))
            {
                return ParseObjectiveObjectIdsData(data);
            }

            if (data.GetDataPresent(DataFormats.Text) || data.GetDataPresent(DataFormats.UnicodeText))
            {
                return ParseDragDropText(data);
            }

            Log.Warning("GetIds called for an unsupported drag drop data format");
            // Unsupported data gives an empty list, never null.
            return new List<string>();
        }

        /// <summary>
        /// Drag drop from word/outlook/the content server client exposes a valid memory stream with a comma separated list of ids
        /// </summary>
        /// <param name="data">Drag drop data</param>
        /// <returns>List of ids</returns>
        private static List<string> ParseObjectiveObjectIdsData(IDataObject data)
        {
            // Data is a memory stream of a string of values, but it is broken up now e.g.:
            // ObjectiveObjectIds
            // AddinsCommon.FlexMemoryStream
            // [memory content here]
            // I'll just assume they always assign it this way
            using (var memoryStream = data.GetData(_objectiveIdsFormat) as MemoryStream)
            {
                // If the data is not a MemoryStream, the cast gives null and the StreamReader
                // constructor throws.
                using (var sr = new StreamReader(memoryStream))
                {
                    // Ids are split on commas only, so spaces are kept and an empty string in the
                    // data gives one empty id.
                    return sr.ReadToEnd().Split(',').ToList();
                }
            }
        }

        /// <summary>
        /// Drag and drop from browsers and other sources is plain text, we still try to find the id
        /// </summary>
        /// <param name="data">Drag drop data</param>
        /// <returns>List of ids</returns>
        private static List<string> ParseDragDropText(IDataObject data)
        {
            var result = new List<string>();

            // UnicodeText is tried before Text, so characters outside the ANSI code page are not
            // lost.
            var format = DataFormats.UnicodeText;

            // Prefer unicodetext
            if (!data.GetDataPresent(format))
            {
                format = DataFormats.Text;
            }

            if (!data.GetDataPresent(format))
            {
                Log.Warning("ParseDragDropText called for an unsupported drag drop data format");
                return result;
            }

            var s = (string)data.GetData(format);

            try
            {
                // "\r\n" is listed before the single-character separators so that Windows line
                // endings are not split into an extra empty entry; empty lines are dropped.
                var lines = s.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);

                foreach (var line in lines)
                {
                    var line2 = line;

                    // If the id is on a details page it will look like
                    // http[s]://server/#/node/document/[id]/details
                    // So chop off the details if it is on one
                    if (line.ToLower().EndsWith("/details"))
                    {
                        var detailsLoc = line.LastIndexOf("/details", StringComparison.OrdinalIgnoreCase);
                        // This removes only the last "/details". For example,
                        // ".../document/123/details" becomes ".../document/123".
                        line2 = line.Substring(0, detailsLoc);
                    }

                    // Trailing slashes are trimmed first so that ".../123/" still gives "123"
                    // rather than an empty id.
                    line2 = line2.TrimEnd('/');
                    // A line without any "/" gives -1 + 1 = 0, so the whole line is used as the
                    // id.
                    var locSlash = line2.LastIndexOf("/") + 1;
                    var id = line2.Substring(locSlash, line2.Length - locSlash);

                    result.Add(id);
                }

                return result;
            }
            catch (Exception ex)
            {
                // Everything parsed before the failure is still returned, together with the log
                // entry.
                Log.Error(ex, $"Unrecognised data from drag and drop: {s}");
                return result;
            }
        }
    }
}
