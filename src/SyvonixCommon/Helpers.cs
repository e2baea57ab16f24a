#region usings

using System;
using System.Collections.Specialized;
using System.Globalization;

#endregion

namespace SyvonixCommon
{
    /// <summary>
    /// Conversions of database and settings values.
    /// </summary>
    public static class Converter
    {
        /// <summary>
        /// Converts a value to an integer; null, DBNull and what is no integer give 0.
        /// </summary>
        public static int ToInt(object value)
        {
            int result;
            return int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : 0;
        }

        /// <summary>
        /// Converts a value to a boolean: true, "true" and any non-zero number or number text
        /// ("1", "-1") are true; null, DBNull and other text are false.
        /// </summary>
        public static bool ToBoolean(object value)
        {
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            bool result;
            if (bool.TryParse(text, out result))
            {
                return result;
            }
            double number;
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number) && number != 0;
        }
    }

    /// <summary>
    /// Information on the machine that runs the application.
    /// </summary>
    public static class MachineInfo
    {
        /// <summary>
        /// Name of this machine.
        /// </summary>
        public static string GetName()
        {
            return Environment.MachineName;
        }
    }

    /// <summary>
    /// Numeric helpers.
    /// </summary>
    public static class MathUsefull
    {
        /// <summary>
        /// Whether the text is a number.
        /// </summary>
        public static bool IsNumber(string text)
        {
            double number;
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
        }
    }

    /// <summary>
    /// A list of key/value pairs that keeps the order they were added in.
    /// </summary>
    public class HashList : OrderedDictionary
    {
    }

    /// <summary>
    /// An object that gives a copy of itself.
    /// </summary>
    public interface ICloneable<T>
    {
        T Clone();
    }

    /// <summary>
    /// An object that writes itself as XML.
    /// </summary>
    public interface IXMLTransformable
    {
        string ToXml();
    }

    /// <summary>
    /// Types of the scheduled tasks, as stored in AV_Tasks.Type.
    /// </summary>
    public enum eTaskType
    {
        Report = 1,
        ReportV3 = 2,
        ReportV4 = 3,
        Publish = 4,
        SurveyData = 5
    }

    /// <summary>
    /// Types of the portfolio folder contents, as stored in AV_FolderContent.FolderContentType.
    /// </summary>
    public enum eFolderContentType
    {
        Item = 1
    }
}
