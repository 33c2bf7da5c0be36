/*
 * A single-page wizard view model that connects to an online calendar account, lists the account's
 * calendars and saves the user's choice as a new or edited ExchangeCalendarTimeline.
 * ConnectCommand refreshes the token through the authentication object and then loads the list
 * through the calendar service. It runs from TestConnectionCommand, or at once from OnViewLoaded
 * when a timeline is being edited. On finishing, CanMoveToNextPage moves from a pool thread back
 * onto the UI dispatcher and writes title, interval, color, stored credentials and checked
 * calendar ids onto the timeline, then adds it to or updates it in the wizard State. The
 * per-attempt CancellationTokenSource is shared between ConnectCommand and OnCancel.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    public class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private readonly Office365Authentication authentication;
        private readonly Office365Credentials credentials;
        private readonly Office365CalendarService office365CalendarService;
        /// <summary>
        /// Set to true only in OnViewLoaded when editing, and never reset. Its negation is passed
        /// to RefreshTokenSilentlyAsync, so an edit session passes false and a new timeline passes
        /// true.
        /// </summary>
        private bool reloadCalendarList;
        private DelegateCommand testConnectionCommand;
        private string updateInterval;
        private string title;
        private bool connectionStatusVisible;
        private bool isAuthSuccess;
        private Exception error;
        private bool noCalendarsSelectedMessageVisible;
        private string connectionErrorHelpTopic;
        private bool calendarListVisible;
        private Office365CalendarViewModelItem[] calendarList;
        /// <summary>
        /// Holds a value only while a ConnectCommand attempt is running. OnCancel reads it, and the
        /// finally block of ConnectCommand clears it.
        /// </summary>
        private CancellationTokenSource testConnectionCancellationTokenSource;

        public DelegateCommand TestConnectionCommand
        {
            get { return this.testConnectionCommand; }
            set { this.testConnectionCommand = value; }
        }

        /// <summary>
        /// Number of whole seconds, kept as text for binding; starts at "10" and is reset to "10"
        /// before saving if it does not parse as an int.
        /// </summary>
        public string UpdateInterval
        {
            get { return this.updateInterval; }

            set
            {
                if (this.updateInterval == value)
                {
                    return;
                }

                this.updateInterval = value;
                this.OnPropertyChanged("UpdateInterval");
            }
        }

        public string Title
        {
            get { return this.title; }

            set
            {
                if (this.title == value)
                {
                    return;
                }

                this.title = value;
                this.OnPropertyChanged("Title");
            }
        }

        public bool ConnectionStatusVisible
        {
            get { return this.connectionStatusVisible; }

            set
            {
                if (this.connectionStatusVisible == value)
                {
                    return;
                }

                this.connectionStatusVisible = value;
                this.OnPropertyChanged("ConnectionStatusVisible");
            }
        }

        public bool IsAuthSuccess
        {
            get { return this.isAuthSuccess; }

            set
            {
                if (this.isAuthSuccess == value)
                {
                    return;
                }

                this.isAuthSuccess = value;
                this.OnPropertyChanged("IsAuthSuccess");
            }
        }

        public Exception Error
        {
            get { return this.error; }

            set
            {
                if (this.error == value)
                {
                    return;
                }

                this.error = value;
                this.OnPropertyChanged("Error");
            }
        }

        public bool NoCalendarsSelectedMessageVisible
        {
            get { return this.noCalendarsSelectedMessageVisible; }

            set
            {
                if (this.noCalendarsSelectedMessageVisible == value) return;
                this.noCalendarsSelectedMessageVisible = value;
                this.OnPropertyChanged("NoCalendarsSelectedMessageVisible");
            }
        }

        public string ConnectionErrorHelpTopic
        {
            get { return this.connectionErrorHelpTopic; }

            set
            {
                if (this.connectionErrorHelpTopic == value)
                {
                    return;
                }

                this.connectionErrorHelpTopic = value;
                this.OnPropertyChanged("ConnectionErrorHelpTopic");
            }
        }

        public bool CalendarListVisible
        {
            get { return calendarListVisible; }

            set
            {
                if (calendarListVisible == value) return;
                calendarListVisible = value;
                OnPropertyChanged("CalendarListVisible");
            }
        }

        public Office365CalendarViewModelItem[] CalendarList
        {
            get { return calendarList; }
            set
            {
                if (calendarList == value) return;
                calendarList = value;
                OnPropertyChanged("CalendarList");
            }
        }

        /// <summary>
        /// Wires the test button to ConnectCommand and sets new-timeline defaults; OnViewLoaded
        /// overwrites Title and UpdateInterval when an existing timeline is edited.
        /// </summary>
        public AddExchangeCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, Office365Credentials credentials, Office365Authentication authentication, Office365CalendarService office365CalendarService)
        {
            this.timelineFactory = timelineFactory;
            this.credentials = credentials;
            this.authentication = authentication;
            this.office365CalendarService = office365CalendarService;

            Name = Translation.Current["001059"]; // Exchange calendar in wizard
            Title = Translation.Current["001059"];
            UpdateInterval = "10";
            HelpTopic = WebTopics.HelpAddExchangeTimeline;
            IsAuthSuccess = false;
            TestConnectionCommand = new DelegateCommand(this.ConnectCommand) { CanExecute = true };
            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        /// <summary>
        /// For an edited timeline, copies its settings into the page and connects straight away
        /// with the test button disabled; for a new timeline the user must press the button.
        /// </summary>
        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            if (State.EditedTimeline != null)
            {
                this.Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["001060"] /* Exchange Calendar */ : State.EditedTimeline.DisplayName;
                // TotalSeconds is a double, so 600 seconds gives "600", but 90.5 seconds would
                // give "90.5", which fails int.TryParse later and is reset to "10".
                this.UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture);

                // The cast assumes the edited timeline is an ExchangeCalendarTimeline; any other
                // type throws InvalidCastException here.
                ExchangeCalendarTimeline timeline = (ExchangeCalendarTimeline)State.EditedTimeline;

                if (timeline.AccessToken != null)
                {
                    // Fetch credentials from timeline rather than rely on old Office365Credentials (for multiple accounts)
                    credentials.SetGlobalCredentialsFromTimelineOptions(timeline);
                }

                // Must be set before ConnectCommand, because that call reads it when choosing the
                // refresh argument.
                this.reloadCalendarList = true;
                this.TestConnectionCommand.CanExecute = false;
                this.ConnectCommand();
            }
        }

        /// <summary>
        /// async void, so every failure is caught inside rather than reaching a caller. After
        /// ConfigureAwait(false) the rest may run off the UI thread, which is why re-enabling the
        /// command goes through Dispatcher.Invoke.
        /// </summary>
        private async void ConnectCommand()
        {
            Error = null;
            ConnectionStatusVisible = false;
            NoCalendarsSelectedMessageVisible = false;
            try
            {
                try
                {
                    IsRefreshing = true;
                    // A fresh source for each attempt; the token is passed only to the token
                    // refresh, not to the calendar load.
                    testConnectionCancellationTokenSource = new CancellationTokenSource();
                    ShowCancelButton = true;
                    await this.authentication.RefreshTokenSilentlyAsync(!reloadCalendarList, testConnectionCancellationTokenSource.Token).ConfigureAwait(false);

                    await this.GetCalendarAsync().ConfigureAwait(false);

                    // Reached only when both the token refresh and the calendar load succeed; any
                    // exception lands in the catch, which hides the list and shows the error
                    // status.
                    IsAuthSuccess = true;
                }
                catch (Exception e)
                {
                    Error = e;
                    Application.Current.Dispatcher.Invoke(this.EnableTestConnectionCommand);
                    ApplicationLog.WriteError(e);
                    IsAuthSuccess = false;
                    CalendarListVisible = false;
                    ConnectionStatusVisible = true;
                }
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                testConnectionCancellationTokenSource = null;
            }
        }

        /// <summary>
        /// Replaces CalendarList with the service's items, then, when editing, checks those whose
        /// Id is in the timeline's SelectedCalendars. Example: saved ids {a, c} and list a, b, c
        /// leave a and c checked, b unchanged. For a new timeline the cast of a null EditedTimeline
        /// yields null and nothing is pre-checked.
        /// </summary>
        private async Task GetCalendarAsync()
        {
            CalendarList = await this.office365CalendarService.GetCalendarViewModelItems();

            ExchangeCalendarTimeline timeline = (ExchangeCalendarTimeline)State.EditedTimeline;
            if (timeline != null && timeline.SelectedCalendars != null)
            {
                CalendarList.Each(c =>
                {
                    if (timeline.SelectedCalendars.Contains(c.Id))
                    {
                        c.IsChecked = true;
                    }
                });
            }

            CalendarListVisible = true;
        }

        /// <summary>
        /// Runs on a pool thread that then blocks on the UI dispatcher, so the save and any message
        /// box run on the UI thread.
        /// </summary>
        public override Task<bool> CanMoveToNextPage()
        {
            return Task.Run(this.TestUpdateConnectionCanMoveToNextPage);
        }

        /// <summary>
        /// An edited timeline keeps its own color; a new one gets the fixed RGB (244, 175, 95).
        /// </summary>
        private int GetDefaultTimelineColor()
        {
            return State.EditedTimeline != null ? ((ExchangeCalendarTimeline)State.EditedTimeline).Color : ColorHelper.RgbValuesToColor(244, 175, 95); // #f4af5f 
        }

        /// <summary>
        /// Builds a new timeline or reuses the edited one and writes every setting onto it before
        /// checking the calendar selection. For an edited timeline those fields are therefore
        /// already changed when it returns false for an empty selection. Any exception sets Error,
        /// clears IsAuthSuccess and returns false.
        /// </summary>
        private bool CanMoveToNextPageInternal()
        {
            try
            {
                ExchangeCalendarTimeline timeline;
                if (State.EditedTimeline == null)
                {
                    timeline = (ExchangeCalendarTimeline)timelineFactory.Create(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, ExchangeCalendarLoaderPluginConstants.TimelineTypeName);
                    timeline.SourceTypeName = ExchangeCalendarLoaderPluginConstants.TimelineTypeName;
                }
                else
                {
                    timeline = (ExchangeCalendarTimeline)State.EditedTimeline;
                }

                timeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["001061"];
                // int.Parse does not fail here when called through
                // TestUpdateConnectionCanMoveToNextPageInternal, which has already normalised the
                // text; "600" becomes a 10-minute interval.
                timeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 10 : int.Parse(UpdateInterval));
                timeline.Color = GetDefaultTimelineColor();

                ((ConcurrentDictionary<string, object>)timeline.Properties).TryRemove("CyveTorExchangeCalendarAccount", out _);
                timeline.AccessToken = credentials.AccessToken;
                ((ConcurrentDictionary<string, object>)timeline.Properties).TryRemove("CyveTorExchangeLogin", out _);
                timeline.SerializedTokenCacheFormat = credentials.SerializedTokenCacheFormat;
                timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(credentials.ValidUntilUtc);
                if (credentials.SerializedTokenCache != null)
                {
                    // Stores each element of the token cache as its integer code.
                    timeline.SerializedTokenCache = credentials.SerializedTokenCache.Select(c => (int)c).ToArray();
                }
                
                timeline.SourceAddress = string.Empty;

                // If no connection has succeeded, CalendarList is null and Where throws; the catch
                // then turns that into Error and false.
                var selectedCalendars = CalendarList.Where(d => d.IsChecked).ToArray();
                if (!selectedCalendars.Any())
                {
                    // Shows a message box and sets the flag that
                    // TestUpdateConnectionCanMoveToNextPageInternal reads to keep the connection
                    // status hidden.
                    ViewHelper.ShowMessage(Application.Current.MainWindow, Translation.Current["001062"], Translation.Current["000166"], MessageButtons.Ok);
                    NoCalendarsSelectedMessageVisible = true;
                    return false;
                }
                else
                {
                    NoCalendarsSelectedMessageVisible = false;
                }

                timeline.SelectedCalendars = selectedCalendars.Select(d => d.Id).ToArray();

                // Whether EditedTimeline is null decides between adding and updating.
                if (State.EditedTimeline == null)
                {
                    State.AddTimeline(timeline);
                }
                else
                {
                    State.UpdateTimeline(timeline);
                }

                return true;
            }
            catch (Exception e)
            {
                this.IsAuthSuccess = false;
                this.Error = e;
                return false;
            }
        }

        /// <summary>
        /// Returns no next page and reports itself as the last page, so finishing happens from this
        /// page.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage => true;

        /// <summary>
        /// Acts only while a connection attempt is running: it cancels the token refresh, disposes
        /// the source and asks the wizard to close with Cancel. At other times this override does
        /// nothing.
        /// </summary>
        protected override void OnCancel()
        {
            var cancellationTokenSource = this.testConnectionCancellationTokenSource;
            if (cancellationTokenSource != null)
            {
                cancellationTokenSource.Cancel();
                cancellationTokenSource.Dispose();
                this.OnCloseRequested(MessageButtons.Cancel);
            }
        }

        /// <summary>
        /// Returns the assigned value, which is always true.
        /// </summary>
        private bool EnableTestConnectionCommand()
        {
            return this.TestConnectionCommand.CanExecute = true;
        }

        private bool TestUpdateConnectionCanMoveToNextPage()
        {
            return Application.Current.Dispatcher.Invoke(this.TestUpdateConnectionCanMoveToNextPageInternal);
        }

        /// <summary>
        /// Normalises the interval, then saves. Example: "" or "abc" become "10" before
        /// CanMoveToNextPageInternal parses it.
        /// </summary>
        private bool TestUpdateConnectionCanMoveToNextPageInternal()
        {
            if (string.IsNullOrEmpty(this.UpdateInterval) || !int.TryParse(this.UpdateInterval, out int _))
            {
                this.UpdateInterval = "10";
            }

            if (CanMoveToNextPageInternal())
            {
                return true;
            }
            else
            {
                // An empty selection already showed its own message, so the connection status
                // stays hidden; any other failure has set Error and shows the connection status.
                ConnectionStatusVisible = !NoCalendarsSelectedMessageVisible;
                return false;
            }
        }
    }
}
