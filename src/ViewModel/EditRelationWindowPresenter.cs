/*
 * Backs the dialog for editing a relation between two chart items. The constructor reads the
 * relation's colour, weight, endpoint icons and labels. It also gathers the subtypes that each
 * data store's scheme allows between the two endpoint type names, in either direction, and sets up
 * either an existing subtype or a custom copy. InitView is meant to run after construction: it
 * selects the current subtype and copies stored attribute values into the view. UpdateRelation
 * reads the edited values back, writes them onto the relation and runs AddRelation on the active
 * chart.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Zallatra.Visio.Domain;
using Zallatra.Visio.Domain.DependencyScheme;
using Zallatra.Visio.Domain.Interfaces;
using Zallatra.Visio.Domain.Items;
using Zallatra.Visio.ViewModel.Views;

namespace Zallatra.Visio.ViewModel
{
	/// <summary>
	/// Представление формы для редактирования связи.
	/// </summary>
	internal class EditRelationWindowPresenter : INotifyPropertyChanged
	{
		private readonly IEditRelationView view;
		private readonly IApplicationContext applicationContext;
		private readonly Relation relation;

		private string arrowType;
		private RelationSubType selectedRelationSubType;
		private RelationSubType customRelationSubType;

		private bool isExistingType;

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Коллекция возможных толщин линии.
		/// </summary>
		public ObservableCollection<double> LineWeights { get; set; }

		/// <summary>
		/// Толщина линии.
		/// </summary>
		public double LineWeight { get; set; }

		/// <summary>
		/// Цвет линии.
		/// </summary>
		public string LineColor { get; set; }

		/// <summary>
		/// Изображение источника связи.
		/// </summary>
		public Uri ImageSource { get; set; }

		/// <summary>
		/// Изображение цели связи.
		/// </summary>
		public Uri ImageTarget { get; set; }

		/// <summary>
		/// Названия источника.
		/// </summary>
		public string LabelSource { get; set; }

		/// <summary>
		/// Названия цели.
		/// </summary>
		public string LabelTarget { get; set; }

		/// <summary>
		/// Сокращенное названия источника.
		/// </summary>
		public string ShortLabelSource { get; set; }

		/// <summary>
		/// Сокращенное названия цели.
		/// </summary>
		public string ShortLabelTarget { get; set; }

		/// <summary>
		/// Используется заданый тип связи.
		/// </summary>
		public bool IsExistingType
		{
			get => isExistingType;
			set
			{
				isExistingType = value;
				// IsCustomizable is derived from this flag and has no setter, so it is raised here
				// to keep both bindings in step.
				OnPropertyChanged("IsExistingType");
				OnPropertyChanged("IsCustomizable");
			}
		}

		/// <summary>
		/// Тип связи можно редактировать.
		/// </summary>
		public bool IsCustomizable => !IsExistingType;

		/// <summary>
		/// Текст подписи связи.
		/// </summary>
		public string CustomLabel
		{
			// Reads and writes the label of the custom subtype object directly; the constructor
			// assigns that object as its last step, so bindings read it only after construction.
			get => customRelationSubType.Label;
			set
			{
				customRelationSubType.Label = value;
				OnPropertyChanged("CustomLabel");
			}
		}

		/// <summary>
		/// Тип стрелки.
		/// </summary>
		public string ArrowType
		{
			get => arrowType;
			set
			{
				arrowType = value;
				// The view's line style changes at once, but no PropertyChanged is raised for
				// ArrowType.
				view.SetRelationStyle(value);
			}
		}

		/// <summary>
		/// Доступные варианты типов для связи.
		/// </summary>
		public List<RelationSubType> RelationSubTypes { get; set; }

		/// <summary>
		/// Выбранный тип связи.
		/// </summary>
		public RelationSubType SelectedRelationSubType
		{
			get => selectedRelationSubType;
			set
			{
				// The order matters: ArrowType updates the view's style, then the attribute grid
				// is rebuilt for the new subtype. A null value throws here, because value is
				// dereferenced.
				selectedRelationSubType = value;
				ArrowType = value.ArrowType;
				view.UpdateAttributeGrid(GetAttributes(value));
				OnPropertyChanged("SelectedRelationSubType");
			}
		}

		/// <summary>
		/// Пользовательский тип.
		/// </summary>
		public RelationSubType CustomRelationSubType
		{
			get => customRelationSubType;
			set
			{
				customRelationSubType = value;
				OnPropertyChanged("CustomRelationSubType");
			}
		}

		/// <summary>
		/// Инициализирует экземпляр класса.
		/// </summary>
		/// <param name="viewInstance">Представление на базе которого строится модель ввода.</param>
		/// <param name="appContext">Контекст приложения.</param>
		/// <param name="relation">Связь.</param>
		public EditRelationWindowPresenter(IEditRelationView viewInstance, IApplicationContext appContext, Relation relation)
		{
			view = viewInstance;
			applicationContext = appContext;
			this.relation = relation;

			// Размеры линии
			LineWeights = new ObservableCollection<double>(new List<double> {0.5, 1, 2, 3, 4, 5 });

			// Цвет
			LineColor = this.relation.Color;
			LineWeight = this.relation.Weight;

			// Путь до иконски источника
			var sourceIcon = relation.Source as IIconChartItem;
			// Items without an icon get an EmptyIcon. Text blocks carry their text as the label
			// and use the "text" icon; any other item gets an empty label.
			if (sourceIcon == null)
			{
				if (relation.Source.ItemType == ChartItemType.TextBlock)
					sourceIcon = new EmptyIcon(((TextBlock)relation.Source).Text) { IconName = "text" };
				else
					sourceIcon = new EmptyIcon(string.Empty);
			}

			var targetIcon = relation.Target as IIconChartItem;
			if (targetIcon == null)
			{
				if (relation.Target.ItemType == ChartItemType.TextBlock)
					targetIcon = new EmptyIcon(((TextBlock)relation.Target).Text) { IconName = "text" };
				else
					targetIcon = new EmptyIcon(string.Empty);
			}

			ImageSource = applicationContext.ActiveChart.FindResource(sourceIcon.IconName);
			ImageTarget = applicationContext.ActiveChart.FindResource(targetIcon.IconName);

			// Содержания текста узлов
			LabelSource = sourceIcon.Label;
			// The short labels are capped at 20 characters plus "..."; see TruncateString.
			ShortLabelSource = TruncateString(LabelSource, 20);
			LabelTarget = targetIcon.Label;
			ShortLabelTarget = TruncateString(LabelTarget, 20);

			RelationSubTypes = new List<RelationSubType>();

			// Доступные типы связи
			foreach (var d in applicationContext.DataConnector.DataStores.Values)
			{
				foreach (var rt in d.Scheme.LinkTypes)
				{
					// Both casts require the endpoints to implement ITypedItem, otherwise they
					// throw InvalidCastException.
					if (rt.StartEntityType == ((ITypedItem)relation.Source).TypeName
					    && rt.EndEntityType == ((ITypedItem)relation.Target).TypeName)
					{
						foreach (var relationSubType in rt.SubTypes)
						{
							// Subtypes are deduplicated by Label, so the first store wins for a
							// repeated label. The break stops at the first link type in this store
							// that joins the two types.
							if (!RelationSubTypes.Any(rst => rst.Label == relationSubType.Label))
								RelationSubTypes.Add(relationSubType);
						}
						break;
					}
					else if (rt.EndEntityType == ((ITypedItem)relation.Source).TypeName
					         && rt.StartEntityType == ((ITypedItem)relation.Target).TypeName)
					{
						foreach (var relationSubType in rt.SubTypes)
						{
							if (!RelationSubTypes.Any(rst => rst.Label == relationSubType.Label))
								RelationSubTypes.Add(relationSubType);
						}
						break;
					}
				}
			}

			// A type named "Mock" means no existing subtype is chosen yet. Edits then go to the
			// object returned by Clone. Otherwise an empty type built from the same parent is
			// prepared for a later switch to custom mode.
			if (this.relation.Type.Name != "Mock")
			{
				IsExistingType = true;
				CustomRelationSubType = RelationSubType.GetEmptyType(this.relation.Type.Parent);
			}
			else
			{
				IsExistingType = false;
				CustomRelationSubType = this.relation.Type.Clone();
			}
		}

		/// <summary>
		/// Инициализация представления.
		/// </summary>
		public void InitView()
		{
			var attributes = new List<BaseEntityAttribute>();
			if (relation.Type.Name != "Mock")
			{
				foreach (var rt in RelationSubTypes)
				{
					// The match is by Name, while the list was deduplicated by Label. If nothing
					// matches, SelectedRelationSubType stays null and no attributes are shown.
					if (rt.Name == relation.Type.Name)
					{
						SelectedRelationSubType = rt;
						break;
					}
				}

				if (SelectedRelationSubType != null) attributes = this.GetAttributes(SelectedRelationSubType);
			}
			else
			{
				attributes = this.GetAttributes(CustomRelationSubType);
				ArrowType = CustomRelationSubType.ArrowType;
				view.SetIsCustomType();
			}

			foreach (var a in attributes)
			{
				// Only attributes the relation already holds are copied into the view; the rest
				// keep the grid's defaults.
				if (!relation.IsContainAttribute(a.DbName)) continue;

				view.SetAttributeValue(a.Label, relation[a.DbName]);
			}
		}

		/// <summary>
		/// Обновить связь.
		/// </summary>
		public void UpdateRelation()
		{
			// The values are read first: non-numeric text in a number throws before the relation
			// changes.
			var values = new Dictionary<string, object>();
			// The attribute set comes from the subtype that matches the current mode.
			foreach (var a in GetAttributes(IsExistingType ? selectedRelationSubType : customRelationSubType))
			{
				var value = view.GetAttributeValue(a.Label);
				if (value == null)
				{
					values[a.DbName] = null;
				}
				else if (a.Type == "Number")
				{
					// A comma is turned into a dot before invariant parsing, so "3,25" becomes
					// "3.25" and then 3.25.
					values[a.DbName] = double.Parse(value.ToString().Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture.NumberFormat);
				}
				else
					values[a.DbName] = value;
			}

			// Only custom mode writes the arrow type, colour and weight; in existing mode just the
			// type and the attribute values change.
			if (!IsExistingType)
			{
				relation.Type = customRelationSubType;
				relation.Type.ArrowType = arrowType;
				relation.Color = LineColor;
				relation.Weight = LineWeight;
			}
			else
			{
				relation.Type = selectedRelationSubType;
			}

			foreach (var pair in values)
				relation[pair.Key] = pair.Value;

			// The command receives the relation under the key "Relation".
			applicationContext.ActiveChart.ExecuteCommand(
				ChartCommands.AddRelation,
				new Dictionary<string, object> { { "Relation", relation } });
		}

		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// Извлечь доступные атрибуты из типа.
		/// </summary>
		/// <param name="type">Тип связи.</param>
		internal List<BaseEntityAttribute> GetAttributes(RelationSubType type)
		{
			// Keeps attributes marked IsDisplay whose DbName also appears among the parent type's
			// attributes. For example, displayed A and B with a parent that has only A yields [A].
			var subTypeAttributes = type.Attributes.Where(at => at.IsDisplay).ToList();
			// The loop runs over a copy, because removing items from the list being enumerated
			// would throw InvalidOperationException.
			var enumerable = new List<RelationSubTypeAttribute>(subTypeAttributes);
			foreach (var relationAttribute in enumerable)
			{
				if (!type.Parent.Attributes.Any(at => at.DbName == relationAttribute.DbName))
					subTypeAttributes.Remove(relationAttribute);
			}

			return subTypeAttributes.Cast<BaseEntityAttribute>().ToList();
		}

		/// <summary>
		/// Обрезать строку до заданных символов.
		/// </summary>
		private string TruncateString(string value, int maxLength)
		{
			// Null or whitespace comes back unchanged, and so do strings of up to maxLength
			// characters.
			if (string.IsNullOrWhiteSpace(value)) return value;
			// Нужно сокращать?
			if (value.Length <= maxLength) return value;

			// Cuts at the first newline when it falls at positions 1 to maxLength. For "Server
			// room\nRack 4 east", the newline is at 11, which gives "Server room...". Otherwise
			// the result is the first maxLength characters plus "...", up to 23 characters when
			// maxLength is 20.
			var lineBreakIndex = value.IndexOf("\n");
			if (lineBreakIndex > 0 && lineBreakIndex <= maxLength)
			{
				// Выбираем до первого переноса периода
				return value.Substring(0, lineBreakIndex).Trim() + "...";
			}
			else
				return (value.Substring(0, maxLength) + "...");
		}
	}
}
