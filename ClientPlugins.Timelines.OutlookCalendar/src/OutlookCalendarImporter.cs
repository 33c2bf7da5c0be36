/*
 * Reads appointments from Outlook through late-bound COM calls and turns them into activities with
 * groups, and also lists the calendar folders a user can choose from. GetEvents first turns the
 * Outlook categories into an OutlookGroups list. For each requested calendar it makes that
 * calendar's group the default, keeps only items that overlap the from..to window with recurrences
 * expanded, and builds one activity per item, clipped to the window. GetAllCalendarFolders creates
 * Outlook and hands the top-level folder collection to LoopOverAllFolders, which walks the tree
 * recursively and records calendar folders under a path-like name. COM references are released
 * with Marshal.ReleaseComObject after use, and the Outlook object itself is released in finally
 * blocks.
 */
using ClientPlugins.Timelines.OutlookCalendar.Properties;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Logging;
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using System.Collections;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// Holds no state: each public call obtains and releases its own Outlook objects, so nothing
    /// carries over between calls.
    /// </summary>
    public static class OutlookCalendarImporter
    {
        /// <summary>
        /// Returns activities for items in the given calendars that overlap the from..to window.
        /// useCategories chooses whether an item's group comes from its first Outlook category or
        /// from one group per subject. getNewGroup and getNewActivity supply blank instances that
        /// are filled in here, and dayStartShift is used only by the all-day test. An empty
        /// calendar list yields an empty array.
        /// </summary>
        public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            // Declared outside the try so that the finally block can release it, whichever way it
            // was obtained.
            object outlook = null;

            try
            {
                try
                {
                    try
                    {
                        outlook = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                    catch (COMException ex)
                    {
                        // A COM error whose message contains "Class not registered" is logged and
                        // the lookup is tried once more; any other COM error, or a second failure,
                        // falls through to the outer handler.
                        if (!ex.Message.Contains("Class not registered"))
                            throw;

                        ApplicationLog.WriteError(ex);
                        outlook = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                }
                catch (COMException ex)
                {
                    ApplicationLog.WriteError(ex);
                    // When no running instance can be reached, a new instance is created from the
                    // ProgID instead.
                    outlook = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
                }

                // Both the session and the MAPI namespace are kept: folders looked up by id come
                // from the session, while the default folder and the categories come from the
                // namespace.
                object session = InvokeMember(outlook, "Session", BindingFlags.InvokeMethod | BindingFlags.GetProperty);
                var activities = new List<Activity>();
                var manicGroups = new OutlookGroups();
                object nameSpace = InvokeMember(outlook, "GetNamespace", BindingFlags.InvokeMethod, "MAPI");
                // A COM failure while reading categories is swallowed so the import still
                // proceeds; any category groups added before the failure stay in the list.
                try
                {
                    var outlookCategories = (IEnumerable)InvokeMember(nameSpace, "Categories", BindingFlags.InvokeMethod | BindingFlags.GetProperty);
                    foreach (object category in outlookCategories)
                    {
                        var manicGroup = getNewGroup();
                        manicGroup.DisplayName = InvokeMember(category, "Name", BindingFlags.InvokeMethod | BindingFlags.GetProperty).ToString();
                        // The category name serves as display name, key and source id, which is
                        // what lets GetGroup match an item's category text by name.
                        manicGroup.DisplayKey = manicGroup.DisplayName;
                        // An unmapped color number makes MapOutlookColorToColor throw
                        // ArgumentOutOfRangeException, which is not a COMException, so the catch
                        // below does not swallow it.
                        manicGroup.Color = OutlookGroups.MapOutlookColorToColor((int)InvokeMember(category, "Color", BindingFlags.InvokeMethod | BindingFlags.GetProperty));
                        manicGroup.SourceId = manicGroup.DisplayName;
                        manicGroups.Add(manicGroup);
                    }
                    Marshal.ReleaseComObject(outlookCategories);
                }
                catch (COMException) { }

                // Start and end dates must be in "short" date format or "general" date 
                // and time format. The order must be MM/DD/YYYY or YYYY-MM-DD.
                string filter = "[Start] <= #" + to.ToString(@"MM/dd/yyyy HH:mm:ss") + "#" +
                    "And [End] >= #" + from.ToString(@"MM/dd/yyyy HH:mm:ss") + "#";

                // All calendars share manicGroups, so category groups are built once, and each
                // calendar's group replaces the previous default in that list.
                foreach (OutlookCalendar outlookCalendar in outlookCalendars)
                {
                    object calendarFolder;
                    // A null id selects the default calendar folder; 9 is the calendar's
                    // default-folder number.
                    if (outlookCalendar.OutlookCalendarId == null)
                    {
                        calendarFolder = InvokeMember(nameSpace, "GetDefaultFolder", BindingFlags.InvokeMethod, 9);
                    }
                    else
                    {
                        calendarFolder = InvokeMember(session, "GetFolderFromID", BindingFlags.InvokeMethod, outlookCalendar.OutlookCalendarId);
                    }
                    object foundCalendarItems = InvokeMember(calendarFolder, "Items", BindingFlags.InvokeMethod);

                    var calendarGroup = getNewGroup();
                    calendarGroup.Color = outlookCalendar.Color;
                    calendarGroup.DisplayName = outlookCalendar.Name;
                    calendarGroup.DisplayKey = calendarGroup.DisplayName;
                    // For the default calendar the id is null, so the group's SourceId is null
                    // too.
                    calendarGroup.SourceId = outlookCalendar.OutlookCalendarId;

                    // Must run before any item is grouped, because GetGroup throws when no default
                    // exists and falls back to the default for items with no matching category.
                    manicGroups.SetDefaultGroup(calendarGroup);

                    // Sorting by Start and turning on IncludeRecurrences must happen before Restrict,
                    // or recurring occurrences are not expanded into the results.
                    InvokeMember(foundCalendarItems, "Sort", BindingFlags.InvokeMethod, "[Start]", false);
                    InvokeMember(foundCalendarItems, "IncludeRecurrences", BindingFlags.SetProperty, true);
                    // The filter narrows the items Outlook returns; the loop below still checks
                    // each item itself before taking it.
                    object matchingItems = InvokeMember(foundCalendarItems, "Restrict", BindingFlags.InvokeMethod, filter);
                    // Items are walked with GetFirst/GetNext until null is returned, and each item
                    // is released before the next one is fetched.
                    object iter = InvokeMember(matchingItems, "GetFirst", BindingFlags.InvokeMethod);

                    // Subject groups are keyed by lower-cased subject and rebuilt for each
                    // calendar, so the same subject in two calendars yields two separate group
                    // objects.
                    Dictionary<string, Group> additionalGroups = new Dictionary<string, Group>();

                    while (iter != null)
                    {
                        var startTime = (DateTime)InvokeMember(iter, "Start", BindingFlags.InvokeMethod | BindingFlags.GetProperty);
                        var endTime = (DateTime)InvokeMember(iter, "End", BindingFlags.InvokeMethod | BindingFlags.GetProperty);
                        var allDayEvent = (bool)InvokeMember(iter, "AllDayEvent", BindingFlags.InvokeMethod | BindingFlags.GetProperty);

                        // An event that is not all-day is taken only if it lies between from and to dates and ends after it starts
                        bool isInRange = allDayEvent
                            ? DateTimeHelper.FromUnshiftedDateTime(startTime) <= from.AsStartDate(dayStartShift)
                            : startTime <= to && endTime >= from && startTime < endTime;

                        // An all-day item passes when its start, converted by
                        // DateTimeHelper.FromUnshiftedDateTime, is no later than the start of the
                        // day containing from under dayStartShift; its end is not compared.
                        if (isInRange)
                        {
                            var subject = InvokeMember(iter, "Subject", BindingFlags.InvokeMethod | BindingFlags.GetProperty).ToString();
                            var location = InvokeMember(iter, "Location", BindingFlags.InvokeMethod | BindingFlags.GetProperty).ToString();
                            var displayLocation = InvokeMember(iter, "Location", BindingFlags.InvokeMethod | BindingFlags.GetProperty).ToString();
                            var sourceBody = InvokeMember(iter, "Body", BindingFlags.InvokeMethod | BindingFlags.GetProperty).ToString();
                            var body = InvokeMember(iter, "Body", BindingFlags.InvokeMethod | BindingFlags.GetProperty).ToString();

                            Activity activity = getNewActivity();
                            // The item's body text becomes the activity's SourceId.
                            activity.SourceId = sourceBody;
                            // Subject "Standup" with location "Room 2" gives "Standup(Room 2)";
                            // when the location is empty, only the subject is shown.
                            activity.DisplayName = (subject + (!string.IsNullOrEmpty(displayLocation) ? "(" + displayLocation + ")" : ""));

                            // Categories arrives as one comma-separated string; GetGroup looks
                            // only at its first entry.
                            var categories = InvokeMember(iter, "Categories", BindingFlags.InvokeMethod | BindingFlags.GetProperty).ToString();

                            if (useCategories)
                            {
                                activity.Group = manicGroups.GetGroup(categories);
                            }
                            else
                            {
                                var name = subject;
                                // Subjects "Review" and "review" share the group created first,
                                // and that group keeps the first spelling as its display name.
                                if (!additionalGroups.ContainsKey(name.ToLower()))
                                {
                                    Group newGroup = getNewGroup();
                                    newGroup.DisplayName = name;
                                    newGroup.DisplayKey = newGroup.DisplayName;
                                    // The color is derived from the subject text, so repeated
                                    // subjects are colored from the same input.
                                    newGroup.Color = RandomColorGenerator.GetRandomColor(name);
                                    newGroup.SourceId = name;
                                    additionalGroups.Add(name.ToLower(), newGroup);
                                }
                                activity.Group = additionalGroups[name.ToLower()];
                            }

                            // Location "Room 2" with body "Agenda" gives "Location: Room 2", a
                            // newline, then "Agenda"; if only one of them is present, only that
                            // part appears; with neither, the text is empty.
                            var tooltipDescription = String.IsNullOrEmpty(location) && String.IsNullOrEmpty(body) ? "" : ((!String.IsNullOrEmpty(location)) ? "Location: " + location : "") + ((!String.IsNullOrEmpty(location) && !String.IsNullOrEmpty(body)) ? Environment.NewLine : "") + ((!String.IsNullOrEmpty(body)) ? body : "");
                            activity.TooltipDescription = tooltipDescription;
                            activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(tooltipDescription);
                            // Both descriptions are built from the same plain text, and the raw
                            // value assigned two lines up is overwritten here.
                            activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(tooltipDescription);

                            // All-day items are stretched over the whole requested window and
                            // marked inactive.
                            if (allDayEvent)
                            {
                                activity.StartTime = from;
                                activity.EndTime = to;
                                activity.IsActive = false;
                            } else
                            {
                                // With from 09:00, to 17:00 and an item running 08:00–10:00, the
                                // activity covers 09:00–10:00.
                                activity.StartTime = from > startTime ? from : startTime;
                                activity.EndTime = to < endTime ? to : endTime;
                            }
                            activities.Add(activity);
                        }

                        Marshal.ReleaseComObject(iter);
                        iter = InvokeMember(matchingItems, "GetNext", BindingFlags.InvokeMethod);
                    }

                    // Per-calendar COM objects are released in reverse order of acquisition,
                    // before the next calendar is opened.
                    Marshal.ReleaseComObject(matchingItems);
                    Marshal.ReleaseComObject(foundCalendarItems);
                    Marshal.ReleaseComObject(calendarFolder);
                }

                Marshal.ReleaseComObject(nameSpace);
                Marshal.ReleaseComObject(session);

                return activities.ToArray();
            }
            finally
            {
                if (outlook != null)
                {
                    Marshal.ReleaseComObject(outlook);
                }
            }
        }

        /// <summary>
        /// Always creates a new Outlook instance rather than attaching to a running one, and throws
        /// InvalidOperationException when the ProgID is not registered. Returns a flat list of
        /// calendar folders in traversal order.
        /// </summary>
        public static List<OutlookCalendarFolder> GetAllCalendarFolders()
        {
            // Finds all available calendars
            // Access Outlook
            object outlook = null;
            try
            {
                var outlookType = Type.GetTypeFromProgID("Outlook.Application");
                if (outlookType == null)
                {
                    throw new InvalidOperationException(Resources.OutlookCalendarPluginOutlookIsNotFound);
                }
                outlook = Activator.CreateInstance(outlookType);
                // Get the MAPI namespace
                var nameSpace = outlook.GetType().InvokeMember("GetNamespace", BindingFlags.InvokeMethod | BindingFlags.GetProperty, null, outlook, new object[] { "MAPI" });
                // Get the folders in the namespace
                var folders = nameSpace.GetType().InvokeMember("Folders", BindingFlags.InvokeMethod | BindingFlags.GetProperty, null, nameSpace, new object[] { });

                List<OutlookCalendarFolder> outlookCalendarFolders = new List<OutlookCalendarFolder>();
                // Starts at depth 0 with an empty parent path, so top-level folders get no prefix.
                LoopOverAllFolders(outlookCalendarFolders, "", folders, 0);

                Marshal.ReleaseComObject(nameSpace);
                Marshal.ReleaseComObject(folders);

                return outlookCalendarFolders;
            }
            finally
            {
                if (outlook != null)
                {
                    Marshal.ReleaseComObject(outlook);
                    }
            }
        }

        /// <summary>
        /// Appends each calendar folder found under folders, naming it parent path +
        /// Resources.OnScreenPath + folder name. It recurses into a folder when that folder is a
        /// calendar or its depth is at most 1. Below depth 1, only calendar folders are descended,
        /// so a calendar under a non-calendar folder at depth 2 is never reached.
        /// </summary>
        private static void LoopOverAllFolders(List<OutlookCalendarFolder> outlookCalendarFolders, String parentString, object folders, int depth)
        {
            object currentFolder = folders.GetType().InvokeMember("GetFirst", BindingFlags.InvokeMethod, null, folders, new object[] { });
            while (currentFolder != null)
            {
                // Errors on one folder are logged and skipped so the rest of the level is still
                // listed; the finally block releases the folder in either case.
                try
                {
                    // You can access all the info here, and loop over further
                    object defaultItemType = currentFolder.GetType().InvokeMember("DefaultItemType", BindingFlags.InvokeMethod | BindingFlags.GetProperty, null, currentFolder, new object[] { });
                    object folderName = currentFolder.GetType().InvokeMember("Name", BindingFlags.InvokeMethod | BindingFlags.GetProperty, null, currentFolder, new object[] { });
                    // 1 means calendar items
                    if ((int)defaultItemType == 1)
                    {
                        object folderId = currentFolder.GetType().InvokeMember("EntryID", BindingFlags.InvokeMethod | BindingFlags.GetProperty, null, currentFolder, new object[] { });
                        // Parent "Mailbox" and folder "Calendar" give "Mailbox", then
                        // OnScreenPath, then "Calendar"; at top level the folder name stands
                        // alone.
                        outlookCalendarFolders.Add(new OutlookCalendarFolder { Name = (string.IsNullOrEmpty(parentString) ? folderName.ToString() : (parentString + Resources.OnScreenPath + (folderName == null ? null : folderName.ToString()))), Id = folderId.ToString() });
                    }
                    object foldersOfSubFolders = currentFolder.GetType().InvokeMember("Folders", BindingFlags.InvokeMethod | BindingFlags.GetProperty, null, currentFolder, new object[] { });
                    if ((int)defaultItemType == 1 || depth <= 1)
                    {
                        // The child's full path is passed down as the new parent, so names build
                        // up level by level.
                        LoopOverAllFolders(outlookCalendarFolders, (string.IsNullOrEmpty(parentString) ? folderName.ToString() : (parentString + Resources.OnScreenPath + (folderName == null ? null : folderName.ToString()))), foldersOfSubFolders, depth + 1);
                    }
                    Marshal.ReleaseComObject(foldersOfSubFolders);
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                }
                finally
                {
                    Marshal.ReleaseComObject(currentFolder);
                }
                currentFolder = folders.GetType().InvokeMember("GetNext", BindingFlags.InvokeMethod, null, folders, new object[] { });
            }
        }

        /// <summary>
        /// Late-bound call on the object's runtime type. The flags decide whether the name is read,
        /// set or invoked, and args are passed positionally.
        /// </summary>
        private static object InvokeMember(object target, string name, BindingFlags flags, params object[] args)
        {
            return target.GetType().InvokeMember(name, flags, null, target, args);
        }
    }
}
