using System.IO;
using Xunit;

namespace SmartLabelManager.Tests
{
    public class ProductTests
    {
        [Fact]
        public void LoadWithoutFileGivesEmptyList()
        {
            using (var tmp = new TempAppData())
            {
                var mgr = new ProductManager(LicenseHelper.AppDataDir);
                mgr.Load();
                Assert.Empty(mgr.Products);
            }
        }
    }
}
