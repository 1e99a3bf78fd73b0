using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using VelnoZo.Core;
using VelnoZo.Data;

namespace VelnoZo.Services;

/// <summary>
/// Reports device usage events to the VPS.
/// Only sends records when user is logged in (Bearer token present in settings).
/// </summary>
public static class AnalyticsService
{
    /// <summary>
    /// Shared by every call so connections are reused; a request that runs past 8 seconds throws
    /// and is reported as false below.
    /// </summary>
    private static readonly HttpClient _httpClient = new HttpClient 
    { 
        Timeout = TimeSpan.FromSeconds(8) 
    };

    /// <summary>
    /// Reports a usage event. Requires user to be logged in (token present).
    /// </summary>
    public static Task<bool> ReportAsync(string eventType)
    {
        // Settings are reloaded on every call, and this overload never marks a first install.
        return ReportAsync(AppSettings.Load(), eventType, false);
    }

    /// <summary>
    /// Reports a usage event with detailed parameters.
    /// </summary>
    public static async Task<bool> ReportAsync(AppSettings settings, string eventType, bool isFirstInstall)
    {
        var session = AccountSession.TryLoad();
        // Without a session or a device id, nothing is sent and the result is false.
        if (session is null || string.IsNullOrWhiteSpace(settings.DeviceId))
            return false;

        try
        {
            // System.Text.Json writes these property names unchanged as JSON keys, so renaming one
            // changes the payload.
            var evt = new
            {
                DeviceId = settings.DeviceId,
                AppVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0.0",
                EventType = eventType,
                OsVersion = Environment.OSVersion.VersionString,
                IsFirstInstall = isFirstInstall,
                Timestamp = DateTime.UtcNow
            };

            var url = ApiBaseAddress.Resolve(settings.ApiBaseUrl) + "/api/usage/report";
            var json = JsonSerializer.Serialize(evt);

            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");

            using var response = await _httpClient.SendAsync(request);
            if (response.IsSuccessStatusCode)
                return true;
        }
        catch (Exception) { /* Ignore network/parse failures to avoid crashing user-facing app */ }

        return false;
    }
}
