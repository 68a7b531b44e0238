using System;
using System.Runtime.InteropServices;
using System.Text;

namespace PowerSlide
{
    /// <summary>Thin P/Invoke wrapper around winmm's MCI command API.</summary>
    public static class Mci
    {
        /// <summary>
        /// CharSet.Ansi marshals the command and reply as ANSI strings.
        /// </summary>
        [DllImport("winmm.dll", CharSet = CharSet.Ansi)]
        private static extern int mciSendString(string cmd, StringBuilder? ret, int retLen, IntPtr callback);

        /// <summary>Sends an MCI command and returns the MCI return code (0 = success).</summary>
        public static int Send(string cmd)
        {
            // A null buffer with length 0 discards any text reply, leaving only the return code.
            return mciSendString(cmd, null, 0, IntPtr.Zero);
        }

        /// <summary>
        /// Sends an MCI query command (e.g. "status slide1 mode") and returns both
        /// the MCI return code and the trimmed response string.
        /// </summary>
        public static string Status(string cmd, out int rc)
        {
            var sb = new StringBuilder(64);
            // Passing sb.Capacity as the length caps the reply at 64 characters, and the 64 is
            // fixed when the builder is created, so a longer reply does not fit.
            rc = mciSendString(cmd, sb, sb.Capacity, IntPtr.Zero);
            return sb.ToString().Trim();
        }
    }
}
