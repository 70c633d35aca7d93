using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using Zallatra.Visio.Domain;
using Zallatra.Visio.Domain.Algorithms;
using Zallatra.Visio.Domain.Interfaces;
using Zallatra.Visio.Domain.Items;

namespace Zallatra.Visio.ViewModel
{
	/// <summary>
	/// Представление формы вывода текста.
	/// </summary>
	internal class EditTextWindowPresenter
	{
		private readonly TextBlock dataContext;
		private readonly IApplicationContext applicationContext;

		/// <summary>
		/// Текст.
		/// </summary>
		public string Text { get; set; }

		/// <summary>
		/// Коллекция размеров шрифта.
		/// </summary>
		public ObservableCollection<int> FontSizes { get; set; }

		/// <summary>
		/// Размер шрифта.
		/// </summary>
		public int FontSize { get; set; }

		/// <summary>
		/// Цвет шрифта.
		/// </summary>
		public string FontColor { get; set; }

		/// <summary>
		/// Жирный шрифт.
		/// </summary>
		public bool IsBold { get; set; }

		/// <summary>
		/// Наклонный шрифт.
		/// </summary>
		public bool IsItalic { get; set; }

		/// <summary>
		/// Инициализирует экземпляр класса.
		/// </summary>
		/// <param name="appContext">Контекст приложения.</param>
		/// <param name="data">Элемент данных.</param>
		public EditTextWindowPresenter(IApplicationContext appContext, TextBlock data)
		{
			dataContext = data;
			applicationContext = appContext;

			// Размеры шрифтов
			FontSizes = new ObservableCollection<int>(new List<int> { 10, 12, 14, 16, 18, 20, 22, 24 });

			// A null data means a new text block is created, with defaults of size 14 and black.
			if (data != null)
			{
				FontSize = dataContext.FontSize;
				Text = dataContext.Text;
				FontColor = dataContext.FontColor;
				IsBold = dataContext.IsBold;
				IsItalic = dataContext.IsItalic;
			}
			else
			{
				FontSize = 14;
				FontColor = "Black";
			}
		}

		/// <summary>
		/// Добавить текст на схему.
		/// </summary>
		/// <param name="x">Координата точки на схеме по X.</param>
		/// <param name="y">Координата точки на схеме по Y.</param>
		public void AddTextToChart(double x, double y)
		{
			var items = new List<ChartItem>();
			// The algorithm is initialised at the clicked point and passed to the chart to place
			// the items.
			var algo = new LinearAlgorithm();
			algo.Init(new Point(x, y));

			if (dataContext == null)
			{
				items.Add(new TextBlock
				{
					FontSize = FontSize,
					Text = Text,
					FontColor = FontColor,
					IsBold = IsBold,
					IsItalic = IsItalic
				});
			}
			else
			{
				// An existing block is changed in place and sent through the same add command as a
				// new one.
				dataContext.FontSize = FontSize;
				dataContext.Text = Text;
				dataContext.FontColor = FontColor;
				dataContext.IsBold = IsBold;
				dataContext.IsItalic = IsItalic;

				items.Add(dataContext);
			}

			// IsSelected makes the added or updated text the selection on the chart.
			applicationContext.ActiveChart.ExecuteCommand(
				ChartCommands.AddChartItem,
				new Dictionary<string, object>
					{
						{ "Items", items },
						{ "HighlightColor", "" },
						{ "Algorithm", algo },
						{ "IsSelected", true },
					});
		}
	}
}
