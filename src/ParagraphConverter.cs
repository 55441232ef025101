/*
 * Copies one paragraph's source element with its namespaces stripped, runs the copy through a
 * fixed sequence of rewriting steps and stores the result on the paragraph. Reading strings are
 * looked up in the SMIL data by element id, so those lookups run before cleanupSpanAttribute drops
 * span ids. Layer images leave base64 placeholders that convertBase64Mock resolves at the very
 * end. convertAnimation marks the images it builds with x-anime so that convertImage passes over
 * them, and unwrapAnimationFlag then removes the mark. Steps take the element by ref because some
 * of them replace the root itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using ExCSS;
using System.IO;
using System.Globalization;

namespace DaisyImlxConverter
{
    public class ParagraphConverter
    {
        public static void Convert(Paragraph p, SmilFile smilFile, ref List<Animation> animations)
        {
            // The XElement copy constructor makes a deep copy, so p.raw is left unchanged by every
            // later step.
            XElement cp = new XElement(p.raw);
            cp.RemoveNamespace();

            figureUnwrap(ref cp);
            convertTable(ref cp, smilFile);
            convertLayerImage(ref cp, p, smilFile);
			
			removeRubyRpTag(ref cp);

            // These three lookups key on id attributes, which cleanupSpanAttribute removes further
            // down.
            appendAudioFileAndTimeToSpan(ref cp, p, smilFile);
            appendAudioFileAndTimeToImg(ref cp, p, smilFile);
            appendAudioFileAndTimeToHeader(ref cp, p, smilFile);

            convertMathSvg(ref cp, p);
            ExtraMath2Mblock.Math2Mblock(ref cp);

            // When a pagebreak span is found this flattens the whole paragraph to plain text. Its
            // align and style attributes survive the whitelist in cleanupPtagAttribute that
            // follows.
            convertPagebreak(ref cp);

            cleanupPtagAttribute(ref cp);
            cleanupAtagUnwrap(ref cp);
            cleanupHxtagUnwrap(ref cp);
            cleanupSpanAttribute(ref cp);
            cleanupRootHeaderUnwrap(ref cp);
            cleanupNoneDisplayBlock(ref cp);

            if (animations != null)
            {
                convertAnimation(ref cp, ref p, ref animations);
            }
            // Must run after convertAnimation and before unwrapAnimationFlag, because the x-anime
            // mark is what makes it skip the animated images.
            convertImage(ref cp, p);
            unwrapAnimationFlag(ref cp);
            // Runs last so that base64 placeholders created by earlier steps, such as
            // convertLayerImage, are all in the tree.
            convertBase64Mock(ref cp, p);

            p.converted = cp;
        }

        /// <summary>
        /// 図版タグをアンラップする
        /// </summary>
        public static void figureUnwrap(ref XElement rp)
        {
            // DescendantsAndSelf includes the root itself. ToList takes a snapshot, because
            // replacing nodes while enumerating the live query would disturb it.
            var figures = rp.DescendantsAndSelf().Where(tag => tag.Name.LocalName == "figure").ToList();
            foreach (var fig in figures)
            {
                var figcaptions = fig.Elements().Where(tag => tag.Name.LocalName == "figcaption").ToList();
                foreach (var figcap in figcaptions)
                {
                    // Only direct figcaption children are unwrapped; their content stays in place
                    // as ordinary inline nodes.
                    figcap.ReplaceWith(figcap.Nodes());
                }
                if (fig.Parent == null)
                {
                    // When the root itself is the figure it has no parent to replace into, so the
                    // root is rebuilt as a p from its child nodes, caption text included.
                    rp = new XElement("p", fig.Nodes());
                }
                else
                {
                    fig.ReplaceWith(fig.Nodes());
                }

            }
        }

        /// <summary>
        /// Rebuilds each table as a flat table element that holds one cell per td, numbered 1-based
        /// by row and column in document order.
        /// </summary>
        public static void convertTable(ref XElement rp, SmilFile smilFile)
        {
            // Descendants excludes the root, so every table found has a parent to be replaced into
            // at the end.
            var tables = rp.Descendants().Where(tag => tag.Name.LocalName == "table").ToList();
            foreach (var t in tables)
            {
                var colgroups = t.Elements().Where(tag => tag.Name.LocalName == "colgroup").ToList();
                foreach (var col in colgroups)
                {
                    col.Remove();
                }
                // Counts every tr below the table, including those inside nested tables.
                var row_num = t.Descendants().Where(tag => tag.Name.LocalName == "tr").Count();
                List<int> columnCounts = new List<int>();
                foreach (var tr in t.Descendants().Where(tag => tag.Name.LocalName == "tr"))
                {
                    // Only direct td children of a row are counted here. The cell loop further
                    // down uses Descendants instead.
                    var count = tr.Elements().Where(tag => tag.Name.LocalName == "td").Count();

                    columnCounts.Add(count);
                }
                // column_num is the widest row; rows of 3 and 2 cells give 3. Max throws
                // InvalidOperationException when the table has no tr.
                var column_num = columnCounts.Max();

                XElement xtable = new XElement("table");
                xtable.SetAttributeValue("row_num",row_num);
                xtable.SetAttributeValue("column_num",column_num);
                xtable.SetAttributeValue("use_marray_data",1);

                // Read direction comes from SMIL order: the first span in row 1 column 2 is
                // compared with the first span in row 2 column 1. Read down columns, a 2x2 table
                // gives top-right index 2 and bottom-left index 1, so 2 ≥ 1 marks it vertical.
                // Read across rows it gives 1 and 2, and no attribute is set.
                if (t.Descendants().Where(tag => tag.Name.LocalName == "tr").Count() > 1)
                {
                    if (t.Descendants().Where(tag => tag.Name.LocalName == "td").Count() > 1)
                    {
                        var firstRow = t.Descendants().Where(tag => tag.Name.LocalName == "tr").FirstOrDefault();
                        var secondRow = t.Descendants().Where(tag => tag.Name.LocalName == "tr").Skip(1).FirstOrDefault();
                        // Needs a second td in the first row and a span with an id in both cells.
                        // Otherwise First or the attribute read throws.
                        var topRightFocusSpan = firstRow.Descendants().Where(tag => tag.Name.LocalName == "td").Skip(1).First().Descendants().Where(tag => tag.Name.LocalName == "span").FirstOrDefault();
                        var bottomLeftFocusSpan = secondRow.Descendants().Where(tag => tag.Name.LocalName == "td").First().Descendants().Where(tag => tag.Name.LocalName == "span").FirstOrDefault();

                        var topRightIndex = smilFile.IndexWithId((string)topRightFocusSpan.Attribute("id"));
                        var bottomLeftIndex = smilFile.IndexWithId((string)bottomLeftFocusSpan.Attribute("id"));
                        if (topRightIndex >= bottomLeftIndex)
                        {
                            //縦
                            xtable.SetAttributeValue("read_direction", "vertical");
                        }
                    }
                }

                // Counters are 1-based, and c restarts at each row.
                var r = 1;
                var c = 1;
                foreach (var tr in t.Descendants().Where(tag => tag.Name.LocalName == "tr"))
                {
                    c = 1;
                    foreach (var td in tr.Descendants().Where(tag => tag.Name.LocalName == "td"))
                    {
                        XElement cell = new XElement("cell");

                        cell.SetAttributeValue("row", r);
                        cell.SetAttributeValue("col", c);
                        cell.SetAttributeValue("row_num", 1);
                        cell.SetAttributeValue("column_num", 1);
                        cell.SetAttributeValue("border_left", 1);
                        cell.SetAttributeValue("border_top", 1);
                        cell.SetAttributeValue("border_right", 1);
                        cell.SetAttributeValue("border_bottom", 1);
                        // Every cell gets the same fixed borders and colours; only the alignments
                        // can be changed by the td.
                        cell.SetAttributeValue("cell_color", "ffffff");
                        cell.SetAttributeValue("text_color", 0);
                        cell.SetAttributeValue("math_color", "ff0000");
                        cell.SetAttributeValue("horz_align", "left"); // テーブル内の文字寄せはデフォルトで左揃え
                        cell.SetAttributeValue("vert_align", "center"); // テキストを垂直方向では行の中央に配置するのをデフォルトにする

                        // Precedence is the defaults, then valign and align, then a text-align in
                        // style, because each later step overwrites the earlier one.
                        if (td.Attribute("valign") != null)
                        {
                            cell.SetAttributeValue("vert_align", (string)td.Attribute("valign"));
                        }

                        if (td.Attribute("align") != null)
                        {
                            cell.SetAttributeValue("horz_align", (string)td.Attribute("align"));
                        }

                        // styleにtext-alignがあったらalignを上書きする
                        if (td.Attribute("style") != null)
                        {
                            string style = (string)td.Attribute("style");
                            var parser = new ExCSS.StylesheetParser();
                            // An inline style is a bare list of declarations, so it is wrapped in
                            // a dummy rule to let the stylesheet parser accept it.
                            var nss = parser.Parse(".meta{" + style + "}");
                            var align = nss.StyleRules.SelectMany(rule => rule.Style).FirstOrDefault(decl => decl.Name == "text-align");
                            if (align != null)
                            {
                                cell.SetAttributeValue("horz_align", align.Value);
                            }
                        }

                        // The td nodes already have a parent, so LINQ to XML adds copies of them
                        // and the original table stays intact until it is replaced.
                        var pp = new XElement("p", td.Nodes());

                        // Only a single trailing br is removed, either bare or as the sole child
                        // element of the last span, so the cell does not end with an empty line; a
                        // span that also holds text keeps it.
                        var lastElement = pp.Elements().LastOrDefault();
                        if (lastElement != null && lastElement.Name.LocalName == "br")
                        {
                            lastElement.Remove();
                        } else if (lastElement != null && lastElement.Name.LocalName == "span" && lastElement.Elements().Count() == 1 && lastElement.Elements().First().Name.LocalName == "br")
                        {
                            // An empty Value means the span holds only the br and no text.
                            if (lastElement.Value == "")
                            {
                                lastElement.Remove();
                            }
                            else
                            {
                                lastElement.Elements().First().Remove();
                            }
                        }

                        cell.Add(pp);
                        xtable.Add(cell);

                        c += 1;
                    }
                    r += 1;
                }

                t.ReplaceWith(xtable);
                // If the table sat inside a span, that span is replaced by the table, and any
                // other content of the span goes with it.
                if (xtable.Parent.Name.LocalName == "span")
                {
                    xtable.Parent.ReplaceWith(xtable);
                }
            }
        }

        /// <summary>
        /// 読み上げるべきでないrpタグの削除
        /// </summary>
        public static void removeRubyRpTag(ref XElement p)
        {
            // Only rp elements that are direct children of a ruby are removed; base text and rt
            // stay.
            var rubys = p.Descendants().Where(tag => tag.Name.LocalName == "ruby").ToList();
            foreach (var ruby in rubys)
            {
                var rps = ruby.Elements().Where(tag => tag.Name.LocalName == "rp").ToList();
                foreach (var rp in rps)
                {
                    rp.Remove();
                }
            }
        }

        /// <summary>
        /// Pタグのattributeをサニタイズ
        /// </summary>
        public static void cleanupPtagAttribute(ref XElement rp)
        {
            // Whitelist check. A namespaced attribute's Name.ToString() includes the namespace in
            // braces, so it never matches and is removed.
            string[] allows = new string[] { "align", "fontsize", "style" };

            // The root is checked on its own because Descendants below does not include it.
            if (rp.Name.LocalName == "p")
            {
                foreach (var attribute in rp.Attributes().ToList())
                {
                    if (!allows.Contains(attribute.Name.ToString()))
                    {
                        attribute.Remove();
                    }
                }
            }
            
            // Only attributes are removed here, so enumerating the live Descendants query is not
            // disturbed.
            foreach (var pTag in rp.Descendants().Where(tag => tag.Name.LocalName == "p"))
            {
                foreach (var attribute in pTag.Attributes().ToList())
                {
                    if (!allows.Contains(attribute.Name.ToString()))
                    {
                        attribute.Remove();
                    }
                }
            }
            
        }

        /// <summary>
        /// aタグのアンラップ
        /// </summary>
        public static void cleanupAtagUnwrap(ref XElement rp)
        {
            var eles = rp.Descendants().Where(tag => tag.Name.LocalName == "a").ToList();
            foreach (var a in eles)
            {
                // A link with no span inside or around it carries no reading. The root is then
                // flagged with x-no-span, which this runs early enough to set after the attribute
                // whitelist.
                if (!a.Descendants("span").Any() && !a.Ancestors("span").Any())
                {
                    rp.SetAttributeValue("x-no-span", true);
                }
                // The link's content stays in place; only the a element itself goes.
                a.ReplaceWith(a.Nodes());
            }
        }

        /// <summary>
        /// hタグのアンラップ
        /// </summary>
        public static void cleanupHxtagUnwrap(ref XElement rp)
        {
            // Only nested headers, those for which IsHeader is true, are unwrapped here; a header
            // at the root is handled by cleanupRootHeaderUnwrap.
            var eles = rp.Descendants().Where(tag => tag.IsHeader()).ToList();
            foreach (var e in eles)
            {
                e.ReplaceWith(e.Nodes());
            }
        }

        /// <summary>
        /// spanタグのattributeサニタイズ
        /// </summary>
        /// <param name="rp"></param>
        public static void cleanupSpanAttribute(ref XElement rp)
        {
            foreach (var span in rp.Descendants().Where(tag => tag.Name.LocalName == "span"))
            {
                // Setting null removes the attribute. The ids are no longer needed because yomi
                // was already copied onto the spans.
                span.SetAttributeValue("id", null);
            }
        }

        /// <summary>
        /// 最外部の見出し表現違い対策
        /// </summary>
        /// <param name="rp"></param>
        public static void cleanupRootHeaderUnwrap(ref XElement rp)
        {
            // A root header becomes a p element. A reading that appendAudioFileAndTimeToHeader
            // stored on the header is moved onto a span wrapping all its content, so it is not
            // lost.
            if (rp.IsHeader())
            {
                var xp = new XElement("p", rp.Nodes());

                if (rp.Attribute("x-no-span") != null)
                {
                    xp.SetAttributeValue("x-no-span", true);
                }

                if (rp.Attribute("yomi") != null)
                {
                    var xspan = new XElement("span", rp.Nodes());
                    xspan.SetAttributeValue("yomi", (string)rp.Attribute("yomi"));
                    // In the yomi case the rebuilt p holds only the span, so an x-no-span flag set
                    // a few lines above is not kept.
                    xp = new XElement("p", xspan);
                }

                rp = xp;
            }
        }

        /// <summary>
        /// 表示オフにしてあるブロック削除
        /// </summary>
        /// <param name="rp"></param>
        public static void cleanupNoneDisplayBlock(ref XElement rp)
        {
            // Uses the StyleProperty extension. Removing both a hidden parent and its hidden child
            // in either order still works, since Remove on a detached subtree is valid.
            var eles = rp.Descendants().Where(tag => tag.StyleProperty("display") == "none").ToList();
            foreach (var e in eles)
            {
                e.Remove();
            }
        }

        /// <summary>
        /// 画像変換
        /// </summary>
        public static void convertImage(ref XElement rp, Paragraph p)
        {
            // Images already built by convertAnimation carry x-anime and are left alone.
            var imgs = rp.Descendants().Where(tag => tag.Name.LocalName == "img" && tag.Attribute("x-anime") == null).ToList();
            foreach (var img in imgs)
            {
                if (img.StyleProperty("display") == "none") continue;
                if (img.Parent.StyleProperty("display") == "none") continue;
                // The content file path is passed on, together with the img element, to
                // Image.Convert.
                img.ReplaceWith(Image.Convert(img, p.contentFilepath));
            }
        }

        public static void convertBase64Mock(ref XElement rp, Paragraph p)
        {
            // Each base64 placeholder's src is a path relative to the content file.
            var mocks = rp.Descendants().Where(tag => tag.Name.LocalName == "base64").ToList();
            foreach (var mock in mocks)
            {
                var s = (string)mock.Attribute("src");
                var dir = Path.GetDirectoryName(p.contentFilepath);
                var img = Path.Combine(dir, s);
                // Paths that resolve outside the content file's folder are rejected. For example,
                // src "../x.png" throws InvalidDataException and stops the whole conversion.
                if (!isInsideDirectory(dir, img))
                {
                    throw new InvalidDataException("Image path is outside the content directory: " + s);
                }
                var entity = Image.Base64StringOfImgFile(img);
                // The placeholder is replaced by whatever Image.Base64StringOfImgFile returns for
                // that file.
                mock.ReplaceWith(entity);
            }
        }

        private static bool isInsideDirectory(string baseDir, string path)
        {
            // An empty or null base directory falls back to the current working directory.
            var root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            // The trailing separator stops a sibling folder from matching: a root of "/data/book"
            // would otherwise accept "/data/bookX/a.png".
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            // Comparison ignores case, and GetFullPath resolves any ".." segments before the
            // check.
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// spanタグにaudioファイルと音声再生の時間情報を付与する
        /// </summary>
        /// <param name="rp"></param>
        /// <param name="p"></param>
        /// <param name="smilFile"></param>
        public static void appendAudioFileAndTimeToSpan(ref XElement rp, Paragraph p, SmilFile smilFile)
        {
            // With no SMIL data the element is left as it is, and the call only logs.
            if (smilFile == null)
            {
                Logger.Log("SmilFile empty");
                return;
            }
            var spans = rp.Descendants().Where(tag => tag.Name.LocalName == "span" && tag.Attribute("id") != null).ToList();
            foreach (var xspan in spans)
            {
                var xid = (string)xspan.Attribute("id");
                // The lookup uses only the content file's name with no folder, together with the
                // element id.
                var xfile = Path.GetFileName(p.contentFilepath);
                var xel = smilFile.FindWithFileAndId(xfile, xid);
                if (xel != null)
                {
                    // The reading string becomes the span's yomi; spans whose id is not in the
                    // SMIL data get none.
                    xspan.SetAttributeValue("yomi", xel.yomiString());
                }
            }
        }

        /// <summary>
        /// imgタグにaudioファイルと音声再生の時間情報を付与する
        /// </summary>
        /// <param name="rp"></param>
        /// <param name="p"></param>
        /// <param name="smilFile"></param>
        public static void appendAudioFileAndTimeToImg(ref XElement rp, Paragraph p, SmilFile smilFile)
        {
            if (smilFile == null)
            {
                Logger.Log("SmilFile empty");
                return;
            }
            var imgs = rp.Descendants().Where(tag => tag.Name.LocalName == "img" && tag.Attribute("id") != null).ToList();
            foreach (var img in imgs)
            {
                var xid = (string)img.Attribute("id");
                var xfile = Path.GetFileName(p.contentFilepath);
                var xel = smilFile.FindWithFileAndId(xfile, xid);
                if (xel != null)
                {
                    // Images get their reading as read_text rather than yomi.
                    img.SetAttributeValue("read_text", xel.yomiString());
                }
            }
        }

        /// <summary>
        /// 見出し(XXタグ)にaudioファイルと音声再生の時間情報を付与する
        /// </summary>
        /// <param name="rp"></param>
        /// <param name="p"></param>
        /// <param name="smilFile"></param>
        public static void appendAudioFileAndTimeToHeader(ref XElement rp, Paragraph p, SmilFile smilFile)
        {
            if (smilFile == null)
            {
                Logger.Log("SmilFile empty");
                return;
            }
            // DescendantsAndSelf includes a root header, whose yomi cleanupRootHeaderUnwrap later
            // moves onto a span.
            var headers = rp.DescendantsAndSelf().Where(tag => tag.IsHeader() && tag.Attribute("id") != null).ToList();
            foreach (var header in headers)
            {
                var xid = (string)header.Attribute("id");
                var xfile = Path.GetFileName(p.contentFilepath);
                var xel = smilFile.FindWithFileAndId(xfile, xid);
                if (xel != null)
                {
                    header.SetAttributeValue("yomi", xel.yomiString());
                }
            }
        }

        /// <summary>
        /// アニメーション変換
        /// </summary>

        public static void convertAnimation(ref XElement rp, ref Paragraph p, ref List<Animation> animations)
        {
            if (animations == null)
            {
                Logger.Log("animation empty");
                return;
            }

            // C# does not allow a ref parameter inside a lambda, so the paragraph is copied into a
            // local for the Find predicate.
            Paragraph _p = p;
            // Images nested in an img are skipped because that is where extra animation frames
            // sit; marked images are skipped as well.
            var imgs = rp.Descendants().Where(tag => tag.Name.LocalName == "img" && tag.Parent.Name.LocalName != "img" && tag.Attribute("x-anime") == null).ToList();
            foreach (var img in imgs)
            {
                var imgXpath = img.AbsoluteXPath().Replace("/p/", "");
                // Builds the key the animation list uses. With an image path "/p/img[1]" and
                // p.xpath "/html/body/p[3]", the key is "/html[1]/body/p[3]/img[1]".
                var axpath = p.xpath.Replace("/html/", "/html[1]/") + "/" + imgXpath;

                // Find returns the first animation that matches both the source file and the
                // xpath, or null if none does.
                var anim = animations.Find(an => {
                    return an.sourceFilePaths().Contains(_p.contentFilepath) && an.xpath == axpath;
                });
                if (anim != null)
                {
                    var frames = anim.sortedFrames();
                    var first = frames.First();
                    var animatedImg = first.image.getConvertedTag();
                    // The first frame becomes the outer img. Marking it keeps convertImage from
                    // converting it a second time.
                    animatedImg.SetAttributeValue("x-anime", true);
                    
                    var smEl = p.smilFile.FindWithId(first.spanId);
                    // A frame whose span id is not found in the SMIL data gets an empty read_text.
                    string read_text = "";
                    if (smEl != null)
                    {
                        read_text = smEl.yomiString();

                    }
                    animatedImg.SetAttributeValue("read_text", read_text);

                    // The remaining frames, in sorted order, are nested as children of the first
                    // frame's img.
                    foreach (var frame in frames.Skip(1))
                    {
                        var frameImg = frame.image.getConvertedTag();
                        frameImg.SetAttributeValue("x-anime", true);
                        var sme = p.smilFile.FindWithId(frame.spanId);
                        string rtext = "";
                        if (sme != null)
                        {
                            rtext = sme.yomiString();
                        }
                        frameImg.SetAttributeValue("read_text", rtext);
                        animatedImg.Add(frameImg);
                    }
                    img.ReplaceWith(animatedImg);
                }
            }
        }

        /// <summary>
        /// アニメーションフラグを落とす
        /// </summary>
        public static void unwrapAnimationFlag(ref XElement rp)
        {
            // Only attributes change, so the lazy query can be enumerated without ToList.
            var imgs = rp.Descendants().Where(tag =>tag.Attribute("x-anime") != null);
            foreach (var img in imgs)
            {
                img.SetAttributeValue("x-anime", null);
            }
        }

        /// <summary>
        /// レイヤーアイテム（複数画像を重ねられる機能）のimg変換
        /// </summary>
        public static void convertLayerImage(ref XElement rp, Paragraph p, SmilFile smilFile)
        {
            XDocument contentDoc = null;
            Stylesheet sheet = null;
            // The class must be exactly "layer_group"; a class list holding more names does not
            // match.
            List<XElement> targetImageLayers = rp.Descendants().Where(tag => tag.Name.LocalName == "span" && (string)tag.Attribute("class") == "layer_group").ToList();
            if (targetImageLayers.Count() > 0)
            {
                // Layer positions and sizes sit in the content file's stylesheet, so the file is
                // read again only when layer groups exist. The first style element must exist,
                // otherwise Value throws.
                contentDoc = Common.LoadXMLSafely(p.contentFilepath);
                var styleString = contentDoc.Descendants().Where(tag => tag.Name.LocalName == "style").FirstOrDefault().Value;
                var parser = new ExCSS.StylesheetParser();
                sheet = parser.Parse(styleString);
            }

            foreach(XElement tp in targetImageLayers)
            {
                // The first child of a group is the base layer, and the first img inside it is the
                // base image.
                var layerArea = tp.Elements().First();
                XElement baseImage = layerArea.Descendants().Where(tag => tag.Name.LocalName == "img" ).First();
                string baseImageId = (string)baseImage.Attribute("id");
                // Rules are matched on exact selector text, such as "img#" plus the id. A missing
                // rule makes the next line throw.
                var baseImageStyleRule = sheet.StyleRules.FirstOrDefault(rule => rule.SelectorText == "img#" + baseImageId);
                double width = double.Parse(baseImageStyleRule.GetPropertyValue("width").Replace("px", ""), CultureInfo.InvariantCulture);
                double height = double.Parse(baseImageStyleRule.GetPropertyValue("height").Replace("px", ""), CultureInfo.InvariantCulture);

                var unitOfMm = 2.8346;
                // For example, a width of 283.46px becomes 100.00mm once formatted with two
                // decimals below.
                width = width / unitOfMm;
                height = height / unitOfMm;
                
                // This placeholder keeps the original src and is turned into file data by
                // convertBase64Mock at the end of Convert.
                XElement xbase64 =  new XElement("base64");
                xbase64.SetAttributeValue("src", (string)baseImage.Attribute("src"));

                XElement layeredImg = new XElement("img", xbase64);
                layeredImg.SetAttributeValue("width", width.ToString("F2", CultureInfo.InvariantCulture) + "mm");
                layeredImg.SetAttributeValue("height", height.ToString("F2", CultureInfo.InvariantCulture) + "mm");
                layeredImg.SetAttributeValue("filename", "");
                layeredImg.SetAttributeValue("align", "middle");

                XElement imgSpan = baseImage.Parent;
                string imgAreaId = (string)imgSpan.Attribute("id");
                // The reading comes from the id of the span holding the base image, wrapped in
                // angle brackets. It throws if that id is not in the SMIL data.
                string read_text = "<" + smilFile.FindWithId(imgAreaId).yomiString() + ">";
                layeredImg.SetAttributeValue("read_text", read_text);

                // Every child after the first is an overlay layer placed over the base image.
                foreach(var xlayer in tp.Elements().Skip(1))
                {
                    string layerAreaId = (string)xlayer.Attribute("id");
                    var  layerAreaStyleRule = sheet.StyleRules.FirstOrDefault(rule => rule.SelectorText == "span#" + layerAreaId);

                    XElement layerItemSpan = xlayer.Descendants().Where(tag => (string)tag.Attribute("class") == "layerItem").First();
                    string layerItemId = (string)layerItemSpan.Attribute("id");
                    var layerItemStyleRule = sheet.StyleRules.FirstOrDefault(rule => rule.SelectorText == "span#" + layerItemId);

                    // Position comes from the layer area's rule, while size and margin come from
                    // its layerItem's rule. The margin value is written out as the border.
                    string top = layerAreaStyleRule.GetPropertyValue("top");
                    string left = layerAreaStyleRule.GetPropertyValue("left");
                    string layerItemWidth = layerItemStyleRule.GetPropertyValue("width");
                    string layerItemHeight = layerItemStyleRule.GetPropertyValue("height");
                    string margin = layerItemStyleRule.GetPropertyValue("margin");
                    
                    // The reading for a layer is taken from the first span directly under the
                    // layer area.
                    XElement spanInLayerItem = xlayer.Elements().Where(tag => tag.Name.LocalName == "span").FirstOrDefault();
                    string spanInLayerItemId = (string)spanInLayerItem.Attribute("id");
                    string read = smilFile.FindWithId(spanInLayerItemId).yomiString();

                    XElement layer = new XElement("layer");
                    layer.SetAttributeValue("left", left);
                    layer.SetAttributeValue("top", top);
                    layer.SetAttributeValue("width", layerItemWidth);
                    layer.SetAttributeValue("height", layerItemHeight);
                    layer.SetAttributeValue("border", margin);
                    layer.SetAttributeValue("read_text", "Audio Clip");
                    // Escape turns XML special characters in the reading into entities, so the
                    // markup stored in read_iml stays well formed.
                    layer.SetAttributeValue("read_iml", $"<p><span yomi=\"{System.Security.SecurityElement.Escape(read)}\">Audio Clip</span></p>");
                    
                    layeredImg.Add(layer);
                }
                // The whole group span, all its layers included, is replaced by the one img
                // element.
                tp.ReplaceWith(layeredImg);
            }
        }

        /// <summary>
        /// SVGにラップされてしまった数式タグをmblockに差し替える
        /// </summary>
        public static void convertMathSvg(ref XElement rp, Paragraph p)
        {
            var svgs = rp.Descendants().Where(tag => tag.Name.LocalName == "svg").ToList();
            foreach (var svg in svgs)
            {
                var xid = (string)svg.Attribute("id");
                // Each svg is replaced by the mblock that the shared MmlFile returns for the svg's
                // id.
                svg.ReplaceWith(MmlFile.Shared().GetMblockOfId(xid));
            }
        }

        /// <summary>
        /// ページ番号
        /// </summary>
        public static void convertPagebreak(ref XElement rp)
        {
            // Matches a span if any of its attributes has the exact value "pagebreak", whatever
            // that attribute is called.
            var targetPageSpans = rp.Descendants("span").Where(span => span.Attributes().Select(at => at.Value).Contains("pagebreak")).ToList();
            foreach (var tp in targetPageSpans)
            {
                // Assigning Value replaces all children with one text node of the combined text,
                // so spans and their yomi are dropped. The break then makes this run once, however
                // many spans match.
                rp.Value = rp.Value; // get only inner text
                rp.SetAttributeValue("align", "right");
                rp.SetAttributeValue("style", "PageNumber");
                break;
            }
        }
    }
}
