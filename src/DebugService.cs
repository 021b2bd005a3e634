/*
 * Debug logging and an on-screen log overlay for a script running in the game. PlainLog is the
 * single sink, and NLog, Log, LogOnce, LogPedInfo and ToggleExtremeLogging all end up calling it.
 * PlainLog drops everything unless DEBUG_MODE is on, applies the include and exclude substring
 * filters, appends a line to ImmersifyII.log in the application base directory, and keeps the
 * latest ten lines in memory. DrawLogsOnScreen renders those lines, word-wrapped, over a dark
 * rectangle near the top right. All state is static and shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

public static class DebugService
{
    /// <summary>
    /// Master switch read by PlainLog and Notify; only ToggleDebugMode assigns it.
    /// </summary>
    public static bool DEBUG_MODE { get; private set; } = false;
    /// <summary>
    /// Second gate checked by Log and LogPedInfo; their output still also needs DEBUG_MODE, because
    /// both end in PlainLog.
    /// </summary>
    public static bool EXTREME_LOGGING { get; set; } = false;
    public static bool ENABLE_CALLER_LOGGING { get; set; } = false;
    /// <summary>
    /// When set, PlainLog keeps only messages containing this substring, compared case-sensitively
    /// by string.Contains.
    /// </summary>
    public static string? ONLY_FILTER { get; set; } = null;
    /// <summary>
    /// Messages containing any of these substrings are dropped by PlainLog, even when they also
    /// match ONLY_FILTER.
    /// </summary>
    private static string[] EXCEPT_FILTER = { "BodyMarker" };

    /// <summary>
    /// Holds at most the ten most recent formatted lines, newest last; written by AddLogMessage and
    /// read by DrawLogsOnScreen.
    /// </summary>
    private static List<string> logMessages = new List<string>();
    /// <summary>
    /// The file is only inspected every CHECK_INTERVAL accepted messages, so it can grow to about
    /// MAX_LOG_LINES + CHECK_INTERVAL lines before being cut back to LINES_TO_KEEP.
    /// </summary>
    private const int MAX_LOG_LINES = 20000;
    private const int LINES_TO_KEEP = 5000;
    private const int CHECK_INTERVAL = 500;
    /// <summary>
    /// Counts messages that passed the filters since the last check; it starts at zero when the
    /// class loads, so the first check comes at the 500th accepted message.
    /// </summary>
    private static int linesSinceLastCheck = 0;

    public enum DebugMode { OFF, ON }

    public static void ToggleDebugMode(DebugMode mode) => ToggleDebugMode((int)mode);

    /// <summary>
    /// -1, the default, flips the current state; any other value goes through Convert.ToBoolean, so
    /// 0 turns debug mode off and any nonzero value turns it on. The confirmation line is written
    /// only when the new state is on, because PlainLog reads DEBUG_MODE after it has been assigned.
    /// </summary>
    public static void ToggleDebugMode(int forceValue = -1)
    {
        if (forceValue != -1)
        {
            DEBUG_MODE = Convert.ToBoolean(forceValue);
        }
        else
        {
            DEBUG_MODE = !DEBUG_MODE;
        }
        PlainLog("Toggling debug mode...");

    }

    /// <summary>
    /// Same -1, zero and nonzero convention as ToggleDebugMode. The notification always shows, but
    /// the log line appears only while DEBUG_MODE is on.
    /// </summary>
    public static void ToggleExtremeLogging(int forceValue = -1)
    {
        if (forceValue != -1)
        {
            EXTREME_LOGGING = Convert.ToBoolean(forceValue);
        }
        else
        {
            EXTREME_LOGGING = !EXTREME_LOGGING;
        }
        Notification.Show($"[I-II] Extreme logging:  {(EXTREME_LOGGING ? "Enabled" : "Disabled")}");
        PlainLog("[E] Extreme logging " + (EXTREME_LOGGING ? "Enabled" : "Disabled"));
    }

    public static void Notify(string message, bool live = false)
    {
        if (!DEBUG_MODE)
        {
            return;
        }
        if (live)
        {
            // With live set, one of these ten symbols is picked at random and appended after a
            // space, e.g. "Spawned" may become "Spawned ♪".
            string[] symbols = { "★", "☆", "♡", "♥", "✓", "✔", "☑", "♪", "♫", "♬" };
            Random random = new Random();
            string randomSymbol = symbols[random.Next(symbols.Length)];
            message = $"{message} {randomSymbol}";
        }
        Notification.Show(message);
    }

    /// <summary>
    /// Forces debug mode on for one message and switches it back off only if it was off. Switching
    /// on also writes the "Toggling debug mode..." line first; switching off writes nothing because
    /// DEBUG_MODE is already false when PlainLog runs. The message must still pass the filters.
    /// </summary>
    public static void LogOnce(string message)
    {
        var wasDebugMode = DEBUG_MODE;
        ToggleDebugMode(1);
        PlainLog(message);
        if (!wasDebugMode) ToggleDebugMode(0);
    }

    /// <summary>
    /// The mode check and both filters run before anything touches the file, so filtered messages
    /// neither count toward the truncation interval nor reach the on-screen list.
    /// </summary>
    public static void PlainLog(string message, bool timestamp = true)
    {
        if (!DEBUG_MODE)
        {
            return;
        }
        if (ONLY_FILTER != null && !message.Contains(ONLY_FILTER))
        {
            return;
        }
        if (EXCEPT_FILTER != null && EXCEPT_FILTER.Any(item => message.Contains(item)))
        {
            return;
        }

        string logFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ImmersifyII.log");

        // Only check truncation periodically
        linesSinceLastCheck++;
        if (linesSinceLastCheck >= CHECK_INTERVAL)
        {
            linesSinceLastCheck = 0;
            // Truncation runs before this message is appended, so the new line always survives it.
            TruncateLogIfNeeded(logFilePath);
        }

        // The file is opened in append mode and closed again for every message, so each line is
        // flushed when the call returns and no handle is held between calls.
        using (StreamWriter sw = new StreamWriter(logFilePath, append: true))
        {
            // With timestamp set the line reads "[dd-MM-yyyy@HH:mm:ss] message" in local time;
            // RemoveTimestamp strips that bracket again for display.
            string logMessage = timestamp
                ? $"[{DateTime.Now:dd-MM-yyyy@HH:mm:ss}] {message}"
                : $"{message}";
            sw.WriteLine(logMessage);

            AddLogMessage(logMessage);
        }
    }

    /// <summary>
    /// Reads the whole file and, above MAX_LOG_LINES, rewrites it with only the last LINES_TO_KEEP
    /// lines; e.g. 20,500 lines skip the first 15,500 and keep 5,000. A missing file or any IO
    /// error leaves the file as it is.
    /// </summary>
    private static void TruncateLogIfNeeded(string path)
    {
        try
        {
            if (!File.Exists(path)) return;

            var lines = File.ReadAllLines(path);

            if (lines.Length > MAX_LOG_LINES)
            {
                var linesToKeep = lines.Skip(lines.Length - LINES_TO_KEEP).ToArray();
                File.WriteAllLines(path, linesToKeep);
            }
        }
        catch {
            // Silent fail - don't want logging to break the mod
        }
    }

    /// <summary>
    /// Prefixes the message as "|&lt;handle&gt;-&lt;model name&gt; | message"; a null ped logs
    /// nothing.
    /// </summary>
    public static void NLog(string message, Ped npc, bool timestamp = true)
    {
        if (npc == null)
            {
                return;
            }

        string logPrefix = $"|{npc.Handle}-{GetPedModelName(npc)} |";

        PlainLog($"{logPrefix} {message}", timestamp);
    }

    public static string GetPedModelName(Ped ped)
    {
        // The unchecked cast keeps the bit pattern of a negative int hash, e.g. -1 becomes
        // 4294967295, for comparison with PedHash values; a hash without a PedHash name is
        // returned as that unsigned number in decimal.
        uint model = unchecked((uint)ped.Model.Hash);

        if (Enum.IsDefined(typeof(PedHash), model))
        {
            return ((PedHash)model).ToString();
        }
        else
        {
            return model.ToString();
        }
    }

    /// <summary>
    /// Needs EXTREME_LOGGING or force, and then DEBUG_MODE inside PlainLog; force does not bypass
    /// the latter.
    /// </summary>
    public static void Log(string message, Ped? npc = null, bool timestamp = true, bool force = false)
    {
        if (!EXTREME_LOGGING && !force)
        {
            return;
        }
        if (ENABLE_CALLER_LOGGING)
        {
            var stackTrace = new System.Diagnostics.StackTrace();
            // Frame 0 is Log itself, so frame 1 is its caller, whose declaring type is appended as
            // " / TypeName".
            var method = stackTrace.GetFrame(1)?.GetMethod();
            var callingClass = method?.DeclaringType;
            if (callingClass != null)
            {
                message = $"{message} / {callingClass}";
            }
        }

        if (npc == null)
        {
            PlainLog(message, timestamp);
        }
        else
        {
            NLog(message, npc, timestamp);
        }
    }

    /// <summary>
    /// Casts a ray from the player 1000 units along their facing direction, excluding the player's
    /// own entity, and logs model, relationship group, position and heading of a ped hit by it, or
    /// logs that none is in sight.
    /// </summary>
    public static void LogPedInfo(string message = null)
    {
        if (!EXTREME_LOGGING)
        {
            return;
        }
        try
        {
            Ped player = Game.Player.Character;
            Vector3 playerPosition = player.Position;
            Vector3 forwardVector = player.ForwardVector;
            RaycastResult raycast = World.Raycast(
                playerPosition,
                playerPosition + (forwardVector * 1000f),
                IntersectFlags.Everything, // Includes peds, vehicles, and other entities
                player
            );
            // The first thing the ray hits must itself be a ped; a wall or vehicle in front of one
            // leads to the "No pedestrian" branch.
            if (raycast.DidHit && raycast.HitEntity is Ped ped)
            {
                PlainLog($"\n =================== {(message ?? "PED INFO")} ====================");
                try
                {
                    // This block is one PlainLog call, so despite its embedded newlines it takes a
                    // single entry of the ten kept on screen.
                    string pedInfo = $"Ped: {GetPedModelName(ped)}\n" +
                                    $"Relationship Group: {ped.RelationshipGroup}\n" +
                                    $"Position: {ped.Position.X}f, {ped.Position.Y}f, {ped.Position.Z}f\n" +
                                    $"Heading: {ped.Heading}f";
                    PlainLog(pedInfo, true);
                    PlainLog($"\n =================== {(message ?? "PED INFO")} END ====================");
                }
                catch (Exception ex)
                {
                    PlainLog("Error while gathering ped info: " + ex.Message);
                }
            }
            else
            {
                PlainLog("No pedestrian in sight.");
            }
        }
        catch (Exception ex)
        {
            PlainLog("Error in LogPedInfo method: " + ex.Message);
        }
    }

    private static void AddLogMessage(string message)
    {
        logMessages.Add(message);
        
        if (logMessages.Count > 10) 
        {
            logMessages.RemoveAt(0);
        }
    }

    /// <summary>
    /// Coordinates are screen fractions from 0 to 1, and draw natives show only for the frame they
    /// are called in, so this must be called every frame to keep the overlay visible.
    /// </summary>
    public static void DrawLogsOnScreen()
    {
        // Configuration
        float startX = 0.7f;
        float currentY = 0.01f;
        float scale = 0.32f;
        float lineSpacing = 0.025f;
        float maxWrapWidth = 0.25f;  // Wrap text at 25% of screen (adjust as needed)
        float paddingY = 0.02f;
        // The rectangle is centred at x 0.83 and backgroundY is passed as its width, so with 0.30
        // it spans x 0.68 to 0.98 and text starting at 0.7 sits inside it.
        float backgroundX = 0.83f;
        float backgroundY = 0.30f;
        Color backgroundColor = Color.FromArgb(200, 0, 0, 0);

        // Collect all wrapped lines first
        List<string> allWrappedLines = new List<string>();
        // ToList iterates a copy, so a message added while drawing cannot break the loop.
        foreach (string logMessage in logMessages.ToList())
        {
            string cleanMessage = RemoveTimestamp(logMessage);
            List<string> wrappedLines = WrapText(cleanMessage, maxWrapWidth, scale);
            allWrappedLines.AddRange(wrappedLines);
        }

        // Calculate background height
        float backgroundHeight = allWrappedLines.Count * lineSpacing + paddingY;
        // DRAW_RECT takes a centre point, so this puts the top edge at currentY; e.g. 4 wrapped
        // lines give height 4 × 0.025 + 0.02 = 0.12 and centre 0.01 + 0.06 = 0.07.
        float backgroundCenterY = currentY + backgroundHeight / 2;

        // Draw background
        Function.Call(Hash.DRAW_RECT, backgroundX, backgroundCenterY, backgroundY, backgroundHeight,
                    backgroundColor.R, backgroundColor.G, backgroundColor.B, backgroundColor.A);

        // Draw each line
        foreach (string line in allWrappedLines)
        {
            DrawTextLine(line, startX, currentY, scale);
            currentY += lineSpacing;
        }
    }

    /// <summary>
    /// Greedy wrap: words join the current line while its measured width stays within maxWidth, and
    /// an overflowing word starts a new line. A single word wider than maxWidth still gets its own
    /// unbroken line, and only spaces split words, so embedded newlines are not treated as breaks.
    /// </summary>
    private static List<string> WrapText(string text, float maxWidth, float scale)
    {
        List<string> lines = new List<string>();
        string[] words = text.Split(' ');
        string currentLine = "";
        
        foreach (string word in words)
        {

            // Test if adding this word would exceed the line width
            string testLine = currentLine.Length > 0 ? currentLine + " " + word : word;
            float testWidth = MeasureStringWidth(testLine, scale);
            
            if (testWidth > maxWidth)
            {
                // Current line is full, start a new one
                if (!string.IsNullOrEmpty(currentLine))
                    lines.Add(currentLine);
                currentLine = word;
            }
            else
            {
                // Add word to current line
                currentLine = testLine;
            }
        }
        
        // Add the last line if it has content
        if (!string.IsNullOrEmpty(currentLine))
            lines.Add(currentLine);
            
        return lines;
    }

    /// <summary>
    /// Uses the same font 0 and scale as DrawTextLine so the measured width matches the drawn text;
    /// the result is a fraction of screen width, comparable with maxWrapWidth.
    /// </summary>
    private static float MeasureStringWidth(string text, float scale)
    {
        // Set up text properties for measurement
        Function.Call(Hash.SET_TEXT_FONT, 0);
        Function.Call(Hash.SET_TEXT_SCALE, scale, scale);
        Function.Call(Hash.BEGIN_TEXT_COMMAND_GET_WIDTH, "STRING");
        Function.Call(Hash._ADD_TEXT_COMPONENT_STRING, text);
        
        // Get the width
        return Function.Call<float>(Hash.END_TEXT_COMMAND_GET_WIDTH, true);
    }

    /// <summary>
    /// Style natives apply to the next display command, so they must run before BEGIN/END. The wrap
    /// range 0.0 to 1.0 spans the whole screen, leaving line breaking to WrapText.
    /// </summary>
    public static void DrawTextLine(string text, float posX, float posY, float scale)
    {
        SafeNative.Call(Hash.SET_TEXT_FONT, 0);
        SafeNative.Call(Hash.SET_TEXT_SCALE, scale, scale);
        SafeNative.Call(Hash.SET_TEXT_COLOUR, 255, 255, 255, 255); 
        SafeNative.Call(Hash.SET_TEXT_WRAP, 0.0, 1.0);
        SafeNative.Call(Hash.SET_TEXT_CENTRE, false);
        SafeNative.Call(Hash.SET_TEXT_OUTLINE);
        SafeNative.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
        SafeNative.Call(Hash._ADD_TEXT_COMPONENT_STRING, text);
        SafeNative.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, posX, posY);
    }

    /// <summary>
    /// Returns everything after the first ']' trimmed, e.g. "[x] hello" becomes "hello", wherever
    /// that bracket appears; the input comes back unchanged when there is no ']' or it is the last
    /// character.
    /// </summary>
    private static string RemoveTimestamp(string logMessage)
    {
        // Find the first occurrence of the closing bracket (']')
        int closingBracketIndex = logMessage.IndexOf(']');

        if (closingBracketIndex != -1 && closingBracketIndex + 1 < logMessage.Length)
        {
            // Return the part after the closing bracket, removing leading spaces
            return logMessage.Substring(closingBracketIndex + 1).Trim();
        }

        // If no timestamp is found, return the message unchanged
        return logMessage;
    }
}
