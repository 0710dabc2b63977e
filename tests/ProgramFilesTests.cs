/*
 * Checks the built program on disk rather than its source. One test pulls the startup page Uri out
 * of App.InitializeComponent's IL and looks for its compiled page among the exe's resources. The
 * other checks that ImgRes.dll beside the exe embeds a JPEG for each hour. Both need the program
 * built into the folder ProgramFolder computes.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Resources;
using Xunit;

namespace Alive_Idea_Desktop.Tests
{
    public class ProgramFilesTests
    {
        // The program's output folder: src/bin/<Configuration>/net48 beside tests/bin/<Configuration>/net10.0.
        private static readonly string ProgramFolder = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
            "..", "..", "..", "..", "src", "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net48"));

        private static readonly string ExePath = Path.Combine(ProgramFolder, "Alive Idea Desktop.exe");

        [Fact]
        public void BuiltProgramHoldsThePageThatAppStarts()
        {
            // The Uri that App.InitializeComponent gives StartupUri: the string its ldstr loads.
            string startupUri;
            using (var pe = new PEReader(File.OpenRead(ExePath)))
            {
                MetadataReader md = pe.GetMetadataReader();
                MethodDefinition method = md.MethodDefinitions.Select(md.GetMethodDefinition).Single(m =>
                    md.GetString(m.Name) == "InitializeComponent" && md.GetString(md.GetTypeDefinition(m.GetDeclaringType()).Name) == "App");
                byte[] il = pe.GetMethodBody(method.RelativeVirtualAddress).GetILBytes();
                // 0x72 is the ldstr opcode, and the first such byte is taken as the instruction
                // that loads the Uri.
                int ldstr = Array.IndexOf(il, (byte)0x72);
                // The four bytes after the opcode are a little-endian token whose low 24 bits are
                // the offset into the user string heap.
                startupUri = md.GetUserString(MetadataTokens.UserStringHandle(BitConverter.ToInt32(il, ldstr + 1) & 0xFFFFFF));
            }

            Stream pages = Assembly.LoadFrom(ExePath).GetManifestResourceStream("Alive Idea Desktop.g.resources");
            var keys = new ResourceReader(pages).Cast<DictionaryEntry>().Select(e => (string)e.Key);
            // Page resources are keyed in lower case with spaces escaped and .xaml compiled to
            // .baml, so "Main Window.xaml" is expected as "main%20window.baml".
            Assert.Contains(startupUri.ToLowerInvariant().Replace(" ", "%20").Replace(".xaml", ".baml"), keys);
        }

        [Fact]
        public void ImgResNextToTheProgramHoldsAJpegForEveryHour()
        {
            Assembly imgRes = Assembly.LoadFrom(Path.Combine(ProgramFolder, "ImgRes.dll"));
            // Names run from wp0.jpg to wp23.jpg with no zero padding.
            for (int hour = 0; hour < 24; hour++)
            {
                // The name ImageSave asks for at that hour.
                using (Stream picture = imgRes.GetManifestResourceStream("ImgRes.Images.wp" + hour + ".jpg"))
                {
                    Assert.True(picture != null, "no picture for hour " + hour);
                    // A JPEG stream begins with the start-of-image marker FF D8.
                    Assert.Equal(new[] { 0xFF, 0xD8 }, new[] { picture.ReadByte(), picture.ReadByte() });
                }
            }
        }
    }
}
