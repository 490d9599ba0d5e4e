namespace MeltaLio.Common.Functions
{
    /// <summary>
    /// Class containing static generic utilities to compare / copy objects.  The OS has native compare / copy utilities
    /// which the static classes will use to perform a native copy.
    /// </summary>
    public class Compare
    {
        /// <summary>
        /// Compares two byte objects to determine if their content is equal
        /// </summary>
        /// <param name="b1">Left side of the compare operator</param>
        /// <param name="b2">Right side of the compare operator</param>
        /// <returns>True if the content of both objects are equal</returns>
        public static bool Equals(byte[] b1, byte[] b2)
        {
            // Two null arrays count as equal, and a null never equals a non-null array, even an
            // empty one.
            if (b1 == null && b2 == null)
            {
                return true;
            }
            if (b1 == null || b2 == null)
            {
                return false;
            }
            if (b1.Length != b2.Length)
            {
                return false;
            } 
            for(var i = 0; i < b1.Length; i++)
            {
                if (b1[i] != b2[i])
                {
                    return false;
                } 
            }
            return true;
        }
    }
}
