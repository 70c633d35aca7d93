/*
 * Internal relation editor contract: refills the attribute grid from BaseEntityAttribute objects,
 * gets and sets values by name, and takes an arrow placement string; SetIsCustomType takes no
 * arguments.
 */
using System.Collections.Generic;
using Zallatra.Visio.Domain;
using Zallatra.Visio.Domain.DependencyScheme;
using Zallatra.Visio.Domain.Items;

namespace Zallatra.Visio.ViewModel.Views
{
  internal interface IEditRelationView
  {
    void UpdateAttributeGrid(List<BaseEntityAttribute> attributes);
    object GetAttributeValue( string name );
    void SetAttributeValue( string name, object value );
    
    void SetRelationStyle(string arrowPlacement);
    void SetIsCustomType();
  }
}
