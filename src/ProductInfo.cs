namespace Buffers
{
    /// <summary>
    ///   製品情報
    /// </summary>
    public class ProductInfo
    {
        /// <summary>
        ///   製品名を返す
        /// </summary>
        public static string GetProductName()
        {
            // A fixed product name; callers get the same string every time.
            return "jaldatix.VMwareVmdkOfficial";
        }
    }
}
