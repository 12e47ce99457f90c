/*
 * xUnit tests of PublicConfig that work on real files and process-wide state. The first switches
 * the UI culture to fr-FR and checks that RefreshConfig takes a ComponentsProperty.fr-FR.xml from
 * the Config folder beside the executable, that the other maps still come from their own files,
 * and that a malformed localized file does not stop the event map from loading. The second checks
 * that CopyFilesDirs copies nested folders, overwrites files already in the target, and throws
 * DirectoryNotFoundException for a missing source.
 */
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Zenrolor.Gui.Common.Tests
{
    public class PublicConfigTests
    {
        [Fact]
        public void LocalizedMapIsPreferredAndEachFallsBackOnItsOwn()
        {
            string localized = Path.Combine(Application.StartupPath, "Config", "ComponentsProperty.fr-FR.xml");
            CultureInfo culture = Thread.CurrentThread.CurrentUICulture;
            File.WriteAllText(localized, "<Components><Component Name=\"Localized\" /></Components>");
            try
            {
                // Only the current thread's UI culture changes. The finally block restores it and
                // reloads the maps, so later tests see the default configuration.
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr-FR");
                PublicConfig.Instance.RefreshConfig();
                Assert.NotNull(PublicConfig.Instance.PropertyXmlDoc.SelectSingleNode("Components/Component[@Name='Localized']"));
                Assert.NotNull(PublicConfig.Instance.ActionXmlDoc.SelectSingleNode("Components/Component[@Name='Label']"));
                // A truncated XML file makes the localized map fail to parse. The assertion below
                // requires RefreshConfig to return normally with the event map still loaded.
                File.WriteAllText(localized, "<Components><Component");
                PublicConfig.Instance.RefreshConfig();
                Assert.NotNull(PublicConfig.Instance.EventXmlDoc.SelectSingleNode("Components/Component[@Name='MCButton']"));
            }
            finally
            {
                File.Delete(localized);
                Thread.CurrentThread.CurrentUICulture = culture;
                PublicConfig.Instance.RefreshConfig();
            }
            // The localized component is gone after the file is deleted and the config refreshed,
            // which shows RefreshConfig replaces the loaded document rather than merging into it.
            Assert.Null(PublicConfig.Instance.PropertyXmlDoc.SelectSingleNode("Components/Component[@Name='Localized']"));
        }

        [Fact]
        public void CopyFilesDirsCopiesTheTreeAndOverwrites()
        {
            string source = Path.Combine(Ui.ProjectPath, "Form");
            string target = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // A nested Sub folder is created in the source, so the copy must recurse. It is
            // removed again before the final assertion.
            Directory.CreateDirectory(Path.Combine(source, "Sub"));
            File.WriteAllText(Path.Combine(source, "Sub", "deep.txt"), "deep");
            Directory.CreateDirectory(target);
            // A stale Main.xml in the target ("old") proves that existing files are overwritten.
            // The check assumes the source Form folder already contains Main.xml.
            File.WriteAllText(Path.Combine(target, "Main.xml"), "old");

            PublicConfig.Instance.CopyFilesDirs(source, target);

            Assert.Equal(File.ReadAllText(Path.Combine(source, "Main.xml")), File.ReadAllText(Path.Combine(target, "Main.xml")));
            Assert.Equal("deep", File.ReadAllText(Path.Combine(target, "Sub", "deep.txt")));
            Directory.Delete(Path.Combine(source, "Sub"), true);
            // The path "none" under the fresh target does not exist, so the copy must throw and
            // not silently do nothing.
            Assert.Throws<DirectoryNotFoundException>(() => PublicConfig.Instance.CopyFilesDirs(Path.Combine(target, "none"), target));
        }
    }
}
