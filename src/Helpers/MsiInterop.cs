/*
 * Finds an installed product by its display name. It walks the Windows Installer product codes by
 * index until the enumeration stops succeeding, asks each one for its ProductName and, on the
 * first exact match, returns that product's VersionString. Any failure, including a missing
 * msi.dll, is logged and ends as an empty string.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using log4net;

namespace Downloader.Helpers
{
    /// <summary>
    /// Looks up installed products through Windows Installer (msi.dll).
    /// </summary>
    public static class MsiInterop
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const int ERROR_SUCCESS = 0;
        /// <summary>
        /// Room for a braced GUID product code of 38 characters plus the terminating null.
        /// </summary>
        private const int ProductCodeLength = 39;

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern int MsiEnumProducts(int iProductIndex, StringBuilder lpProductBuf);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern int MsiGetProductInfo(string szProduct, string szProperty, StringBuilder lpValueBuf, ref int pcchValueBuf);

        /// <summary>
        /// Returns the version string of the installed product named productName, or empty when there is none.
        /// </summary>
        public static string GetProductVersion(string productName)
        {
            try
            {
                var productCode = new StringBuilder(ProductCodeLength);
                // The same buffer is reused for every index; the loop ends at the first
                // non-success code, whether that means no more products or an error.
                for (int i = 0; MsiEnumProducts(i, productCode) == ERROR_SUCCESS; i++)
                {
                    // The comparison is exact and case-sensitive; a product whose name can't be
                    // read gives empty, which matches only an empty productName.
                    if (GetProductInfo(productCode.ToString(), "ProductName") == productName)
                    {
                        return GetProductInfo(productCode.ToString(), "VersionString");
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("Can't read installed products through msi.dll.", e);
            }
            return string.Empty;
        }

        private static string GetProductInfo(string productCode, string property)
        {
            // A value longer than the 512-character buffer makes the call fail, and the property
            // then reads as empty.
            int length = 512;
            var value = new StringBuilder(length);
            return MsiGetProductInfo(productCode, property, value, ref length) == ERROR_SUCCESS ? value.ToString() : string.Empty;
        }
    }
}
