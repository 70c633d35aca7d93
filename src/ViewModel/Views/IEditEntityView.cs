/*
 * Internal entity editor contract: attribute values by name as objects, an icon URI, filling from
 * an Entity, and card visibility.
 */
using Zallatra.Visio.Controls;
using System.Windows.Controls;
using Zallatra.Visio.Domain;
using Zallatra.Visio.Domain.Items;

namespace Zallatra.Visio.ViewModel.Views
{
  internal interface IEditEntityView
  {
    System.Uri EntityIconSource{ get; set; }

    object GetAttributeValue( string name );

    void SetAttributeValue( string name, object value );

    void FillCard( Entity data );

    void SetCardVisibility(bool value);
  }
}
