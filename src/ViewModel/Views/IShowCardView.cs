/*
 * Internal contract that fills cards from a name-keyed dictionary and activates one card by name.
 */
using System.Collections.Generic;
using Zallatra.Visio.Domain.Items;


namespace Zallatra.Visio.ViewModel.Views
{
  internal interface IShowCardView
  {
    void FillCards( Dictionary<string, object> tabs );
    void SetActiveCard( string name );
  }
}
