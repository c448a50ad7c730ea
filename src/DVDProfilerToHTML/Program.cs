/*
 * Turns a DVD collection XML export into a set of HTML pages by filling in text templates. Main
 * asks through dialogs for the collection file, three template files and a destination folder,
 * then ProcessFiles deserializes the collection, sorts the discs by SortTitle, copies the frameset
 * file unchanged, expands the menu template against the whole collection and expands the content
 * template once per disc. Expansion works line by line: ProcessObject offers each line to the
 * list, object, conditional and attribute handlers in that order. Block handlers gather lines up
 * to their matching end marker and recurse through ProcessMemoryStream, with a reflected property
 * value as the new context. Every dialog shares s_WindowHandle as its owner.
 */
namespace MelviLin.DVDProfilerToHTML
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Windows.Forms;
    using System.Xml.Serialization;

    using MelviLin.DVDProfiler;
    using MelviLin.DVDProfiler.DVDProfilerXML.Version351;

    public static class Program
    {
        /// <summary>
        /// STAThread is required because the WinForms common dialogs used here must run on a
        /// single-threaded apartment thread.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            try
            {
                // Each selection is checked at once, so cancelling any file dialog stops before
                // later dialogs appear; the return still runs the finally block, so the console
                // waits for Enter.
                String collectionFile = SelectFile("Collection.xml|*.xml", "Select Collection File");
                if (collectionFile == null)
                {
                    Console.WriteLine();
                    Console.WriteLine("Aborted.");

                    return;
                }

                String frameSetFile = SelectFile("HTML File|*.html", "Select FramSet File");
                if (frameSetFile == null)
                {
                    Console.WriteLine();
                    Console.WriteLine("Aborted.");

                    return;
                }

                String menuFile = SelectFile("HTML File|*.html", "Select Menu File");
                if (menuFile == null)
                {
                    Console.WriteLine();
                    Console.WriteLine("Aborted.");

                    return;
                }

                String contentFile = SelectFile("HTML File|*.html", "Select Content File");
                if (contentFile == null)
                {
                    Console.WriteLine();
                    Console.WriteLine("Aborted.");

                    return;
                }

                // The destination folder is picked last, and ProcessFiles runs only when this
                // dialog returns OK.
                using (var folderBrowserDialog = new FolderBrowserDialog
                    {
                        Description = "Select Destination Directory",
                        ShowNewFolderButton = true
                    })
                {
                    if (folderBrowserDialog.ShowDialog(s_WindowHandle) == DialogResult.OK)
                    {
                        ProcessFiles(collectionFile, frameSetFile, menuFile, contentFile, folderBrowserDialog.SelectedPath);
                    }
                }

                Console.WriteLine("Success.");
            }
            catch (Exception ex)
            {
                // Error details go to error.txt in the current working directory; a failure while
                // writing it is swallowed so the console message below is still shown.
                try
                {
                    using (var sw = new StreamWriter("error.txt"))
                    {
                        sw.WriteLine(ex.Message);
                        sw.WriteLine();
                        sw.WriteLine(ex.StackTrace);
                    }
                }
                catch
                {
                    // nop, forget about it :-(
                }

                Console.WriteLine("Critical Error: {0}", ex.Message);
            }
            finally
            {
                Console.WriteLine("Press <Enter> to exit.");

                Console.ReadLine();
            }
        }

        /// <summary>
        /// All output files are written into targetPath: a copy of the frameset file, the expanded
        /// menu under the menu template's own file name, and one page per disc.
        /// </summary>
        private static void ProcessFiles(
            string collectionFile,
            string frameSetFile,
            string menuFile,
            string contentFile,
            string targetPath)
        {
            // The collection is read from the path returned by Utilities.CorrectXml rather than
            // from collectionFile itself.
            String fileName = Utilities.CorrectXml(collectionFile);

            using (var fsReader = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var xmlSerializer = new XmlSerializer(typeof(CollectionType351));

                var collection = (CollectionType351)xmlSerializer.Deserialize(fsReader);

                // XmlSerializer leaves DVD null when the export has no disc elements, so sorting
                // is skipped in that case; the sorted array is written back so the menu list and
                // the per-disc pages both follow SortTitle order.
                if (collection.DVD != null)
                {
                    var dvdList = new List<DVDType>(collection.DVD);

                    dvdList.Sort(CompareDVD);

                    collection.DVD = dvdList.ToArray();
                }

                // The last segment after either separator is the bare file name, e.g.
                // "C:\web\frame.html" gives "frame.html", which is copied to targetPath\frame.html
                // and overwrites any existing file.
                string[] tokens = frameSetFile.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                fileName = Path.Combine(targetPath, tokens[tokens.Length - 1]);

                File.Copy(frameSetFile, fileName, true);

                using (var menuReader = new StreamReader(menuFile))
                {
                    tokens = menuFile.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                    fileName = Path.Combine(targetPath, tokens[tokens.Length - 1]);

                    // The writer takes the reader's CurrentEncoding before anything has been read,
                    // so it is the reader's constructor default rather than an encoding detected
                    // from the file.
                    using (var menuWriter = new StreamWriter(fileName, false, menuReader.CurrentEncoding))
                    {
                        // The menu is expanded with the whole collection as its context, so its
                        // top-level markers name properties of CollectionType351, such as the DVD
                        // array.
                        ProcessObject(menuReader, menuWriter, collection);
                    }
                }

                if (collection.DVD != null && collection.DVD.Length > 0)
                {
                    foreach (DVDType dvd in collection.DVD)
                    {
                        // The content template is reopened for every disc because each expansion
                        // consumes the reader to the end.
                        using (var contentReader = new StreamReader(contentFile))
                        {
                            // Each page is named from the disc ID, e.g. ID "123" gives "123.html";
                            // discs that share an ID write to the same file, and the last one
                            // wins.
                            fileName = Path.Combine(targetPath, dvd.ID + ".html");

                            using (var contentWriter = new StreamWriter(fileName, false, contentReader.CurrentEncoding))
                            {
                                ProcessObject(contentReader, contentWriter, dvd);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// String.CompareTo is culture-sensitive, and a null SortTitle on the left side throws
        /// NullReferenceException, which Main catches.
        /// </summary>
        private static int CompareDVD(DVDType left, DVDType right)
        {
            return left.SortTitle.CompareTo(right.SortTitle);
        }

        /// <summary>
        /// Handlers are tried in a fixed order, and the first one that matches consumes the line,
        /// so a list marker takes precedence over an attribute marker on the same line. Block
        /// handlers read on from sr themselves, so when they return this loop resumes after the
        /// block's end marker. Lines that match no handler are copied through unchanged.
        /// </summary>
        private static void ProcessObject(StreamReader sr, StreamWriter sw, object obj)
        {
            while (!sr.EndOfStream)
            {
                var line = sr.ReadLine();

                if (!CheckForList(line, sr, sw, obj))
                {
                    if (!CheckForObject(line, sr, sw, obj))
                    {
                        if (!CheckForIfAttributeIsSet(line, sr, sw, obj))
                        {
                            if (!CheckForAttribute(line, sw, obj))
                            {
                                sw.WriteLine(line);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces every #Attribute:Name# on the line with the named property's value. For
        /// "&lt;td&gt;#Attribute:Title#&lt;/td&gt;" with Title "Alien", the output is
        /// "&lt;td&gt;Alien&lt;/td&gt;". If neither Name nor Name1 exists, the marker stays in the
        /// text. Returns true whenever a marker was seen, so the caller never writes the original
        /// line a second time.
        /// </summary>
        private static bool CheckForAttribute(String line, StreamWriter sw, object obj)
        {
            var attributeRegex = new Regex(@"#Attribute:(?'AttributeName'[A-Za-z]+)#");

            MatchCollection attributeMatches = attributeRegex.Matches(line);

            if (attributeMatches.Count > 0)
            {
                foreach (Match attributeMatch in attributeMatches)
                {
                    if (attributeMatch.Success)
                    {
                        String attributeName = attributeMatch.Groups["AttributeName"].Value;

                        if (!ProcessAttributeProperty(ref line, obj, attributeName, attributeName))
                        {
                            // attributeName + 1 concatenates the digit, e.g. "Title" becomes
                            // "Title1"; the marker text being replaced still uses the original
                            // name.
                            ProcessAttributeProperty(ref line, obj, attributeName + 1, attributeName);
                        }
                    }
                }

                // A line that is empty after replacement and TrimEnd is dropped, so a line holding
                // only an attribute whose value is null produces no output at all.
                if (!String.IsNullOrEmpty(line))
                {
                    sw.WriteLine(line);
                }
            }

            return attributeMatches.Count > 0;
        }

        /// <summary>
        /// Returns true when the property exists, even if its value is null, so the caller retries
        /// with the suffixed name only when the plain name is missing.
        /// </summary>
        private static bool ProcessAttributeProperty(
            ref string line,
            object obj,
            string propertyName,
            string originalPropertyName)
        {
            PropertyInfo pi = obj.GetType().GetProperty(propertyName);

            if (pi != null)
            {
                object o = pi.GetValue(obj, null);

                if (o != null)
                {
                    // ToString is used on any value type, and TrimEnd strips trailing whitespace
                    // from the whole line, not only around the replacement.
                    line = line.Replace("#Attribute:" + originalPropertyName + "#", o.ToString()).TrimEnd();
                }
                else
                {
                    line = line.Replace("#Attribute:" + originalPropertyName + "#", "").TrimEnd();
                }
            }

            return pi != null;
        }

        /// <summary>
        /// Collects the lines up to the matching #EndIfAttributeIsSet#, splits them at a top-level
        /// #ElseAttributeIsSet#, and expands one part with the same obj as context. Text on the
        /// marker lines other than the marker itself is kept.
        /// </summary>
        private static bool CheckForIfAttributeIsSet(string line, StreamReader sr, StreamWriter sw, object obj)
        {
            var ifAttributeIsSetRegex = new Regex(@"#IfAttributeIsSet:(?'AttributeName'[A-Za-z]+)#");

            Match ifAttributeIsSetMatch = ifAttributeIsSetRegex.Match(line);

            if (ifAttributeIsSetMatch.Success)
            {
                // beginCount tracks nested If markers so that their Else and EndIf lines are kept
                // as plain block text rather than ending this block.
                int beginCount = 0;

                bool ifPart = true;

                String attributeName = ifAttributeIsSetMatch.Groups["AttributeName"].Value;

                var elseAttributeIsSetRegex = new Regex(@"#ElseAttributeIsSet#");
                var endIfAttributeIsSetRegex = new Regex(@"#EndIfAttributeIsSet#");

                var ifAttributeIsSetBlock = new StringBuilder();

                StringBuilder ifAttributeIsSetStringBuilder = null;
                StringBuilder elseAttributeIsSetStringBuilder = null;

                String strippedLine =
                    line.Replace("#IfAttributeIsSet:" + attributeName + "#", "").TrimEnd();

                if (!String.IsNullOrEmpty(strippedLine))
                {
                    ifAttributeIsSetBlock.AppendLine(strippedLine);
                }

                Match endIfAttributeIsSetMatch;

                do
                {
                    // ReadLine returns null at the end of the stream and Regex.Match then throws
                    // ArgumentNullException, so a block without its end marker aborts the run.
                    line = sr.ReadLine();

                    Match nestedIfAttributeIsSetMatch = ifAttributeIsSetRegex.Match(line);

                    if (nestedIfAttributeIsSetMatch.Success)
                    {
                        beginCount++;

                        ifAttributeIsSetBlock.AppendLine(line);

                        // Match.Empty is unsuccessful, which keeps the do-while loop running after
                        // a nested opener.
                        endIfAttributeIsSetMatch = Match.Empty;
                    }
                    else
                    {
                        endIfAttributeIsSetMatch = endIfAttributeIsSetRegex.Match(line);

                        if (!endIfAttributeIsSetMatch.Success)
                        {
                            Match elseAttributeIsSetMatch = elseAttributeIsSetRegex.Match(line);

                            if (elseAttributeIsSetMatch.Success && beginCount == 0)
                            {
                                ifPart = false;

                                // Reaching a top-level Else closes the if part here; the builder
                                // collected after this point becomes the else part at the end
                                // marker.
                                ifAttributeIsSetStringBuilder = ifAttributeIsSetBlock;
                                ifAttributeIsSetBlock = new StringBuilder();

                                strippedLine = line.Replace("#ElseAttributeIsSet#", "").TrimEnd();

                                if (!String.IsNullOrEmpty(strippedLine))
                                {
                                    ifAttributeIsSetBlock.AppendLine(strippedLine);
                                }
                            }
                            else
                            {
                                ifAttributeIsSetBlock.AppendLine(line);
                            }
                        }
                        else
                        {
                            if (beginCount == 0)
                            {
                                strippedLine = line.Replace("#EndIfAttributeIsSet#", "").TrimEnd();

                                if (!String.IsNullOrEmpty(strippedLine))
                                {
                                    ifAttributeIsSetBlock.AppendLine(strippedLine);
                                }

                                // Without an Else marker the whole block is the if part, and
                                // elseAttributeIsSetStringBuilder stays null.
                                if (ifPart)
                                {
                                    ifAttributeIsSetStringBuilder = ifAttributeIsSetBlock;
                                }
                                else
                                {
                                    elseAttributeIsSetStringBuilder = ifAttributeIsSetBlock;
                                }
                            }
                            else
                            {
                                beginCount--;

                                ifAttributeIsSetBlock.AppendLine(line);

                                endIfAttributeIsSetMatch = Match.Empty;
                            }
                        }
                    }
                }
                while (!endIfAttributeIsSetMatch.Success);

                // The if part is chosen only for a non-empty string that is not a zero integer:
                // "3" and "abc" pick it, while "0" and "" pick the else part. A null value or a
                // missing property also picks the else part. A non-null value that is not a string
                // writes neither part.
                PropertyInfo pi = obj.GetType().GetProperty(attributeName);

                if (pi != null)
                {
                    object o = pi.GetValue(obj, null);

                    if (o != null)
                    {
                        if (o is String)
                        {
                            var value = (String)o;

                            if (value != String.Empty)
                            {
                                int number;

                                if (int.TryParse(value, out number))
                                {
                                    if (number != 0)
                                    {
                                        // The if part is expanded with the same object, so markers
                                        // inside it, including nested conditionals, resolve
                                        // against this context.
                                        ProcessMemoryStream(sw, ifAttributeIsSetStringBuilder, obj);
                                    }
                                    else
                                    {
                                        CheckForElsePart(sw, obj, elseAttributeIsSetStringBuilder);
                                    }
                                }
                                else
                                {
                                    ProcessMemoryStream(sw, ifAttributeIsSetStringBuilder, obj);
                                }
                            }
                            else
                            {
                                CheckForElsePart(sw, obj, elseAttributeIsSetStringBuilder);
                            }
                        }
                    }
                    else
                    {
                        CheckForElsePart(sw, obj, elseAttributeIsSetStringBuilder);
                    }
                }
                else
                {
                    CheckForElsePart(sw, obj, elseAttributeIsSetStringBuilder);
                }
            }

            return ifAttributeIsSetMatch.Success;
        }

        /// <summary>
        /// elsePart is null when the block had no Else marker, in which case nothing is written.
        /// </summary>
        private static void CheckForElsePart(StreamWriter sw, object obj, StringBuilder elsePart)
        {
            if (elsePart != null)
            {
                ProcessMemoryStream(sw, elsePart, obj);
            }
        }

        /// <summary>
        /// Gathers the lines up to the matching #EndOfObject#, counting only nested BeginOfObject
        /// markers, then expands the block once with the named property's value as its context. The
        /// block is dropped when the value is null or when neither Name nor Name1 exists.
        /// </summary>
        private static bool CheckForObject(string line, StreamReader sr, StreamWriter sw, object obj)
        {
            var beginOfObjectRegex = new Regex(@"#BeginOfObject:(?'ObjectName'[A-Za-z]+)#");

            Match beginOfObjectMatch = beginOfObjectRegex.Match(line);

            if (beginOfObjectMatch.Success)
            {
                int beginCount = 0;

                String objectName = beginOfObjectMatch.Groups["ObjectName"].Value;

                var objectBlock = new StringBuilder();

                var endOfObjectRegex = new Regex(@"#EndOfObject#");

                // Text around the begin marker on the same line is kept as the block's first line;
                // it is left out when it is empty after TrimEnd.
                String strippedLine = line.Replace("#BeginOfObject:" + objectName + "#", "").TrimEnd();

                if (!String.IsNullOrEmpty(strippedLine))
                {
                    objectBlock.AppendLine(strippedLine);
                }

                Match endOfObjectMatch;

                do
                {
                    line = sr.ReadLine();

                    Match nestedBeginOfObjectMatch = beginOfObjectRegex.Match(line);

                    if (nestedBeginOfObjectMatch.Success)
                    {
                        beginCount++;

                        objectBlock.AppendLine(line);

                        endOfObjectMatch = Match.Empty;
                    }
                    else
                    {
                        endOfObjectMatch = endOfObjectRegex.Match(line);

                        if (!endOfObjectMatch.Success)
                        {
                            objectBlock.AppendLine(line);
                        }
                        else
                        {
                            if (beginCount == 0)
                            {
                                strippedLine = line.Replace("#EndOfObject#", "").TrimEnd();

                                if (!String.IsNullOrEmpty(strippedLine))
                                {
                                    objectBlock.AppendLine(strippedLine);
                                }
                            }
                            else
                            {
                                beginCount--;

                                objectBlock.AppendLine(line);

                                endOfObjectMatch = Match.Empty;
                            }
                        }
                    }
                }
                while (!endOfObjectMatch.Success);

                // The suffixed retry happens only when the plain property is missing; a property
                // that exists with a null value does not trigger it.
                if (!ProcessObjectProperty(sw, obj, objectBlock, objectName))
                {
                    ProcessObjectProperty(sw, obj, objectBlock, objectName + 1);
                }
            }

            return beginOfObjectMatch.Success;
        }

        /// <summary>
        /// Writes nothing when the value is null, but still reports that the property was found.
        /// </summary>
        private static bool ProcessObjectProperty(StreamWriter sw, object obj, StringBuilder objectBlock, string objectName)
        {
            PropertyInfo pi = obj.GetType().GetProperty(objectName);

            if (pi != null)
            {
                object o = pi.GetValue(obj, null);

                if (o != null)
                {
                    ProcessMemoryStream(sw, objectBlock, o);
                }
            }

            return pi != null;
        }

        /// <summary>
        /// Same gathering as CheckForObject, but the block is expanded once per array element, in
        /// array order. For the DVD array this means the discs appear sorted by SortTitle.
        /// </summary>
        private static bool CheckForList(string line, StreamReader sr, StreamWriter sw, object obj)
        {
            var beginOfListRegex = new Regex(@"#BeginOfList:(?'ListName'[A-Za-z]+)#");

            Match beginOfListMatch = beginOfListRegex.Match(line);

            if (beginOfListMatch.Success)
            {
                int beginCount = 0;

                String listName = beginOfListMatch.Groups["ListName"].Value;

                var listBlock = new StringBuilder();

                var endOfListRegex = new Regex(@"#EndOfList#");

                String strippedLine = line.Replace("#BeginOfList:" + listName + "#", "").TrimEnd();

                if (!String.IsNullOrEmpty(strippedLine))
                {
                    listBlock.AppendLine(strippedLine);
                }

                Match endOfListMatch;

                // Only nested BeginOfList markers raise beginCount, so the end markers of other
                // block kinds inside the list are copied into the block unchanged.
                do
                {
                    line = sr.ReadLine();

                    Match nestedBeginOfListMatch = beginOfListRegex.Match(line);

                    if (nestedBeginOfListMatch.Success)
                    {
                        beginCount++;

                        listBlock.AppendLine(line);

                        endOfListMatch = Match.Empty;
                    }
                    else
                    {
                        endOfListMatch = endOfListRegex.Match(line);

                        if (!endOfListMatch.Success)
                        {
                            listBlock.AppendLine(line);
                        }
                        else
                        {
                            if (beginCount == 0)
                            {
                                strippedLine = line.Replace("#EndOfList#", "").TrimEnd();

                                if (!String.IsNullOrEmpty(strippedLine))
                                {
                                    listBlock.AppendLine(strippedLine);
                                }
                            }
                            else
                            {
                                beginCount--;

                                listBlock.AppendLine(line);

                                endOfListMatch = Match.Empty;
                            }
                        }
                    }
                }
                while (!endOfListMatch.Success);

                if (!ProcessListProperty(sw, obj, listBlock, listName))
                {
                    ProcessListProperty(sw, obj, listBlock, listName + 1);
                }
            }

            return beginOfListMatch.Success;
        }

        private static bool ProcessListProperty(StreamWriter sw, object obj, StringBuilder listBlock, string listName)
        {
            PropertyInfo pi = obj.GetType().GetProperty(listName);

            if (pi != null)
            {
                // The cast relies on array covariance and works for arrays of reference types; a
                // value-type array or a non-array property throws InvalidCastException.
                object[] list = (object[])pi.GetValue(obj, null);

                if (list != null)
                {
                    foreach (object o in list)
                    {
                        ProcessMemoryStream(sw, listBlock, o);
                    }
                }
            }

            return pi != null;
        }

        /// <summary>
        /// Re-runs the collected block through ProcessObject with obj as the new context and writes
        /// straight to the same output writer. The block is encoded as UTF-8 and read back by a
        /// StreamReader, whose default decoding is UTF-8, and the line breaks added by AppendLine
        /// split it back into lines.
        /// </summary>
        private static void ProcessMemoryStream(StreamWriter sw, StringBuilder block, object obj)
        {
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(block.ToString())))
            {
                using (var sr = new StreamReader(ms))
                {
                    ProcessObject(sr, sw, obj);
                }
            }
        }

        /// <summary>
        /// Returns the chosen path, or null when the dialog is cancelled, which Main treats as an
        /// abort. The starting folder is the first line of path.txt in the working directory if
        /// that file exists, otherwise the current directory.
        /// </summary>
        private static String SelectFile(String filter, String title)
        {
            using (var openFileDialog = new OpenFileDialog())
            {
                string dir = Environment.CurrentDirectory;

                if (File.Exists("path.txt"))
                {
                    using (var sr = new StreamReader("path.txt"))
                    {
                        dir = sr.ReadLine();
                    }
                }

                openFileDialog.InitialDirectory = dir;

                openFileDialog.Filter = filter;

                openFileDialog.CheckFileExists = true;

                openFileDialog.Multiselect = false;

                openFileDialog.Title = title;

                // RestoreDirectory puts the current directory back after the dialog closes, so
                // later relative lookups of path.txt and the error.txt written by Main keep using
                // the original working directory.
                openFileDialog.RestoreDirectory = true;

                if (openFileDialog.ShowDialog(s_WindowHandle) == DialogResult.OK)
                {
                    return openFileDialog.FileName;
                }

                return null;
            }
        }

        /// <summary>
        /// The static initializer creates this before Main runs, and the same instance is passed to
        /// every ShowDialog call.
        /// </summary>
        private static WindowHandle s_WindowHandle = new WindowHandle();
    }
}
