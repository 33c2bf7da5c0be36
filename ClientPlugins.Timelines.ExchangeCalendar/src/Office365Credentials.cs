/*
 * Holds an Office 365 access token, its UTC expiry, the account email and a serialized token
 * cache. It is filled either from an MSAL AuthenticationResult or from values stored on an
 * ExchangeCalendarTimeline. Private setters limit changes to the constructors and the two Set
 * methods.
 */
using System;
using Microsoft.Identity.Client;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Credentials
    {
        internal DateTimeOffset ValidUntilUtc { get; private set; }
        internal string AccessToken { get; private set; }
        internal string Email { get; private set; }
        internal byte[] SerializedTokenCache { get; private set; }
        internal string SerializedTokenCacheFormat { get; private set; }

        public Office365Credentials(DateTimeOffset validUntilUtc, string accessToken, string email, byte[] serializedTokenCache)
        {
            ValidUntilUtc = validUntilUtc;
            AccessToken = accessToken;
            Email = email;
            SerializedTokenCache = serializedTokenCache;
        }

        public Office365Credentials()
        {

        }

        public void SetGlobalCredentials(AuthenticationResult authResult, byte[] serializedTokenCache, string serializedTokenCacheFormat)
        {
            // Normalised to offset zero, so an expiry of 10:00+02:00 is stored as 08:00+00:00.
            ValidUntilUtc = authResult.ExpiresOn.ToUniversalTime();
            SerializedTokenCacheFormat = serializedTokenCacheFormat;
            Email = authResult.Account.Username;
            AccessToken = authResult.AccessToken;
            SerializedTokenCache = serializedTokenCache;
        }

        public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
        {
            try
            {
                ValidUntilUtc = DateTimeOffset.Parse(timeline.ValidUntilUtc);
            }
            catch (FormatException)
            {
                // An unparseable stored value yields the earliest possible expiry rather than
                // failing the load.
                ValidUntilUtc = DateTimeOffset.MinValue;
            }
            // Email is not assigned here and keeps whatever value it already had.
            AccessToken = timeline.AccessToken;
            // Each stored element is cast to a byte to rebuild the cache array.
            SerializedTokenCache = timeline.SerializedTokenCache.Select(x => (byte)x).ToArray();
            SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
        }
    }
}
