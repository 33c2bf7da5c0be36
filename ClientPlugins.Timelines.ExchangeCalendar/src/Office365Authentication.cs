/*
 * Obtains tokens for the Outlook user-read and calendar-read scopes through an MSAL public client
 * and passes each result, with the serialized token cache, to Office365Credentials.
 * RefreshTokenSilentlyAsync loads the stored cache bytes and restores them into a fresh client
 * before it reads the cache. It then tries a silent token for the first cached account. It falls
 * back to interactive sign-in when the caller asks for it or when MSAL requires user interaction.
 * The field cachedTokens is shared state: after-access callbacks overwrite it whenever the cache
 * changes, and that value is what gets stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Logging;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar;
public static class AuthenticationConstants
{
    public const string ClientId = "YOUR-CLIENT-ID";
    public const string ReplyUri = "http://localhost";
    /// <summary>
    /// The interactive and silent requests both use these scopes, so a silent refresh asks for the
    /// same permissions as the sign-in.
    /// </summary>
    public static string[] GraphScopes = new [] { "https://outlook.office.com/User.Read", "https://outlook.office.com/Calendars.Read" };
}
public class Office365Authentication
{
    private readonly Office365Credentials globalCredentials;
    /// <summary>
    /// Carries the serialized cache between client instances; RefreshTokenFromCache reads it and
    /// the after-access callbacks replace it.
    /// </summary>
    private byte[] cachedTokens;

    /// <summary>
    /// Stored with the cache bytes as a label that matches the SerializeMsalV3 calls in the
    /// callbacks.
    /// </summary>
    private const string GlobalCredentialsTokenStorageFormat = "MsalV3";

    public Office365Authentication(Office365Credentials globalCredentials)
    {
        this.globalCredentials = globalCredentials;
    }

    public async Task AuthenticateAsync(CancellationToken cancellationToken)
    {
        IPublicClientApplication clientApp = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
            .WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount, true).WithRedirectUri(AuthenticationConstants.ReplyUri).Build();

        // Registered before acquiring the token so the new tokens reach cachedTokens before
        // SetGlobalCredentials reads it.
        clientApp.UserTokenCache.SetAfterAccess((args) =>
        {
            if (args.HasStateChanged)
            {
                cachedTokens = args.TokenCache.SerializeMsalV3();
            }
        });

        var result = await clientApp.AcquireTokenInteractive(AuthenticationConstants.GraphScopes).ExecuteAsync(cancellationToken);
        globalCredentials.SetGlobalCredentials(result, cachedTokens, GlobalCredentialsTokenStorageFormat);
    }

    public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate, CancellationToken cancellationToken)
    {
        // Loaded first so the before-access callback has bytes to restore.
        cachedTokens = globalCredentials.SerializedTokenCache;

        try
        {
            if (shouldAuthenticate)
            {
                await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            IPublicClientApplication clientApp = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId).WithRedirectUri(AuthenticationConstants.ReplyUri).Build();

            // Must be set before GetAccountsAsync, because that call reads the cache; without the
            // restore the new client's cache is empty and no account is found.
            clientApp.UserTokenCache.SetBeforeAccess(RefreshTokenFromCache);
            IEnumerable<IAccount> accounts = await clientApp.GetAccountsAsync().ConfigureAwait(false);
            // When the cache holds no account this is null, and the silent call then fails with
            // MsalUiRequiredException, which leads to interactive sign-in below.
            IAccount firstAccount = accounts.FirstOrDefault();

            clientApp.UserTokenCache.SetAfterAccess((args) =>
            {
                if (args.HasStateChanged)
                {
                    cachedTokens = args.TokenCache.SerializeMsalV3();
                }
            });

            AuthenticationResult result = await clientApp.AcquireTokenSilent(AuthenticationConstants.GraphScopes, firstAccount).ExecuteAsync();

            globalCredentials.SetGlobalCredentials(result, cachedTokens, GlobalCredentialsTokenStorageFormat);
            clientApp = null;
        }
        catch (Exception ex)
        {
            // Only errors that require user interaction trigger sign-in; any other error is logged
            // and swallowed, leaving the stored credentials unchanged.
            if (ex is MsalUiRequiredException)
            {
                await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
            }
            else
            {
                ApplicationLog.WriteError(ex);
            }
        }
    }

    /// <summary>
    /// Does nothing when there are no bytes; otherwise it tries the MSAL v3 format, then the ADAL
    /// v3 format, and logs each failure, so the cache stays unrestored if both fail.
    /// </summary>
    private void RefreshTokenFromCache(TokenCacheNotificationArgs args)
    {
        if (cachedTokens != null)
        {
            try
            {
                args.TokenCache.DeserializeMsalV3(cachedTokens);
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);

                try
                {
                    args.TokenCache.DeserializeAdalV3(cachedTokens);
                }
                catch (Exception ex1)
                {
                    ApplicationLog.WriteError(ex1);
                }
            }
        }
    }
}
