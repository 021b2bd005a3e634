/// <summary>
/// Holds an account email and a server URL, which has a default.
/// </summary>
public class AuthSettings
{
    public string Email { get; set; }
    public string ServerUrl { get; set; } = "https://mods.example";
}
