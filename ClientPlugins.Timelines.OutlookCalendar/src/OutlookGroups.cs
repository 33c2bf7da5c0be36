/*
 * Holds the groups for one import: one group per Outlook category plus a single replaceable
 * default group, and resolves an item's category string to one of them. SetDefaultGroup swaps the
 * default in and out of the list, and GetGroup requires that to have happened first.
 * MapOutlookColorToColor converts a category's color number into a color value.
 */
using ClientPlugins.Timelines.OutlookCalendar.Properties;
using Finkit.ManicTime.Plugins.Groups;
using System;
using System.Collections.Generic;
using System.Linq;

using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// As a List&lt;Group&gt;, it lets callers add category groups directly; only the default group
    /// is managed here.
    /// </summary>
    public class OutlookGroups : List<Group>
    {
        private Group defaultGroup;

        public Group DefaultGroup => this.defaultGroup;

        public void SetDefaultGroup(Group defaultGroup)
        {
            // Removes the previous default, so after several calendars only the latest default
            // remains in the list.
            if(this.Contains(this.defaultGroup))
                this.Remove(this.defaultGroup);

            this.defaultGroup = defaultGroup;
            this.Add(this.defaultGroup);
        }

        /// <summary>
        /// Maps each supported color number to a fixed RGB triple through ColorHelper; any value
        /// outside 0–25 throws ArgumentOutOfRangeException with a resource message.
        /// </summary>
        public static int MapOutlookColorToColor(int outlookColor)
        {
            // https://docs.microsoft.com/en-us/previous-versions/office/developer/office-2007/cc512035(v=office.12)?redirectedfrom=MSDN#olcategorycolor-enumeration
            switch (outlookColor)
            {
                case 0: return ColorHelper.RgbValuesToColor(251, 187, 187);
                case 1: return ColorHelper.RgbValuesToColor(255, 247, 171);
                case 2: return ColorHelper.RgbValuesToColor(199, 222, 202);
                case 3: return ColorHelper.RgbValuesToColor(244, 209, 170);
                case 4: return ColorHelper.RgbValuesToColor(224, 202, 171);
                case 5: return ColorHelper.RgbValuesToColor(253, 190, 217);
                case 6: return ColorHelper.RgbValuesToColor(214, 189, 222);
                case 7: return ColorHelper.RgbValuesToColor(195, 198, 218);
                case 8: return ColorHelper.RgbValuesToColor(182, 201, 218);
                case 9: return ColorHelper.RgbValuesToColor(176, 222, 224);
                case 10: return ColorHelper.RgbValuesToColor(176, 231, 199);
                case 11: return ColorHelper.RgbValuesToColor(176, 233, 171);
                case 12: return ColorHelper.RgbValuesToColor(244, 187, 168);
                case 13: return ColorHelper.RgbValuesToColor(214, 214, 214);
                case 14: return ColorHelper.RgbValuesToColor(233, 233, 233);
                case 15: return ColorHelper.RgbValuesToColor(164, 164, 164);
                case 16: return ColorHelper.RgbValuesToColor(234, 191, 190);
                case 17: return ColorHelper.RgbValuesToColor(182, 223, 170);
                case 18: return ColorHelper.RgbValuesToColor(189, 200, 211);
                case 19: return ColorHelper.RgbValuesToColor(160, 201, 0);
                case 20: return ColorHelper.RgbValuesToColor(160, 217, 235);
                case 21: return ColorHelper.RgbValuesToColor(197, 233, 205);
                case 22: return ColorHelper.RgbValuesToColor(223, 228, 222);
                case 23: return ColorHelper.RgbValuesToColor(164, 194, 168);
                case 24: return ColorHelper.RgbValuesToColor(219, 63, 215);
                case 25: return ColorHelper.RgbValuesToColor(213, 208, 197);
                default: throw new ArgumentOutOfRangeException(Resources.OutlookCalendarPluginIsUnableToDetermineCurrentOutlookThemePreset);
            }
        }

        /// <summary>
        /// Categories "Work, Travel" reduce to "Work"; a group whose display name equals "Work"
        /// exactly (case-sensitive) is returned, otherwise the default. Because the default group
        /// also sits in the list, a category that matches the calendar's name resolves to it.
        /// </summary>
        public Group GetGroup(string categories)
        {
            // Throws until SetDefaultGroup has been called at least once.
            if (this.DefaultGroup == null)
            {
                throw new Exception(Resources.OutlookGroupsException);
            }
            if (String.IsNullOrEmpty(categories))
            {
                return this.DefaultGroup;
            }
            string specificCategoryName = categories.Split(',').First().Trim();
            Group specificDefinedGroup = this.FirstOrDefault(g => g.DisplayName == specificCategoryName);
            return specificDefinedGroup ?? this.DefaultGroup;
        }
    }
}
