/*
 * Exposes a timeline's settings (colour, access token, token cache, expiry, calendar id and chosen
 * calendars) as typed properties kept in the base Timeline's Properties dictionary. Each
 * property's getter reads through GetPropertyValueOrDefault with the same key, its own name, that
 * its setter writes. The class adds no fields, so everything it holds travels with that
 * dictionary.
 */
using System;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarTimeline : Timeline
{
    #region Public Properties

    public int Color
    {
        get { return GetPropertyValueOrDefault<int>(nameof(Color)); }
        set { Properties[nameof(Color)] = value; }
    }

    public string AccessToken
    {
        get { return GetPropertyValueOrDefault<string>(nameof(AccessToken)); }
        set { Properties[nameof(AccessToken)] = value; }
    }

    /// <summary>
    /// The token cache is kept as an int array, and SerializedTokenCacheFormat beside it records
    /// which serialization the array holds.
    /// </summary>
    public int[] SerializedTokenCache
    {
        get { return GetPropertyValueOrDefault<int[]>(nameof(SerializedTokenCache)); }
        set { Properties[nameof(SerializedTokenCache)] = value; }
    }

    /// <summary>
    /// The expiry is stored as a string, so any comparison with the current time needs the caller
    /// to parse it first.
    /// </summary>
    public string ValidUntilUtc
    {
        get { return GetPropertyValueOrDefault<string>(nameof(ValidUntilUtc)); }
        set { Properties[nameof(ValidUntilUtc)] = value; }
    }

    public string SerializedTokenCacheFormat
    {
        get { return GetPropertyValueOrDefault<string>(nameof(SerializedTokenCacheFormat)); }
        set { Properties[nameof(SerializedTokenCacheFormat)] = value; }
    }

    public string ExchangeCalendarId
    {
        get { return GetPropertyValueOrDefault<string>(nameof(ExchangeCalendarId)); }
        set { Properties[nameof(ExchangeCalendarId)] = value; }
    }

    public string[] SelectedCalendars
    {
        get { return GetPropertyValueOrDefault<string[]>(nameof(SelectedCalendars)); }
        set { Properties[nameof(SelectedCalendars)] = value; }
    }
    #endregion

    #region Constructors

    /// <summary>
    /// Forwards every argument unchanged to Timeline and adds no state, since all values live in
    /// Properties.
    /// </summary>
    public ExchangeCalendarTimeline(
        TimelineType timelineType,
        string typeName,
        string genericTypeName,
        Func<Timeline, string> getDefaultDisplayName)
        : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
    {
    }
    #endregion
}
