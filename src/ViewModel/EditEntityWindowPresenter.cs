/*
 * Drives a window that creates a new Entity or edits an existing one, and can add it to the active
 * chart. The constructor resolves the icon and builds the editable attribute list from the
 * matching entity type of every data source; InitView must run next, either starting a new entity
 * or copying the existing values into the view. UpdateData reads the view's values back into the
 * entity, and both ShowCard and AddEntityToChart call it first. LabelAttribute raises
 * PropertyChanged so that a bound view can follow the choice.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Zallatra.Visio.Domain;
using Zallatra.Visio.Domain.Algorithms;
using Zallatra.Visio.Domain.DependencyScheme;
using Zallatra.Visio.Domain.Interfaces;
using Zallatra.Visio.Domain.Items;
using Zallatra.Visio.ViewModel.Views;

namespace Zallatra.Visio.ViewModel
{
    class EditEntityWindowPresenter : INotifyPropertyChanged
    {
        private readonly IEditEntityView view;
        private readonly ChartItemCreationParameters selectedParameters;
        private readonly IApplicationContext applicationContext;
        /// <summary>
        /// Null until InitView runs when the window opens for a new entity, and UpdateData writes
        /// into it, so InitView must come before ShowCard or AddEntityToChart.
        /// </summary>
        private Entity dataContext;

        public string Label { get; set; }

        private EntityAttribute labelAttribute;
        /// <summary>
        /// Set only in InitView; it decides whether the entity added to the chart is selected.
        /// </summary>
        private bool isNewEntity;

        public Uri IconUri { get; private set; }

        public List<EntityAttribute> Attributes { get; private set; }
       
        public EntityAttribute LabelAttribute
        {
            get
            {
                return labelAttribute;
            }
            set
            {
                labelAttribute = value;
                this.OnPropertyChanged();
            }
        }

        public EditEntityWindowPresenter(IEditEntityView viewInstance, IApplicationContext appContext, ChartItemCreationParameters parameters, Entity data)
        {
            view = viewInstance;
            applicationContext = appContext;
            selectedParameters = parameters;
            // Resolved through the active chart, so a chart must be active when the window is
            // created.
            IconUri = applicationContext.ActiveChart.FindResource(selectedParameters.IconName);
            // Built before dataContext is assigned, because it depends only on the archetype name
            // in the parameters.
            Attributes = GetJoinedAttributes();
            dataContext = data;
        }

        public void InitView()
        {
            if (dataContext == null)
            {
                isNewEntity = true;
                // A new entity starts with the first joined attribute as its label; First throws
                // if no attribute was joined.
                LabelAttribute = Attributes.First();
                view.SetCardVisibility(false);
                // The new entity is built from the same per-source type dictionary that produced
                // Attributes.
                dataContext = new Entity(GetEntityTypes(selectedParameters.ArchetypeName));
            }
            else
            {
                // First throws if none of the joined attributes has the entity's label attribute
                // as its Label.
                LabelAttribute = Attributes.First(at => at.Label == dataContext.LabelAttribute);
                foreach (var attribute in Attributes)
                {
                    // Attributes the entity has no value for are skipped, so their view fields
                    // stay as the view set them.
                    if (!dataContext.Attributes.ContainsKey(attribute.Label)) continue;
                    view.SetAttributeValue(attribute.Label, dataContext[attribute.Label]);
                }
                view.FillCard(dataContext);
                view.SetCardVisibility(true);
            }
        }

        public void AddEntityToChart(double x, double y)
        {
            UpdateData();

            var linearAlgorithm = new LinearAlgorithm();
            linearAlgorithm.Init(new Point(x, y));

            applicationContext.ActiveChart.ExecuteCommand(ChartCommands.AddItems, new Dictionary<string, object>
            {
                { "Items", new List<ChartItem> { dataContext } },
                { "HighlightColor", "" },
                { "Algorithm", linearAlgorithm },
                { "IsSelected", isNewEntity }
            });
        }

        public void SetIconName(string iconPath)
        {
            var fileInfo = new FileInfo(iconPath);
            // The chosen file is copied under the name it already has into the resources folder of
            // the chart's temp directory, overwriting any earlier file with that name.
            var newFilePath = Path.Combine(applicationContext.ActiveChart.FilesManager.TempDirectory.FullName, "resources", fileInfo.Name);
            File.Copy(fileInfo.FullName, newFilePath, true);
            // Resolved by file name through FindResource, the same way the archetype's icon was
            // resolved in the constructor.
            IconUri = applicationContext.ActiveChart.FindResource(fileInfo.Name);
            view.EntityIconSource = IconUri;
        }

        public void ShowCard()
        {
            UpdateData();
            view.FillCard(dataContext);
            view.SetCardVisibility(true);
        }

        public string GetInitialIconsDirectory()
        {
            return applicationContext.ResourcesManager.GetDirectoryByArchetype(selectedParameters.ArchetypeName);
        }
        
        #region Private methods

        private List<EntityAttribute> GetJoinedAttributes()
        {
            var joinedAttributes = new List<EntityAttribute>();
            var entityTypes = GetEntityTypes(selectedParameters.ArchetypeName);
            foreach (var entityType in entityTypes.Values)
            {
                foreach (var entityAttribute in entityType.Attributes)
                {
                    // Attributes are merged across sources by Label, and the first source that
                    // lists a label wins.
                    if (joinedAttributes.Any(ea => ea.Label == entityAttribute.Label))
                        continue;

                    // An attribute is kept only if its DbName appears in that type's ChartCard or
                    // Card; for example, a Name attribute listed in Card is kept and an Id listed
                    // in neither is dropped.
                    if (entityType.ChartCard.All(ca => ca.DbName != entityAttribute.DbName)
                        && entityType.Card.All(ca => ca.DbName != entityAttribute.DbName))
                        continue;

                    joinedAttributes.Add(entityAttribute);                    
                }
            }
            return joinedAttributes;
        }
                
     
        private Dictionary<string, EntityType> GetEntityTypes(string typeName)
        {
            var result = new Dictionary<string, EntityType>();
            var entityTypes = applicationContext.DataConnector.GetAllEntityTypes();
            foreach (var source in entityTypes.Keys)
            {
                // Each source contributes at most one type, the first whose Name matches exactly;
                // sources with no match are left out of the result.
                EntityType entityType = entityTypes[source].FirstOrDefault(et => et.Name == typeName);
                if (entityType != null)
                {
                    result.Add(source, entityType);
                }
            }
            return result;
        }

        private void UpdateData()
        {
            var dict = new Dictionary<string, object>();
            foreach (var entityAttribute in Attributes)
            {
                var value = view.GetAttributeValue(entityAttribute.Label);
                // A missing value is stored as null whatever the attribute's type.
                if (value == null)
                {
                    dict[entityAttribute.Label] = null;
                }
                else if (entityAttribute.Type == "Number")
                {
                    // Commas become dots before parsing with invariant culture, so "3,5" gives
                    // 3.5; text that is not a number makes Parse throw FormatException.
                    dict[entityAttribute.Label] = double.Parse(value.ToString().Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture.NumberFormat);
                }
                else
                {
                    dict[entityAttribute.Label] = value;
                }
            }
            // Set only once every value has been read, so that a bad number changes nothing.
            dataContext.LabelAttribute = LabelAttribute.Label;
            dataContext.LoadAttributes(dict);
            // Only the last URI segment, the file name, is stored; a URI ending in
            // "/resources/car.png" gives "car.png".
            dataContext.IconName = IconUri.Segments.Last();
        }

        #endregion


        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Copying the delegate first keeps a handler removed between the null check and the
            // call from causing a null dereference.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
