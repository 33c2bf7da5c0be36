/*
 * Defines a timeline whose group color and shown calendars live in its property bag, plus a
 * validation rule that checks input text length.
 */
using Finkit.ManicTime.Plugins.Timelines;
using System;
using System.Globalization;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar
{
  public class GoogleCalendarTimeline : Timeline
  {
    /// <summary>
    /// Getter and setter share one looked-up key, so a stored value reads back through the same
    /// entry.
    /// </summary>
    public int GroupColor
    {
      get => GetPropertyValueOrDefault<int>(StringTable.Lookup(14561));
      set => Properties[StringTable.Lookup(14561)] = value;
    }

    public string[] CalendarsToShow
    {
      get => GetPropertyValueOrDefault<string[]>(StringTable.Lookup(14917));
      set => Properties[StringTable.Lookup(14917)] = value;
    }

    public GoogleCalendarTimeline(
      TimelineType timelineType,
      string typeName,
      string genericTypeName,
      Func<Timeline, string> getDefaultDisplayName)
      : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
    {
    }
  }

  public class RequiredValidationRule : ValidationRule
  {
    public override ValidationResult Validate(object value, CultureInfo cultureInfo)
    {
      ValidationResult validationResult = new ValidationResult(ArrayTable.GetInt(2) != 0, null);
      // Null becomes an empty string so value.ToString() cannot throw a NullReferenceException.
      if (value == null)
        value = string.Empty;
      // When the text length is at most the table value, a result carrying the looked-up message
      // replaces the initial one.
      if (value.ToString().Length <= ArrayTable.GetInt(3))
        validationResult = new ValidationResult(ArrayTable.GetInt(3) != 0, StringTable.Lookup(14681));
      return validationResult;
    }
  }
}
