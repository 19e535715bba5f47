using System;

using System.IO;

using System.Reflection;

using Xunit;



// Install writes the manifest that is built into RenlaBex.exe. Only the program's resources are
// read here, so no WPF type has to load.



namespace RenlaBex.Tests

{

    public class BuiltInManifestTests

    {

        [Fact]
        public void InstallFindsTheProductionManifestInTheProgram()
        {
            Assembly program = Assembly.LoadFile(Path.Combine(AppContext.BaseDirectory, "RenlaBex.exe"));

            string manifestText;
            // The exact name ReadBuiltInManifest asks for (MainWindow.BuiltInManifestName).
            using (Stream stream = program.GetManifestResourceStream("manifest.prod.xml"))
            {
                Assert.NotNull(stream);
                using (StreamReader reader = new StreamReader(stream))
                {
                    manifestText = reader.ReadToEnd();
                }
            }

            // Step 5 of Install finds our entry by MainWindow.AddInId in the text, and wants
            // DescribeServer to report it as production, which it does only when neither the
            // LOCAL nor the DEV address is there.
            Assert.Contains("<your-add-in-id>", manifestText);
            Assert.DoesNotContain("127.0.0.1:3109", manifestText);
            Assert.DoesNotContain("extensions.dev.addin.example", manifestText);
            // Step 3 adds ?v=NNNN to the task pane page.
            Assert.Contains("https://extensions.addin.example/taskpane.html", manifestText);
        }

    }

}
