using System.Globalization;

namespace ObdavoCommon.Helpers
{
    public static class FormatHelper
    {
        private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB" };

        public static string FormatFileSize(long bytes)
        {
            double size = bytes;
            int unit = 0;
            while (size >= 1024 && unit < Units.Length - 1)
            {
                size /= 1024;
                unit++;
            }

            return string.Format(CultureInfo.InvariantCulture, "{0:0.#} {1}", size, Units[unit]);
        }
    }
}
