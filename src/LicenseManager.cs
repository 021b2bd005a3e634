// Checks the licence file the user downloads into the scripts folder with the licence server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

public static class LicenseManager
{
    public enum AuthState { Unstarted, Starting, AuthorizedOnline, Refused, Failed }

    public const string LicenseFileName = "ImmersifyII.license";

    private static int _state = (int)AuthState.Unstarted;

    /// <summary>
    /// Set by the verification task and read by the tick, so it is read and written atomically.
    /// </summary>
    public static AuthState State
    {
        get => (AuthState)Volatile.Read(ref _state);
        private set => Volatile.Write(ref _state, (int)value);
    }

    public static string LastError { get; private set; }

    private static string LicensePath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, LicenseFileName);

    public static bool LicenseFileExists() => File.Exists(LicensePath);

    public static bool IsAuthorized() => State == AuthState.AuthorizedOnline;

    /// <summary>
    /// Starting until the server answers: authorized when it accepts the licence, Refused with its
    /// reason when it does not, Failed when it can't be reached.
    /// </summary>
    public static Task StartAsync()
    {
        State = AuthState.Starting;
        return Task.Run(() => Verify("/api/license/verify"));
    }

    public static Task HeartbeatAsync() => Task.Run(() => Verify("/api/license/heartbeat"));

    private static async Task Verify(string path)
    {
        try
        {
            var (success, message) = await ApiClient.Post(path, new Dictionary<string, string>
            {
                ["license"] = File.ReadAllText(LicensePath).Trim()
            }).ConfigureAwait(false);
            LastError = success ? null : message;
            State = success ? AuthState.AuthorizedOnline : AuthState.Refused;
        }
        catch (Exception ex)
        {
            LastError = ex.GetBaseException().Message;
            State = AuthState.Failed;
        }
    }
}
