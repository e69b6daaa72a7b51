namespace Flasher.Helpers
{
    public static class UnitFormatter
    {
        private static readonly string[] ByteUnits = { "B", "KB", "MB", "GB", "TB" };

        /// <summary>
        /// 512 gives "512 B", 1572864 gives "1.5 MB".
        /// </summary>
        public static string FormatByteSize(this long bytes)
        {
            double size = bytes;
            int unit = 0;
            // Stops at TB, so 2^50 bytes gives "1024 TB". Negative values skip the loop and stay
            // in B.
            while (size >= 1024 && unit < ByteUnits.Length - 1)
            {
                size /= 1024;
                unit++;
            }

            return $"{size:0.#} {ByteUnits[unit]}";
        }
    }
}
