/*
 * Replaces the MathML in a paragraph element with the output of an external program. Math2Mblock
 * tags each math element with a numeric x-id and copies it into a temporary document, wrapped in a
 * div that carries the same x-id. PreProcess then cleans that document, and it is saved to a temp
 * file. execute rewrites the file in place, and each original math element is replaced by the
 * nodes of the result div with the matching x-id. On Unix or macOS the program is not run; the
 * file only has & escaped.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Xml.Linq;
using System.IO;

namespace DaisyImlxConverter
{
    public class ExtraMath2Mblock
    {
        public static void PreProcess(ref XDocument doc)
        {
            // remove semantics
            foreach (var tag in doc.Descendants().Where(tag => tag.Name.LocalName == "semantics").ToList())
            {
                // Only child elements take the place of semantics, so text nodes directly inside
                // it are dropped. Each ToList takes a snapshot, so the tree can be changed inside
                // the loop.
                tag.ReplaceWith(tag.Elements());
            }

            foreach (var tag in doc.Descendants().Where(tag => tag.Name.LocalName == "annotation").ToList())
            {
                tag.Remove();
            }

            foreach (var tag in doc.Descendants().Where(tag => tag.Name.LocalName == "math" && tag.Attribute("display") != null ).ToList()){
                // Setting an attribute to null removes it.
                tag.SetAttributeValue("display", null);
            }

            foreach (var tag in doc.Descendants().Where(tag => tag.Name.LocalName == "mstyle").ToList())
            {
                tag.ReplaceWith(tag.Elements());
            }
        }

        public static void Math2Mblock(ref XElement p)
        {
            // flat is a lazy query over p, so every later enumeration sees p as it is at that
            // moment.
            var flat = p.Descendants();
            var mathtags = flat.Where(tag => tag.Name.LocalName == "math");
            if (!mathtags.Any())
            {
                return;
            }

            var doc = new XDocument();

            XElement root = new XElement("droot");
            doc.Add(root);

            int current = 1;
            foreach (var mathTag in flat.Where(tag => tag.Name.LocalName == "math"))
            {
                // The same x-id, counting 1, 2, 3 in document order, goes on both the original and
                // its wrapper, so results can be matched back later.
                mathTag.SetAttributeValue("x-id", current);
                // These changes are made to the original element inside p, which is then copied.
                // The result is a copy with no namespace and no xmlns attribute.
                mathTag.SetAttributeValue("xmlns", null);
                mathTag.Name = mathTag.Name.LocalName;

                var mathWrapper = new XElement("div", new XElement(mathTag));
                mathWrapper.SetAttributeValue("x-id", current);
                root.Add(mathWrapper);

                current += 1;
            }

            if (current == 1)
            {
                return;
            }

            PreProcess(ref doc);
            // GetTempFileName creates an empty file. It is deleted so that Save writes a new file
            // under that unique name.
            string path = Path.GetTempFileName();

            File.Delete(path);
            doc.Save(path);
            Logger.Log(doc.ToString());

            // execute rewrites the file at path in place, and the result is loaded back from the
            // same path.
            execute(path);
            Logger.Log("temp file path: " + path);
            Logger.Log(File.ReadAllText(path));

            XDocument resultDoc = XDocument.Load(path);

            // convert
            foreach (var mathTag in flat.Where(tag => tag.Name.LocalName == "math").ToList() )
            {
                // ToList is needed because each ReplaceWith removes a math element from p. For
                // example, the second math element has x-id 2 and takes the child nodes of the
                // result div with x-id 2, so no wrapper element is left.
                String xId = (String)mathTag.Attribute("x-id");
                XElement result = resultDoc.Descendants().Where(tag => tag.Name.LocalName == "div" && (String)tag.Attribute("x-id") == xId).FirstOrDefault();
                mathTag.ReplaceWith(result.Nodes());
            }

            File.Delete(path);
        }

        public static void execute(String inputPath)
        {
            var os = System.Environment.OSVersion;
            switch (os.Platform)
            {
                case PlatformID.Unix:
                case PlatformID.MacOSX:
                // old Mono value for Unix
                case (PlatformID)128:
                    // MEMO: math2mblock が何を返しても正常に動くように & を &amp; に置換しておく
                    Logger.LogP("running on not Windows os, skip MathML convert");
                    // Every & is escaped again, so the entity &lt; becomes &amp;lt; and is read
                    // back as the literal text &lt;.
                    String doc = File.ReadAllText(inputPath);

                    doc = doc.Replace("&", "&amp;");
                    File.WriteAllText(inputPath, doc);
                    return;
                default: break;
            }

            System.Diagnostics.Process p = new System.Diagnostics.Process();
            // The program is started by bare file name, so the system's executable search must
            // find it.
            p.StartInfo.FileName = "math2mblock.exe";
            // The path is quoted so that spaces in it stay part of one argument.
            p.StartInfo.Arguments = "\"" + inputPath + "\"";
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            // Redirecting output requires UseShellExecute to be false.
            p.StartInfo.UseShellExecute = false;
            p.Start();

            // Both pipes are read while the child runs, or a child that fills one of them waits
            // forever for it to be read.
            var errors = p.StandardError.ReadToEndAsync();
            String outputs = p.StandardOutput.ReadToEnd();
            p.WaitForExit();

            Logger.LogP(outputs);
            // errors.Result is read only after WaitForExit, when the stderr read has completed.
            Logger.Log(errors.Result);
            p.Dispose();
        }
    }
}
