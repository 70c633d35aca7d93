/*
 * Shows the help contents tree alongside a browser for the chosen page. The page to open is held
 * in pendingNode and shown only after the window has loaded, because the tree's item containers
 * must exist before SelectNode can expand and select them. The constructor sets it to the first
 * root node, and Navigate can replace it before loading. After that, page changes follow the
 * tree's selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Zallatra.Visio.Controls;
using Zallatra.Visio.ViewModel;

namespace Zallatra.Visio
{
    /// <summary>
    /// Окно справки: оглавление слева, выбранная страница справа.
    /// </summary>
    public partial class HelpViewer : Window
    {
        private readonly HelpViewerPresenter presenter;
        private HelpTableOfContentNode pendingNode;

        public HelpViewer()
        {
            presenter = new HelpViewerPresenter();
            InitializeComponent();
            var nodes = presenter.GetDocumentNodes();
            tvContents.ItemsSource = nodes;
            // Без перехода по идентификатору открывается первая страница оглавления.
            pendingNode = nodes.FirstOrDefault();
            Loaded += (s, e) => ShowPendingNode();
        }

        /// <summary>
        /// Показывает страницу с заданным идентификатором и выделяет её в оглавлении.
        /// </summary>
        public void Navigate(string id)
        {
            var node = presenter.GetNodeById(id);
            // An unknown id keeps whatever page was already pending.
            if (node == null) return;
            pendingNode = node;
        }

        private void ShowPendingNode()
        {
            if (pendingNode == null) return;
            ShowPage(pendingNode);
            SelectNode(pendingNode);
            // Cleared so the pending page is shown only once.
            pendingNode = null;
        }

        private void ShowPage(HelpTableOfContentNode node)
        {
            var uri = presenter.GetSelectedNodeUri(node);
            if (!string.IsNullOrEmpty(uri))
                wbPage.Navigate(new Uri(uri));
        }

        /// <summary>
        /// Раскрывает ветви от корня до узла и выделяет его элемент дерева.
        /// </summary>
        private void SelectNode(HelpTableOfContentNode node)
        {
            // Pushing from the node up to the root makes the root pop first. For example, node C
            // under B under A pops as A, B, C: A and B are expanded, and C is selected.
            var path = new Stack<HelpTableOfContentNode>();
            for (var current = node; current != null; current = current.Parent)
                path.Push(current);

            ItemsControl container = tvContents;
            while (path.Count > 0 && container != null)
            {
                // Дерево построено из своего экземпляра оглавления: узлы сверяются по заголовку и ссылке.
                var step = path.Pop();
                // Lays out the container so that the children of a just-expanded item have
                // generated containers.
                container.UpdateLayout();
                var data = container.Items.Cast<HelpTableOfContentNode>().FirstOrDefault(n => n.Title == step.Title && n.Href == step.Href);
                var item = data == null ? null : container.ItemContainerGenerator.ContainerFromItem(data) as TreeViewItem;
                // The walk stops quietly when a level cannot be matched or has no container yet.
                if (item == null) return;
                if (path.Count == 0)
                    item.IsSelected = true;
                else
                    item.IsExpanded = true;
                container = item;
            }
        }

        private void TvContents_OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Any selection that is not a contents node is ignored.
            if (e.NewValue is HelpTableOfContentNode node)
                ShowPage(node);
        }
    }
}
