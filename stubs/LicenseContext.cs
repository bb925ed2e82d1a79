// Stand-in for EPPlus 5's licence setting: EPPlus 4.5.3.3 (LGPL) has no ExcelPackage.LicenseContext, this only keeps the value.
namespace OfficeOpenXml
{
    /// <summary>
    /// Lacks EPPlus 5's NonCommercial member.
    /// </summary>
    public enum LicenseContext
    {
        Commercial
    }

    public static class LicenseContextExtension
    {
        static LicenseContext _licence_context;

        extension(ExcelPackage)
        {
            public static LicenseContext LicenseContext { get => _licence_context; set => _licence_context = value; }
        }
    }
}
