/*
 * A wizard page that links a Google Calendar timeline. For a new timeline, AuthorizeAsync gets a
 * credential under a per-instance key and then loads the calendar list. For an existing timeline,
 * OnViewLoaded loads that timeline's calendars, pre-ticks the ones it already shows and disables
 * authorization. When the user moves on, CanMoveToNextPage runs TrySave on the UI dispatcher,
 * which writes the ticked calendar ids into a new or updated timeline in the wizard state. The
 * credential, the key and the cancellation source are shared between these steps.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private readonly GoogleCalendarService googleCalendarService;
        private DelegateCommand authorizeCommand;
        private string title;
        private bool connectionStatusVisible;
        private Exception error;
        private GoogleCalendarListItem[] calendarList;
        private bool calendarListVisible;
        private string connectionErrorHelpTopic;
        /// <summary>
        /// Generated once per view model. It is used both for the credential request and the
        /// calendar-list request, and is stored as the new timeline's TimelineKey. Later edits then
        /// request calendars under the same key.
        /// </summary>
        private readonly string timelineKey = Guid.NewGuid().ToString();
        /// <summary>
        /// Null until GetCredentialAsync returns one, and reset to null when authorization throws.
        /// ConnectionSuccessful and TrySave both read it for new timelines.
        /// </summary>
        private Google.Apis.Auth.OAuth2.UserCredential credential;
        /// <summary>
        /// Non-null only while an authorization request is pending. OnCancel relies on this to
        /// decide whether there is anything to cancel.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;

        public DelegateCommand AuthorizeCommand { get => authorizeCommand; private set => authorizeCommand = value; }

        public string Title
        {
            get => title;
            set
            {
                if (title == value) { return; }
                title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public bool ConnectionStatusVisible
        {
            get => connectionStatusVisible;
            set
            {
                if (connectionStatusVisible == value) { return; }
                connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
                // ConnectionSuccessful is computed, so bindings to it are refreshed whenever the
                // status panel is toggled.
                OnPropertyChanged(nameof(ConnectionSuccessful));
            }
        }

        public Exception Error
        {
            get => error;
            set
            {
                if (error == value) { return; }
                error = value;
                // Every changed value, null included, is passed to ViewHelper.ShowError.
                OnPropertyChanged(nameof(ConnectionSuccessful));
                ViewHelper.ShowError(WindowHost, error);
            }
        }

        public GoogleCalendarListItem[] CalendarList
        {
            get => calendarList;
            set
            {
                if (calendarList == value) { return; }
                calendarList = value;
                OnPropertyChanged(nameof(CalendarList));
            }
        }

        public bool CalendarListVisible
        {
            get => calendarListVisible;
            set
            {
                if (calendarListVisible == value) { return; }
                calendarListVisible = value;
                OnPropertyChanged(nameof(CalendarListVisible));
            }
        }

        public string ConnectionErrorHelpTopic
        {
            get => connectionErrorHelpTopic;
            set
            {
                if (connectionErrorHelpTopic == value) { return; }
                connectionErrorHelpTopic = value;
                OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
            }
        }

        /// <summary>
        /// For example, a new timeline with no credential yet gives false. An edited timeline with
        /// no error gives true even though no credential is held.
        /// </summary>
        public bool ConnectionSuccessful =>
            (State.EditedTimeline != null || credential != null) && Error == null;

        public AddGoogleCalendarTimelineViewModel(
            ITimelineFactory timelineFactory,
            GoogleCalendarService googleCalendarService)
        {
            this.timelineFactory = timelineFactory;
            this.googleCalendarService = googleCalendarService;

            this.Name = Translation.Current["SPID32017"];
            this.Title = Translation.Current["SPID32017"];
            this.HelpTopic = WebTopics.HelpAddGoogleTimeline;
            // AuthorizeAsync is async void, so the command's action returns at its first await.
            // Exceptions are handled inside it.
            this.AuthorizeCommand = new DelegateCommand(() => AuthorizeAsync());
            this.ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        public override async void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            // An existing timeline keeps its stored key and calendars, so only new timelines may
            // re-authorize.
            bool isNewTimeline = (this.State.EditedTimeline == null);
            if (!isNewTimeline)
            {
                this.Title = (string.IsNullOrEmpty(this.State.EditedTimeline.DisplayName)
                    ? Translation.Current["SPID30050"] : this.State.EditedTimeline.DisplayName);

                try
                {
                    await this.LoadCalendarsAsync();
                }
                catch (Exception e)
                {
                    this.Error = e;
                }
            }
            this.AuthorizeCommand.CanExecute = isNewTimeline;
        }

        private async void AuthorizeAsync()
        {
            this.Error = null;
            this.IsRefreshing = true;
            this.ShowCancelButton = true;
            this.cancellationTokenSource = new CancellationTokenSource();
            try
            {
                // A cancelled authorization is swallowed, leaving Error null and the credential as
                // the service returned it.
                await this.GetCredentialAsync(this.cancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                this.credential = null;
                this.Error = e;
            }
            finally
            {
                this.ShowCancelButton = false;
                this.IsRefreshing = false;
                // Cleared so that a cancel after authorization has finished takes no action.
                this.cancellationTokenSource = null;
            }
            // Calendars are requested whatever the authorization outcome. A load failure replaces
            // any earlier Error.
            try
            {
                await this.LoadCalendarsAsync();
            }
            catch (Exception e)
            {
                this.Error = e;
            }
            // Raised explicitly because the credential field changes without going through a
            // notifying setter.
            this.OnPropertyChanged(nameof(ConnectionSuccessful));
            this.ConnectionStatusVisible = true;
        }

        private async Task LoadCalendarsAsync()
        {
            // A new timeline uses this page's key. An edited one uses the key saved on the
            // timeline.
            if (this.State.EditedTimeline == null)
            {
                this.CalendarList = await this.googleCalendarService.GetCalendarList(this.timelineKey);
            }
            else
            {
                var googleTimeline = (GoogleCalendarTimeline)this.State.EditedTimeline;
                this.CalendarList = await this.googleCalendarService.GetCalendarList(googleTimeline.TimelineKey);

                if (googleTimeline.CalendarsToShow != null)
                {
                    // Only ticks, never unticks. With CalendarsToShow = {"a","c"} and items a, b,
                    // c, items a and c become checked and b stays as the service returned it.
                    this.CalendarList.Each(cal => 
                    {
                        if (googleTimeline.CalendarsToShow
                            .Contains(cal.Id))
                        {
                            cal.IsChecked = true;
                        }
                    });
                }
            }
            this.CalendarListVisible = true;
        }

        public override async Task<bool> CanMoveToNextPage()
        {
            // TrySave touches bound properties and may show an error dialog, so it is marshalled
            // back onto the UI dispatcher. The outer task keeps the caller's await from running it
            // inline.
            return await Task.Factory.StartNew(
                () => System.Windows.Application.Current.Dispatcher.Invoke(() => this.TrySave()));
        }

        private async Task<bool> GetCredentialAsync(CancellationToken cancellationToken)
        {
            this.credential = await this.googleCalendarService.GetCredentialsAsync(this.timelineKey, cancellationToken);
            // The boolean result is not used by AuthorizeAsync. The field assignment is what
            // matters.
            return this.credential != null;
        }

        /// <summary>
        /// Returns false, leaving the wizard on this page, when a new timeline has no credential, the
        /// calendars never loaded or no calendar is ticked.
        /// </summary>
        private bool TrySave()
        {
            this.ConnectionStatusVisible = false;

            GoogleCalendarTimeline googleTimeline;
            if (this.State.EditedTimeline == null)
            {
                if (this.credential == null) { return false; }

                googleTimeline = (GoogleCalendarTimeline)this.timelineFactory.Create(GoogleCalendarPlugin.TimelineTypeName, "");
                googleTimeline.TimelineKey = this.timelineKey;
                googleTimeline.SourceAddress = "";
                googleTimeline.SourceTypeName = GoogleCalendarPlugin.TimelineTypeName;
            }
            else
            {
                googleTimeline = (GoogleCalendarTimeline)this.State.EditedTimeline;
            }

            googleTimeline.DisplayName = (!string.IsNullOrEmpty(this.Title) ? this.Title : Translation.Current["SPID30276"]);

            // Every save sets a fixed 15-minute refresh, overwriting any earlier interval on an
            // edited timeline.
            googleTimeline.UpdateInterval = TimeSpan.FromMinutes(15);

            // By this point an edited timeline has already had its DisplayName and UpdateInterval
            // changed, even if this returns false.
            if (this.CalendarList == null) { return false; }

            GoogleCalendarListItem[] calendarsToShow = CalendarList
                .Where(cal => cal.IsChecked)
                .ToArray();

            if (!calendarsToShow.Any())
            {
                // The message is a translation key, not display text. The status panel is shown so
                // the error is visible.
                this.Error = new ArgumentException("SPID30324");
                this.ConnectionStatusVisible = true;
                return false;
            }
            else
            {
                googleTimeline.CalendarsToShow = calendarsToShow.Select(cal => cal.Id).ToArray();
            }

            // A new timeline is added to the wizard state, while an edited one is updated in
            // place.
            if (this.State.EditedTimeline == null)
            {
                this.State.AddTimeline(googleTimeline);
            }
            else
            {
                this.State.UpdateTimeline(googleTimeline);
            }

            return true;
        }

        /// <summary>
        /// This is the final page, so a successful TrySave ends the wizard.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage() => null;
        public override bool IsLastPage => true;

        protected override void OnCancel()
        {
            // With no authorization in progress, this override does nothing. Otherwise it cancels
            // the pending credential request, disposes the source and asks the wizard to close
            // with Cancel.
            if (this.cancellationTokenSource != null)
            {
                this.cancellationTokenSource.Cancel();
                this.cancellationTokenSource.Dispose();
                base.OnCloseRequested(MessageButtons.Cancel);
            }
        }
    }
}
