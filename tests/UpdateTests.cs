/*
 * Checks Update.Available against a last_check.json under the sandbox root, compared with the
 * version and build the constructor writes to the registry. Each case supplies the file's content
 * and whether an update must be offered.
 */
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace DsiTray.Tests
{
    /// <summary>
    /// The installed version and build come from the registry key of Settings; the test writes
    /// them and removes what it wrote.
    /// </summary>
    public class UpdateTests : Sandbox
    {
        const string Vendor = @"Software\IxvoVik";
        /// <summary>
        /// Records whether the vendor key existed before, so that Dispose removes only what the
        /// constructor added.
        /// </summary>
        readonly bool vendorExisted;

        public UpdateTests()
        {
            // The 64-bit view keeps the key the same whatever the test process's bitness.
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                using (var vendor = hklm.OpenSubKey(Vendor)) vendorExisted = vendor != null;
                using (var key = hklm.CreateSubKey(Vendor + @"\DS-integration"))
                {
                    key.SetValue("Version", "1.2.0");
                    key.SetValue("Build", "0101251200");
                }
            }
        }

        public override void Dispose()
        {
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                hklm.DeleteSubKeyTree(vendorExisted ? Vendor + @"\DS-integration" : Vendor);
            base.Dispose();
        }

        /// <summary>
        /// A higher version or a different build at the same version is offered. A null "available"
        /// is not offered even with a higher "last". A lower version, or a higher one whose build
        /// has another length, is not offered either.
        /// </summary>
        [Theory]
        [InlineData("{\"available\": {\"version\": \"1.3.0\", \"build\": \"0101251200\"}}", true)]
        [InlineData("{\"available\": {\"version\": \"1.2.0\", \"build\": \"0201251200\"}}", true)]
        [InlineData("{\"available\": null, \"last\": {\"version\": \"9.0.0\", \"build\": \"0101301200\"}}", false)]
        [InlineData("{\"available\": {\"version\": \"1.1.0\", \"build\": \"0101301200\"}}", false)]
        [InlineData("{\"available\": {\"version\": \"1.3.0\", \"build\": \"20250101\"}}", false)]
        public void OfferedOnlyWhenNewer(string lastCheck, bool offered)
        {
            Directory.CreateDirectory(Path.Combine(Dir, "updates"));
            File.WriteAllText(Path.Combine(Dir, "updates", "last_check.json"), lastCheck);
            Assert.Equal(offered, Update.Available() != null);
        }
    }
}
