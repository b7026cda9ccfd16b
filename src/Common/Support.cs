using System;
using System.Linq;
using System.Windows.Threading;

namespace SyvoRix.VS10X.Common
{
    #region Support

    /// <summary>
    /// Small helpers shared by the history and the popup.
    /// </summary>
    internal static class Support
    {
        private const int _MAX_PREVIEW_LENGTH = 50;

        private const string _ELLIPSIS = "...";

        /// <summary>
        /// The one-line preview of a clip: each line trimmed, blank lines dropped, the rest joined by
        /// one space; a preview longer than 50 characters is cut to 50, the last three being "...".
        /// </summary>
        public static string BlockTrim(string text)
        {
            string[] lines = text.Split(new string[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
            string preview = String.Join(" ", lines.Select(line => line.Trim()).Where(line => line.Length > 0));

            if (preview.Length > _MAX_PREVIEW_LENGTH)
            {
                preview = preview.Substring(0, _MAX_PREVIEW_LENGTH - _ELLIPSIS.Length) + _ELLIPSIS;
            }
            return preview;
        }

        /// <summary>
        /// Stops the timer and starts it again, so its interval counts from now.
        /// </summary>
        public static void RestartTimer(DispatcherTimer timer)
        {
            timer.Stop();
            timer.Start();
        }
    }

    #endregion
}
