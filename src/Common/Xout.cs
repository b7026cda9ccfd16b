using System;
using System.Diagnostics;

namespace SyvoRix.VS10X.Common
{
    #region Log

    /// <summary>
    /// The one place every catch block reports to: exceptions go to the trace output.
    /// </summary>
    internal static class Xout
    {
        /// <summary>
        /// Never throws, so it is safe as the last line of any catch block.
        /// </summary>
        public static void LogExc(Exception e)
        {
            try
            {
                Trace.WriteLine(e);
            }
            catch
            {
            }
        }
    }

    #endregion
}
