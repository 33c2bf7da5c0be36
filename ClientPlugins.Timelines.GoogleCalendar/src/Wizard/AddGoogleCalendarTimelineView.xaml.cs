/*
 * View code-behind whose constructor only loads the XAML layout through InitializeComponent.
 */
using Finkit.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
  public partial class AddGoogleCalendarTimelineView : ViewControl
  {
    public AddGoogleCalendarTimelineView()
    {
      InitializeComponent();
    }
  }
}
