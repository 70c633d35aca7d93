using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Xsl;
using Zallatra.Visio.Controls;

namespace Zallatra.Visio.ViewModel
{
	/// <summary>
	/// Builds the help table of contents from help/toc.xml next to the assembly, plus a toc.xml
	/// from each folder under help/plugins.
	/// </summary>
	internal class HelpViewerPresenter
	{
		private readonly XmlDocument contentDocument;
		private readonly ObservableCollection<HelpTableOfContentNode> documentNodes;

		/// <summary>
		/// Выбранный узел оглавления.
		/// </summary>
		public HelpTableOfContentNode SelectedNode { get; private set; }

		/// <summary>
		/// Html документ справочного руководства.
		/// </summary>
		public XmlDocument Document
		{
			get { return contentDocument; }
		}

		/// <summary>
		/// Создает экземпляр представления руководства.
		/// </summary>
		public HelpViewerPresenter()
		{
			// The document must be fully loaded, plugins included, before the node tree is built
			// from it.
			contentDocument = new XmlDocument();
			LoadTableOfContent();
			documentNodes = GetDocumentNodes();
		}

		/// <summary>
		/// Получить все узлы оглавления документации.
		/// </summary>
		public ObservableCollection<HelpTableOfContentNode> GetDocumentNodes()
		{
			// ChildNodes.Item(1) is taken as the root element, so toc.xml is expected to have
			// exactly one node, such as the XML declaration, before its root element.
			var result = new ObservableCollection<HelpTableOfContentNode>();

			// Собираем узлы первого уровня
			foreach (XmlNode root in contentDocument.ChildNodes.Item(1))
			{
				if (root.Name != "page") continue;

				// Загружаем из атрибутов данные про текущий узел
				var title = root.Attributes["title"].Value;
				// Every page must have title and href attributes, or reading Value throws. The id
				// is optional.
				var href = root.Attributes["href"].Value;
				var node = new HelpTableOfContentNode(title, href, GetNodes(root));

				if (root.Attributes["id"] != null) node.Id = root.Attributes["id"].Value;

				// Установим родительский узел
				foreach (var childNode in node.Nodes)
				{
					childNode.Parent = node;
				}

				result.Add(node);
			}

			return result;
		}

		/// <summary>
		/// Находит узел по заданному идентификатору.
		/// </summary>
		/// <param name="id">Идентификатор узла.</param>
		public HelpTableOfContentNode GetNodeById(string id)
		{
			return GetNodeById(id, documentNodes);
		}

		/// <summary>
		/// Получить ссылку на html документ для выбранного элемента оглавления.
		/// </summary>
		/// <param name="node">Выбранный элемент оглавления.</param>
		public string GetSelectedNodeUri(HelpTableOfContentNode node)
		{
			if (string.IsNullOrEmpty(node.Href))
			{
				return string.Empty;
			}
			// "about:blank" is passed through rather than resolved under the help folder.
			if (node.Href == "about:blank")
			{
				return node.Href;
			}

			var currentDirectory = GetCurrentDirectory();

			// Hrefs are relative to the help folder beside the executing assembly.
			var uri = Path.Combine(currentDirectory, "help", node.Href);

			return string.Format("file:///{0}", uri);
		}

		/// <summary>
		/// Компилирует xslt файл для обработки toc.xml.
		/// </summary>
		private XslCompiledTransform CompileTransform()
		{
			var assembly = Assembly.GetExecutingAssembly();
			// The name must match the embedded resource. Otherwise the stream is null and the
			// StreamReader constructor throws.
			var resourceStream = assembly.GetManifestResourceStream("Zallatra.Visio.TOCTransform.xslt");
			using (var reader = new StreamReader(resourceStream))
			{
				var transform = new XslCompiledTransform();
				using (var stringReader = new StringReader(reader.ReadToEnd()))
				{
					using (var xmlReader = XmlReader.Create(stringReader))
					{
						transform.Load(xmlReader);
					}
				}

				return transform;
			}
		}

		/// <summary>
		/// Загружает документ TOC.xml и все вменяемые ему плагины.
		/// </summary>
		private void LoadTableOfContent()
		{
			var compiledTransform = CompileTransform();
			var currentDirectory = GetCurrentDirectory();
			var uri = Path.Combine(currentDirectory, "help", "toc.xml");
			contentDocument.Load(uri);
			var dataDirectory = new DirectoryInfo(Path.Combine(currentDirectory, "help", "plugins"));
			// The help/plugins folder must exist, or GetDirectories throws. The "Надстройки" page
			// is added only when at least one plugin folder is present.
			if (dataDirectory.GetDirectories().Any())
			{
				var pluginsRootElement = contentDocument.CreateElement("page");
				var href = contentDocument.CreateAttribute("href");
				href.Value = "plugins/index.html";
				var title = contentDocument.CreateAttribute("title");
				title.Value = "Надстройки";
				pluginsRootElement.Attributes.Append(href);
				pluginsRootElement.Attributes.Append(title);

				// Итерируем по поддиректориям
				foreach (var plugin in dataDirectory.GetDirectories())
				{
					// Every plugin folder must contain toc.xml, or First throws.
					var pluginFile = plugin.GetFiles("toc.xml").First();
					var arguments = new XsltArgumentList();
					// The XSLT receives the folder name as plugin_dir.
					arguments.AddParam("plugin_dir", "", plugin.Name);
					using (var xmlReader = XmlReader.Create(pluginFile.FullName))
					{
						using (var sw = new StringWriter())
						{
							// Обрабатываем каждый плагин для преобразования toc.xml
							compiledTransform.Transform(xmlReader, arguments, sw);
							var pluginNodeDocument = new XmlDocument();
							using (var stringReader = new StringReader(sw.ToString()))
							{
								using (var xmlReader2 = XmlReader.Create(stringReader))
								{
									pluginNodeDocument.Load(xmlReader2);
								}
							}

							// Nodes from another XmlDocument cannot be appended directly, so they
							// are imported first.
							var node = contentDocument.ImportNode(pluginNodeDocument.DocumentElement, true);
							pluginsRootElement.AppendChild(node);
						}
					}
				}

				// Appended after all existing pages, so the add-ons section is listed last.
				contentDocument.DocumentElement.AppendChild(pluginsRootElement);
			}
		}

		/// <summary>
		/// Возвращает текущую директорию выполнения.
		/// </summary>
		private string GetCurrentDirectory()
		{
			var assembly = Assembly.GetExecutingAssembly();
			var fileInfo = new FileInfo(assembly.Location);
			var currentDirectory = fileInfo.Directory;
			return currentDirectory.FullName;
		}

		/// <summary>
		/// Получить вложенные элементы из узла.
		/// </summary>
		/// <param name="node">Родительский элемент.</param>
		/// <returns>Вложенные элементы.</returns>
		private ObservableCollection<HelpTableOfContentNode> GetNodes(XmlNode node)
		{
			var result = new ObservableCollection<HelpTableOfContentNode>();
			foreach (XmlNode root in node.ChildNodes)
			{
				if (root.Name != "page") continue;

				var title = root.Attributes["title"].Value;
				var href = root.Attributes["href"].Value;
				var hcNode = new HelpTableOfContentNode(title, href, GetNodes(root));

				if (root.Attributes["id"] != null)
					hcNode.Id = root.Attributes["id"].Value;

				foreach (var childNode in hcNode.Nodes)
				{
					childNode.Parent = hcNode;
				}

				result.Add(hcNode);
			}

			return result;
		}

		/// <summary>
		/// Найти элемент оглавления по ID.
		/// </summary>
		/// <param name="id">Идентификатор узла, для которого производится поиск.</param>
		/// <param name="nodes">Узлы для поиска.</param>
		/// <returns>Найденный узел или null, если не нашли.</returns>
		private static HelpTableOfContentNode GetNodeById(string id, ObservableCollection<HelpTableOfContentNode> nodes)
		{
			foreach (var node in nodes)
			{
				// Depth-first search returns the first match in document order. Nodes without an
				// id match a null id.
				if (node.Id == id)
				{
					return node;
				}

				var foundNode = GetNodeById(id, node.Nodes);
				if (foundNode != null) return foundNode;
			}

			return null;
		}

		/// <summary>
		/// Найти элемент оглавления по Href.
		/// </summary>
		/// <param name="href">Значение Href для которого производится поиск.</param>
		/// <param name="nodes">Узлы для поиска.</param>
		/// <returns>Найденный узел или null, если не нашли.</returns>
		private static HelpTableOfContentNode GetNodeByHref(string href, ObservableCollection<HelpTableOfContentNode> nodes)
		{
			foreach (var node in nodes)
			{
				if (node.Href == href)
				{
					return node;
				}

				var foundNode = GetNodeByHref(href, node.Nodes);
				if (foundNode != null) return foundNode;
			}

			return null;
		}
	}
}
