/*
 * Holds one entry of the help contents tree. The title and page link are fixed at construction, Id
 * and Parent can be set afterwards, and Nodes is the collection passed in, not a copy of it.
 */
using System.Collections.ObjectModel;

namespace Zallatra.Visio.Controls
{
    /// <summary>
    /// Узел оглавления справки: заголовок, ссылка на страницу, идентификатор и вложенные узлы.
    /// </summary>
    public class HelpTableOfContentNode
    {
        public HelpTableOfContentNode(string title, string href, ObservableCollection<HelpTableOfContentNode> nodes)
        {
            Title = title;
            Href = href;
            Nodes = nodes;
        }

        public string Title { get; private set; }

        public string Href { get; private set; }

        public string Id { get; set; }

        /// <summary>
        /// The help window follows Parent upward to build the path from the root, so a root node
        /// keeps null here.
        /// </summary>
        public HelpTableOfContentNode Parent { get; set; }

        public ObservableCollection<HelpTableOfContentNode> Nodes { get; private set; }
    }
}
