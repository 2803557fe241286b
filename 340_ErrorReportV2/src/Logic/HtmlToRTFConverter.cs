/*
 * Turns an HTML string into a WPF FlowDocument by walking the HtmlAgilityPack node tree
 * recursively. Text and most elements are flattened into plain text in one shared StringWriter:
 * block elements, breaks and list items add line breaks, and a TextInfo carries whitespace and
 * list-numbering state between calls. At each table the text gathered so far becomes a paragraph,
 * the table becomes a WPF Table, and the writer is cleared. After the walk the remaining text
 * becomes the last paragraph, so text and tables keep their order. Errors are logged, and each
 * level returns the document as built so far.
 */
using HtmlAgilityPack;
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using log4net;

namespace ErrorReportV2.Logic
{
    static class HtmlToRTFConverter
    {
        #region Variables
        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #endregion

        /// <summary>
        /// Returns null only when parsing throws, because ConvertDoc handles its own exceptions.
        /// </summary>
        internal static FlowDocument ConvertToRTF(string html)
        {
            try
            {
                HtmlDocument htmlDoc = new HtmlDocument();
                htmlDoc.LoadHtml(html);

                return ConvertDoc(htmlDoc, new FlowDocument());
            }
            catch (Exception e)
            {
                log.Error(e);
            }

            return null;
        }

        private static FlowDocument ConvertDoc(HtmlDocument doc, FlowDocument flowDocument)
        {
            try
            {
                using (StringWriter sw = new StringWriter())
                {
                    // The walk starts with a fresh TextInfo in which nothing is written yet, so
                    // the first block element adds no leading line break.
                    ConvertTo(doc.DocumentNode, sw, new TextInfo(false), flowDocument);
                    sw.Flush();
                    // Outer CR/LF are trimmed from the text after the last table, or from all the
                    // text if there is no table. It becomes one paragraph, which is added even
                    // when empty.
                    var test = sw.ToString().Trim(new char[] { '\r', '\n' });
                    Paragraph para = new Paragraph(new Run(test));
                    flowDocument.Blocks.Add(para);

                    return flowDocument;
                }

                
            }
            catch (Exception e)
            {
                log.Error(e);
            }
            return flowDocument;
        }

        /// <summary>
        /// Converts the children in document order with the same writer and state, carrying the
        /// returned document reference forward.
        /// </summary>
        private static FlowDocument ConvertContentTo(HtmlNode node, StringWriter outText, TextInfo textInfo, FlowDocument flowDocument)
        {
            try
            {
                foreach (HtmlNode subnode in node.ChildNodes)
                {
                    flowDocument = ConvertTo(subnode, outText, textInfo, flowDocument);
                }
            }
            catch (Exception e)
            {
                log.Error(e);
            }
            return flowDocument;
        }

        /// <summary>
        /// Dispatches on node type: text goes to outText, tables are appended to flowDocument as
        /// blocks, and the document is returned.
        /// </summary>
        private static FlowDocument ConvertTo(HtmlNode node, StringWriter outText, TextInfo textInfo, FlowDocument flowDocument)
        {
            try
            {
                string html;
                switch (node.NodeType)
                {
                    case HtmlNodeType.Comment:
                        // don't output comments
                        break;

                    case HtmlNodeType.Document:
                        // The root node has no output of its own; only its children are converted.
                        ConvertContentTo(node, outText, textInfo, flowDocument);
                        break;
                    case HtmlNodeType.Text:
                        // script and style must not be output
                        string parentName = node.ParentNode.Name;
                        if ((parentName == "script") || (parentName == "style"))
                            break;

                        // get text
                        html = ((HtmlTextNode)node).Text;

                        // is it in fact a special closing node output as text?
                        if (HtmlNode.IsOverlappedClosingElement(html))
                            break;

                        // check the text is meaningful and not a bunch of whitespaces
                        if (html.Length == 0)
                        {
                            // Empty text nodes add nothing and leave the whitespace state
                            // unchanged.
                            break;
                        }
                        // Leading whitespace is dropped at the start of a block, after a br, or
                        // after output that already ended with a space. For example, after "<br>"
                        // the text "  hello" is written as "hello". A node that is only whitespace
                        // is then skipped.
                        if (!textInfo.writeSpace || textInfo.lastCharSpace)
                        {
                            html = html.TrimStart();
                            if (html.Length == 0)
                            {
                                break;
                            }
                            // After this, spaces are allowed and later block elements open on a
                            // new line. The text is then written with runs of two or more
                            // whitespace characters collapsed to one and entities decoded. A
                            // trailing whitespace character becomes one space and is remembered,
                            // so "a  b " writes "a b ".
                            textInfo.isFirstWritten = textInfo.writeSpace = true;
                        }


                        // escape special characters
                        outText.Write(HtmlEntity.DeEntitize(Regex.Replace(html.TrimEnd(), @"\s{2,}", " ")));

                        // remember last output character is space
                        if ((textInfo.lastCharSpace = Char.IsWhiteSpace(html[html.Length - 1])) == true)
                            outText.Write(' ');

                        break;

                    case HtmlNodeType.Element:

                        // endElementString is written after the children. skip suppresses the
                        // children. isInline makes the children share this TextInfo, and listIndex
                        // seeds numbering for the children of a block.
                        string endElementString = null;
                        bool skip = false;
                        bool isInline = false;
                        int listIndex = 0;

                        // is it the element where only current text is important ?
                        switch (node.Name)
                        {
                            // nav is dropped together with its whole subtree and adds no line
                            // break.
                            case "nav":
                                skip = true;
                                break;
                            // Block elements start a new line only once text has been written, and
                            // always end with one.
                            case "div":
                            case "html":
                            case "body":
                            case "main":
                            case "section":
                            case "article":
                            case "address":
                            case "aside":
                            case "h1":
                            case "h2":
                            case "header":
                            case "footer":
                            case "p":
                                // CSS rulez
                                if (textInfo.isFirstWritten)
                                    outText.Write("\r\n");

                                // stay on positive side
                                endElementString = "\r\n";

                                break;

                            // Writes a line break and turns off writeSpace, so leading whitespace
                            // of the next text is dropped.
                            case "br":
                                outText.Write("\r\n");

                                // pretend last whitespace to ignore sequential whitespaces
                                skip = true;
                                isInline = true;
                                textInfo.writeSpace = false;
                                break;

                            // The href is appended in angle brackets unless the link text already
                            // contains it (case-insensitive). For example, <a
                            // href="x.org">docs</a> gives "docs<x.org>".
                            case "a":
                                if (node.Attributes.Contains("href"))
                                {
                                    string href = node.Attributes["href"].Value.Trim();
                                    if (node.InnerText.IndexOf(href, StringComparison.InvariantCultureIgnoreCase) == -1)
                                    {
                                        // append the link only if the text affixed isn't ...
                                        // the same with it
                                        endElementString = "<" + href + ">";
                                    }
                                }
                                isInline = true;
                                break;

                            // A positive index means the item is inside an ol, and each item
                            // advances the counter its siblings share; otherwise the item gets a
                            // "*" bullet. For example, <ol><li>a</li><li>b</li></ol> gives
                            // "\r\n1.\ta\r\n2.\tb\r\n".
                            case "li":
                                if (textInfo.index > 0)
                                    outText.Write("\r\n{0}.\t", textInfo.index++);
                                else
                                    outText.Write("\r\n*\t");
                                break;

                            // Children of the ol get a TextInfo whose index starts at 1, which
                            // switches its li items to numbers.
                            case "ol":
                                listIndex = 1;
                                endElementString = "\r\n";
                                break;

                            case "ul":
                                endElementString = "\r\n";
                                break;
                            // Formatting is dropped. Children share the current state and add no
                            // line breaks; a td reached here lies outside a converted table.
                            case "span":
                            case "strong":
                            case "b":
                            case "em":
                            case "i":
                            case "td":
                                isInline = true;
                                break;
                            // The alt text goes in brackets and the src in angle brackets, so <img
                            // alt="logo" src="a.png"> gives "[logo<a.png>]".
                            case "img": //inline elements
                                if (node.Attributes.Contains("alt"))
                                {
                                    outText.Write('[' + node.Attributes["alt"].Value);
                                    endElementString = "]";
                                }

                                if (node.Attributes.Contains("src"))
                                {
                                    outText.Write('<' + node.Attributes["src"].Value + '>');
                                }
                                isInline = true;
                                break;
                            // Text collected so far is closed off as a paragraph, which may be
                            // empty, and the table is appended after it. The writer is cleared and
                            // the method returns at once, so the normal child walk and end string
                            // are skipped.
                            case "table":
                                outText.Flush();
                                var test = outText.ToString().Trim(new char[] { '\r', '\n' });
                                Paragraph para = new Paragraph(new Run(test));
                                flowDocument.Blocks.Add(para);
                                flowDocument = convertHTMLTable(node, flowDocument);
                                outText.GetStringBuilder().Clear();
                                return flowDocument;
                            default:
                                // Unknown elements, and nav, are skipped with all their children.
                                skip = true;
                                isInline = true;
                                break;
                        }

                        // Inline children share the state. Block children get a fresh TextInfo
                        // that keeps only isFirstWritten and listIndex, so changes made inside do
                        // not flow back to the parent.
                        if (!skip && node.HasChildNodes)
                        {
                            ConvertContentTo(node, outText, isInline ? textInfo : new TextInfo(textInfo.isFirstWritten) { index = listIndex }, flowDocument);
                        }

                        // Written even when the children were skipped, for example the closing
                        // bracket of an img.
                        if (endElementString != null)
                            outText.Write(endElementString);

                        break;
                }
            }
            catch (Exception e)
            {
                log.Error(e);
            }
            return flowDocument;
        }

        /// <summary>
        /// Each tr becomes a WPF TableRow of plain-text cells with newlines removed, a thin black
        /// border and padding; markup inside cells is flattened to text. The column count is the
        /// cell count of the widest row.
        /// </summary>
        private static FlowDocument convertHTMLTable(HtmlNode node, FlowDocument flowDocument)
        {
            try
            {
                var table = new Table();

                // Rows are read directly under the table or inside thead, tbody or tfoot; a table
                // without rows gives an empty table.
                var trNodes = node.SelectNodes("tr|thead/tr|tbody/tr|tfoot/tr") ?? new HtmlNodeCollection(node);
                var trNodeCount = trNodes.Count;
                int tableColumnCount = 0;
                int rowGroupIndex = 0;

                foreach (HtmlNode tableRow in trNodes)
                {
                    var contentRow = new TableRow();
                    // A row with no th or td makes SelectNodes return null. The resulting
                    // exception is logged, and this table is not added.
                    if (tableColumnCount < tableRow.SelectNodes("th|td").Count)
                    {
                        tableColumnCount = tableRow.SelectNodes("th|td").Count;
                    }

                    foreach (HtmlNode tableColumn in tableRow.SelectNodes("th|td"))
                    {
                        var cell = new TableCell(new Paragraph(new Run(tableColumn.InnerText.Replace("\n", "") ?? "")));
                        cell.BorderThickness = new Thickness(0.25);
                        cell.BorderBrush = Brushes.Black;
                        cell.Padding = new Thickness(4);

                        contentRow.Cells.Add(cell);
                    }

                    // rowGroupIndex grows by one per row, so every row gets its own new
                    // TableRowGroup.
                    if (table.RowGroups.Count < (rowGroupIndex + 1))
                    {
                        table.RowGroups.Add(new TableRowGroup());
                    }

                    table.RowGroups[rowGroupIndex].Rows.Add(contentRow);

                    rowGroupIndex++;
                }

                // Columns are added after all rows are read, one for each cell of the widest row.
                for (int i = 0; i < tableColumnCount; i++)
                {
                    table.Columns.Add(new TableColumn());
                }

                flowDocument.Blocks.Add(table);
            }
            catch (Exception e)
            {
                log.Error(e);
            }
            return flowDocument;
        }
    }
    /// <summary>
    /// Walk state shared between calls. writeSpace false drops the leading whitespace of the next
    /// text, and lastCharSpace records that the output ended with a space. isFirstWritten says
    /// whether text has been written, so block elements add a leading newline. index is the next ol
    /// number, or 0 for bullets.
    /// </summary>
    internal class TextInfo
    {
        public TextInfo(bool isFirstWritten)
        {
            this.isFirstWritten = isFirstWritten;
        }
        public bool writeSpace
        {
            get;
            set;
        }
        public bool lastCharSpace
        {
            get;
            set;
        }
        public bool isFirstWritten
        {
            get;
            set;
        }
        public int index
        {
            get;
            set;
        }
    }
}
