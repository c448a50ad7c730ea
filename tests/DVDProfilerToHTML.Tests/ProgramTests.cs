/*
 * These tests call Program.ProcessFiles through reflection with a collection file and the
 * frameset, menu and content templates, then read what it writes to the target directory. Each
 * test gets fresh random input and target directories under the temp path, and they are removed
 * afterwards. Convert builds a small windows-1252 collection and its templates, Page reads the
 * page written for one ID, and Lines compares output while ignoring line endings and blank lines.
 */
namespace MelviLin.DVDProfilerToHTML.Tests
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.Text;

    using Xunit;

    /// <summary>
    /// xUnit creates a new instance for each test, so no two tests share directories or output
    /// files.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Windows-1252 writes é as one byte, which matches the encoding declared in the generated
        /// XML header.
        /// </summary>
        private static readonly Encoding s_Windows1252 = Encoding.GetEncoding(1252);

        private readonly String m_InputPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        private readonly String m_TargetPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ProgramTests()
        {
            Directory.CreateDirectory(m_InputPath);

            Directory.CreateDirectory(m_TargetPath);
        }

        public void Dispose()
        {
            Directory.Delete(m_InputPath, true);

            Directory.Delete(m_TargetPath, true);
        }

        [Fact]
        public void ConvertsTheExample()
        {
            // The example collection and templates are read from the test output directory.
            String example = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "example");

            ProcessFiles(
                Path.Combine(example, "Collection.xml"),
                Path.Combine(example, "frameset.html"),
                Path.Combine(example, "menu.html"),
                Path.Combine(example, "content.html"));

            // The frameset template must be written out byte for byte.
            Assert.Equal(File.ReadAllBytes(Path.Combine(example, "frameset.html")), File.ReadAllBytes(Path.Combine(m_TargetPath, "frameset.html")));

            String menu = File.ReadAllText(Path.Combine(m_TargetPath, "menu.html"));

            // The IDs are not in ascending order here, so menu order does not follow ID.
            int amelie = menu.IndexOf("<a href=\"0234567890123.html\" target=\"content\">Amélie</a>");
            int metropolis = menu.IndexOf("<a href=\"0345678901234.html\" target=\"content\">Metropolis</a>");
            int thirdMan = menu.IndexOf("<a href=\"0123456789012.html\" target=\"content\">The Third Man</a>");

            // On failure the whole menu is shown as the message.
            Assert.True(amelie >= 0 && amelie < metropolis && metropolis < thirdMan, menu);

            // Five files are written: frameset, menu and one page for each of the three DVDs.
            Assert.Equal(5, Directory.GetFiles(m_TargetPath).Length);

            Assert.Contains("<h1>Amélie</h1>", Page("0234567890123"));
            Assert.Contains("<h1>Metropolis</h1>", Page("0345678901234"));
            Assert.Contains("<li>Orson Welles as Harry Lime</li>", Page("0123456789012"));
            Assert.Contains("<li>Carol Reed, Director</li>", Page("0123456789012"));
        }

        /// <summary>
        /// Going by these cases, a value counts as set when it is present, not empty and not "0",
        /// so "1994" counts as set.
        /// </summary>
        [Theory]
        [InlineData("<Notes>Seen twice</Notes>", "set")]
        [InlineData("<Notes>1994</Notes>", "set")]
        [InlineData("<Notes></Notes>", "unset")]
        [InlineData("<Notes>0</Notes>", "unset")]
        [InlineData("", "unset")]
        public void IfAttributeIsSetTakesTheBranchOfTheValue(String notes, String expected)
        {
            // The menu template is empty because only the content page is checked.
            Convert(
                "<DVD><ID>1</ID><SortTitle>A</SortTitle>" + notes + "</DVD>",
                "",
                "#IfAttributeIsSet:Notes#\nset\n#ElseAttributeIsSet#\nunset\n#EndIfAttributeIsSet#\n");

            Assert.Equal(new[] { expected }, Lines(Page("1")));
        }

        [Fact]
        public void NestedConditionsKeepTheirOwnElseAndAttributesMayTouch()
        {
            // The inner Else belongs to the inner If, and #Attribute:ID##Attribute:Title# directly
            // adjacent still give "1T".
            Convert(
                "<DVD><ID>1</ID><SortTitle>A</SortTitle><Title>T</Title></DVD>",
                "",
                "#IfAttributeIsSet:Title#\n#Attribute:ID##Attribute:Title#\n#IfAttributeIsSet:Notes#\nnotes\n#ElseAttributeIsSet#\nno notes\n"
                + "#EndIfAttributeIsSet#\n#ElseAttributeIsSet#\nno title\n#EndIfAttributeIsSet#\n");

            Assert.Equal(new[] { "1T", "no notes" }, Lines(Page("1")));
        }

        [Fact]
        public void ObjectsAndListsRepeatForEachValue()
        {
            // DVD 2 comes first in the file but is printed last, because its SortTitle B sorts
            // after A.
            Convert(
                "<DVD><ID>2</ID><SortTitle>B</SortTitle><Actors/></DVD>"
                + "<DVD><ID>1</ID><SortTitle>A</SortTitle><Review Film=\"9\" Video=\"7\" Audio=\"6\" Extras=\"5\"/>"
                + "<Actors><Actor LastName=\"Welles\"/><Actor LastName=\"Cotten\"/></Actors></DVD>",
                "#BeginOfList:DVD#\ndvd #Attribute:ID#\n#BeginOfList:Actors#\nactor #Attribute:LastName#\n#EndOfList#\n#EndOfList#\n",
                "#BeginOfObject:Review#\nfilm #Attribute:Film#\n#EndOfObject#\n#BeginOfList:Actors#\nactor #Attribute:LastName#\n#EndOfList#\n");

            Assert.Equal(new[] { "film 9", "actor Welles", "actor Cotten" }, Lines(Page("1")));

            // DVD 2 has no Review and no actors, so neither section prints anything.
            Assert.Empty(Lines(Page("2")));

            Assert.Equal(
                new[] { "dvd 1", "actor Welles", "actor Cotten", "dvd 2" },
                Lines(File.ReadAllText(Path.Combine(m_TargetPath, "menu.html"))));
        }

        [Fact]
        public void CharactersThatXmlDoesNotAllowAreRemoved()
        {
            String collectionFile = Convert(
                "<DVD><ID>1</ID><SortTitle>A</SortTitle><Title>Amélie</Title>"
                + "<Overview>one&#x1; two&#31; three\u0002 &#x41;&#38;&#10;</Overview></DVD>",
                "",
                "#Attribute:Title#: #Attribute:Overview#\n");

            Assert.Equal(new[] { "Amélie: one two three A&" }, Lines(Page("1")));

            // Only the temporary copy is corrected, and the input file still holds the raw control
            // character.
            Assert.Contains((byte)'\u0002', File.ReadAllBytes(collectionFile));
        }

        private String Convert(String dvds, String menu, String content)
        {
            String collectionFile = Path.Combine(m_InputPath, "Collection.xml");

            File.WriteAllText(
                collectionFile,
                "<?xml version=\"1.0\" encoding=\"windows-1252\"?>\n<Collection>" + dvds + "</Collection>\n",
                s_Windows1252);

            File.WriteAllText(Path.Combine(m_InputPath, "frameset.html"), "");
            File.WriteAllText(Path.Combine(m_InputPath, "menu.html"), menu);
            File.WriteAllText(Path.Combine(m_InputPath, "content.html"), content);

            ProcessFiles(
                collectionFile,
                Path.Combine(m_InputPath, "frameset.html"),
                Path.Combine(m_InputPath, "menu.html"),
                Path.Combine(m_InputPath, "content.html"));

            return collectionFile;
        }

        private void ProcessFiles(String collectionFile, String frameSetFile, String menuFile, String contentFile)
        {
            // The target directory is the fifth argument. Any failure inside the method surfaces
            // as a TargetInvocationException.
            typeof(Program)
                .GetMethod("ProcessFiles", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { collectionFile, frameSetFile, menuFile, contentFile, m_TargetPath });
        }

        private String Page(String id)
        {
            return File.ReadAllText(Path.Combine(m_TargetPath, id + ".html"));
        }

        private static String[] Lines(String text)
        {
            // Because empty entries are dropped, CRLF pairs and blank lines left by template
            // markers do not affect the comparisons.
            return text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
