// Stand-in for the MSI database library (not served by any registry), written from its caller in Setup
// (UpgradeManager): installed products and related products, as Windows Installer reports them.
using System.Text;

namespace Pahvant.MSI
{
    /// <summary>Install state of a product (the values Windows Installer reports).</summary>
    public enum InstallState
    {
        Unknown = -1,
        Default = 5
    }

    public class Product
    {
        public Product(string productCode)
        {
            ProductCode = productCode;
        }

        public string ProductCode { get; }

        public InstallState InstallState
        {
            get
            {
                NativeMethods.EnsureWindows();
                return (InstallState)NativeMethods.MsiQueryProductState(ProductCode);
            }
        }

        /// <summary>A property of the installed product, for example "VersionString".</summary>
        public string GetInfo(string property)
        {
            NativeMethods.EnsureWindows();
            return NativeMethods.GetString((buffer, length) => NativeMethods.MsiGetProductInfo(ProductCode, property, buffer, ref length[0]), "Reading product property " + property);
        }
    }

    public static class Installer
    {
        /// <summary>
        /// The product code of the <paramref name="index"/>-th installed product with this upgrade code;
        /// throws when there is none at that index.
        /// </summary>
        public static string EnumRelatedProducts(string upgradeCode, uint index)
        {
            NativeMethods.EnsureWindows();
            // A product code is a GUID in braces: 38 characters and the terminator.
            var buffer = new StringBuilder(39);
            NativeMethods.Check(NativeMethods.MsiEnumRelatedProducts(upgradeCode, 0, index, buffer), "Enumerating related products");
            return buffer.ToString();
        }
    }
}
