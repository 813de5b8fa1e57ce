/*
 * Writes a map to an HTML file, and copies node images and icon pictures into a folder beside it
 * that is named after the file. ExportToFile builds a list of pending nodes, writes the main node,
 * then keeps writing the first pending node until none remain. WriteNode recurses into children
 * and removes each node from the list as it writes it. A node already written, or never pending,
 * is written only as a link to its anchor, so cycles and shared children are not repeated. Notes
 * stored as RTF are reduced to plain text through one RichTextBox shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Welralix.Cayra.Model;
using System.IO;
using System.Net;
using System.Windows.Controls;
using static Welralix.Cayra.Model.MapData;
using Welralix.Cayra.Model.Parameters;
using Welralix.Cayra.Model.Styles;


namespace Welralix.Cayra
{
    /// <summary>
    /// Класс для экспорта документов в формат HTML.
    /// </summary>
    public class ExportToHTML
    {
        /// <summary>
        /// Holds the nodes not yet written in full; whether a node is in this list decides between
        /// a full block and a link.
        /// </summary>
        IList<NodesRow> nodesList = null;
        string mapName = String.Empty;
        string resourcesDir = String.Empty;
        Map map = null;
        static RichTextBox richTextBox = new RichTextBox();

        public ExportToHTML()
        {
        }

        public void ExportToFile(string fileName, Map expmap)
        {
            map = expmap;
            // The pending list holds only the nodes in the result set of this space filter built
            // from the system space ids; other nodes can still appear, but only as links.
            Filter f = Filter.GetSpaceFilter(new FilterItem(Map.SystemSpacesIds, false));

             nodesList = new List<NodesRow>(
                map.GetResultSetByFilter(f).Nodes);
            mapName = Path.GetFileNameWithoutExtension(fileName);
            // Resources go to a folder named like the output file without its extension, for
            // example a folder map next to map.html, which the relative image src paths point
            // into.
            resourcesDir = Path.GetDirectoryName(fileName) + "//" + mapName;
            Directory.CreateDirectory(resourcesDir);

            using (StreamWriter sw = new StreamWriter(fileName))
            {
                sw.Write("<HTML><HEAD><meta http-equiv=\"Content-Type\" content=\"text/html; charset=UTF-8\"/><Style>IMG{float:left;padding:0px 5px 5px 0px}.node{clear:both;padding:10px 5px 10px 20px;}.node .Name{font:bold 18px Araial}.inner_link{padding-right:20px;}.Parameters UL{margin: 0px; list-style-position: inside}.Parameters LI{padding: 0px}</Style></HEAD><BODY>");
                WriteNode(sw, map.GetNodeById("$MAIN"), 1);
                // Each pass writes nodesList[0], which is pending, so WriteNode removes it and the
                // list shrinks every time; nodes not reached from the main node become further
                // top-level blocks.
                while (nodesList.Count > 0)
                {
                    WriteNode(sw, nodesList[0], 1);
                }
                sw.Write("</BODY></HTML>");
            }
        }

        private string ConvertFromRtfToText(string rtf)
        {
            // Text without an RTF header is returned unchanged; otherwise the bytes replace the
            // selected content of the shared RichTextBox and its plain text is read back.
            if (!rtf.Contains("{\\rtf"))
                return rtf;
            richTextBox.SelectAll();

            MemoryStream ms = new MemoryStream();
            ms.Write(Encoding.Default.GetBytes(rtf), 0, Encoding.Default.GetByteCount(rtf));
            ms.Position = 0;
            richTextBox.Selection.Load(ms, System.Windows.DataFormats.Rtf);
            return richTextBox.Selection.Text;
        }

        private static string Encode(object value)
        {
            return WebUtility.HtmlEncode(Convert.ToString(value));
        }

        /// <summary>
        /// Запись ноды в файл на диск.
        /// </summary>
        /// <param name="sw"></param>
        /// <param name="node">Рекурсивный метод. Вызывается первый раз для главной ноды.
        /// В других случаях вызывается производная от родительской.</param>

        void WriteNode(StreamWriter sw, NodesRow node, int depth)
        {
            if (!nodesList.Contains(node))  //Все узлы описываем только один раз.
            {
                // The link text is the node's string form, and the target is the anchor named by
                // its id in that node's full block.
                sw.Write(String.Format("<A class='inner_link' href='#{0}'>{1}</A>", Encode(node.Id), Encode(node)));
            }
            else
            {
                sw.Write("<DIV class=\"node\">");

                // The node is removed before its children are written, so a child that leads back
                // here gets only a link and cycles end.
                nodesList.Remove(node);

                foreach (Icon icon in node.Icons)
                {
                    NodesRow tempNode = map.GetNodeById(icon.NodeId);
                    // Icons are pictures of other nodes: the src points at that node's resource
                    // file, named by id plus body type, and CopyResource writes the file.
                    sw.Write("<IMG class='Icon' src=\"{0}\\{1}\"/>", Encode(mapName), Encode(tempNode.Id + tempNode.BodyType));
                    CopyResource(tempNode);
                }

                sw.Write(String.Format("<A class='Name' name='{0}'>{1}</A>", Encode(node.Id), Encode(node.Name)));

                if (!node.IsSpaceEmpty)
                {
                    sw.Write(String.Format("<DIV class='Space'>Space: {0}</DIV>", Encode(node.SpaceName)));
                }

                if (!node.IsTypeEmpty)
                {
                    sw.Write(String.Format("<DIV class='Type'>Type: {0}</DIV>", Encode(node.TypeName)));
                }

                if (node.NodeParamList.Count != 0)
                {
                    sw.Write("<DIV class='Parameters'>Parameters:<UL>");
                    foreach (IParam param in node.NodeParamList)
                    {
                        sw.Write(String.Format("<LI><I>{0}</I>: {1}</LI>", Encode(param.Name), Encode(param.StringValue)));
                    }
                    sw.Write("</UL></DIV>");
                }

                // Only nodes with a stored body larger than zero get an image block.
                if (!node.IsBodySizeNull() && node.BodySize > 0)
                {
                    sw.Write(String.Format("<DIV class='Image'><IMG src=\"{0}\\{1}\"/></DIV>", Encode(mapName), Encode(node.Id + node.BodyType)));
                    CopyResource(node);
                }

                if (!node.IsNoteNull() && node.Note.Length > 0)
                {
                    sw.Write(String.Format("<DIV class='Note'>Note: {0}</DIV>", Encode(ConvertFromRtfToText(node.Note))));
                }

                //Переопределяем глубину
                if (depth < 6) depth++;

                // Children are written inside this node's DIV, so the HTML nesting follows the
                // graph.
                foreach (NodesRow child in node.Children())
                {
                    WriteNode(sw, child, depth);
                }
                sw.Write("</DIV>");
            }
        }

        void CopyResource(NodesRow node)
        {
            // Files already present are not overwritten, so a picture used as an icon by many
            // nodes is copied only once per export folder.
            string resFileName = resourcesDir + "//" + node.Id + node.BodyType;
            if (File.Exists(resFileName))
                return;

            using (Stream resource = map.GetNodeResourceStream(node.Id))
            using (FileStream stream = new FileStream(resFileName, FileMode.OpenOrCreate))
                PackageUtils.CopyStream(resource, stream);
        }
    }
}
