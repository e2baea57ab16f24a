#region usings

using System.Globalization;

using SyvonixCommon;

#endregion

namespace SyvonixProcess
{
    /// <summary>
    /// How the surveys of a task are inverted (AV_Tasks.InversionType).
    /// </summary>
    public enum eInversionType
    {
        PartialInversion = 1,
        IntegrityVerificationAndInversion = 2,
        Inversion = 3
    }

    /// <summary>
    /// How often a task runs, with the numbers stored in the former AV_Tasks.EveryType.
    /// </summary>
    public enum eTaskFrequence
    {
        Hour = 0,
        Day = 1,
        Week = 2
    }

    /// <summary>
    /// The schedule of a task.
    /// </summary>
    public interface ITaskPeriodicity : IXMLTransformable
    {
        int Hour { get; set; }
        int Minute { get; set; }
        int Day { get; set; }
        int WeekDay { get; set; }
        eTaskFrequence Frequence { get; set; }
    }

    /// <summary>
    /// Creates the objects of the tasks.
    /// </summary>
    public static class TasksFactory
    {
        private class TaskPeriodicity : ITaskPeriodicity
        {
            public int Hour { get; set; }
            public int Minute { get; set; }
            public int Day { get; set; }
            public int WeekDay { get; set; }
            public eTaskFrequence Frequence { get; set; }

            public string ToXml()
            {
                return string.Format(CultureInfo.InvariantCulture,
                    "<Periodicity Frequence=\"{0}\" Hour=\"{1}\" Minute=\"{2}\" Day=\"{3}\" WeekDay=\"{4}\" />",
                    Frequence, Hour, Minute, Day, WeekDay);
            }
        }

        /// <summary>
        /// A new schedule.
        /// </summary>
        public static ITaskPeriodicity GetTaskPeriodicity()
        {
            return new TaskPeriodicity();
        }
    }
}
