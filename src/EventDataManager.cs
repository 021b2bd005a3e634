/*
 * Persists per-encounter run stamps and a running game-time clock to an XML file in the
 * application base directory. LoadEventData must run first, since the initial ImmersifyData has no
 * Metadata for SaveEventData to fill. DynamicEventManager.Process calls UpdateTimeSpentInGame on
 * each check, advancing lastGameTime by Game.GameTime deltas and saving; UpdateEventData stamps an
 * encounter with that clock, which CanEventBeTriggered later subtracts to measure elapsed time.
 */
using System;
using System.Linq;
using GTA;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

[XmlRoot("ImmersifyData")]
public class ImmersifyData
{
    [XmlElement("Metadata")]
    public Metadata Metadata { get; set; }

    [XmlElement("EventDataHashSet")]
    public HashSet<EventData> EventDataHashSet { get; set; }
}

public class Metadata
{
    [XmlElement("LastGameTime")]
    public int LastGameTime { get; set; }

    [XmlElement("LastUCUnitSpawnedAt")]
    public int LastUCUnitSpawnedAt { get; set; }
}

[XmlRoot("EventData")]
public class EventData
{
    [XmlElement("EncounterId")]
    public string EncounterId { get; set; }

    [XmlElement("LastExecutionTime")]
    public DateTime LastExecutionTime { get; set; }

    [XmlElement("GameTimeAtLastExecution")]
    public int GameTimeAtLastExecution { get; set; }

    [XmlElement("TimeSpentInGame")]
    public TimeSpan TimeSpentInGame { get; set; }
}

public static class EventDataManager
{
    private static string filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ImmersifyIIData.xml");
    public static ImmersifyData ImmersifyData = new ImmersifyData();
    private static HashSet<EventData> eventDataHashSet = new HashSet<EventData>();
    const int RolloverThreshold = int.MaxValue / 2; // reset well before the int limit so the accumulated game time never overflows
    /// <summary>
    /// Accumulated milliseconds of play across sessions, restored from the file; encounter stamps
    /// are measured against it.
    /// </summary>
    public static int lastGameTime = Game.GameTime;
    public static int lastUCUnitSpawnedAt = Game.GameTime;
    /// <summary>
    /// Game.GameTime at the last accumulation; each update adds only the difference since then.
    /// </summary>
    public static int lastTimeUpdatedAt = Game.GameTime;

    public static void SaveEventData()
    {
        ImmersifyData.Metadata.LastGameTime = lastGameTime;
        ImmersifyData.Metadata.LastUCUnitSpawnedAt = lastUCUnitSpawnedAt;
        ImmersifyData.EventDataHashSet = eventDataHashSet;

        XmlSerializer serializer = new XmlSerializer(typeof(ImmersifyData));
        using (StreamWriter writer = new StreamWriter(filePath))
        {
            serializer.Serialize(writer, ImmersifyData);
        }
    }

    public static void ClearAllEventData()
    {
        eventDataHashSet.Clear();
        lastGameTime = 0;
        SaveEventData(); // Save the changes
    }

    public static void LoadEventData()
    {
        // A missing file starts with empty records and the clock at 0.
        if (File.Exists(filePath))
        {
            using (StreamReader reader = new StreamReader(filePath))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(ImmersifyData));
                ImmersifyData = (ImmersifyData)serializer.Deserialize(reader);
                lastGameTime = ImmersifyData.Metadata.LastGameTime;
                lastUCUnitSpawnedAt = ImmersifyData.Metadata.LastUCUnitSpawnedAt;
                eventDataHashSet = ImmersifyData.EventDataHashSet;
            }
        }
        else
        {
            ImmersifyData = new ImmersifyData { Metadata = new Metadata(), EventDataHashSet = new HashSet<EventData>() };
            lastGameTime = 0;
            eventDataHashSet = new HashSet<EventData>();
        }
        // Resetting the baseline keeps time played before loading out of the restored clock.
        lastTimeUpdatedAt = Game.GameTime;
    }

    public static EventData GetEncounterData(string encounterId)
    {
        // Linear search by id; null means the encounter has no completion record.
        return eventDataHashSet.FirstOrDefault(e => e.EncounterId == encounterId);
    }

    public static void UpdateEventData(string encounterId)
    {
        var existingData = GetEncounterData(encounterId);

        if (existingData != null)
        {
            existingData.LastExecutionTime = DateTime.Now;
            // The stamp is the accumulated clock, matching what CanEventBeTriggered subtracts.
            existingData.GameTimeAtLastExecution = lastGameTime;
            existingData.TimeSpentInGame = TimeSpan.Zero;
        }
        else
        {
            var newData = new EventData
            {
                EncounterId = encounterId,
                LastExecutionTime = DateTime.Now,
                GameTimeAtLastExecution = lastGameTime,
                TimeSpentInGame = TimeSpan.Zero
            };
            
            eventDataHashSet.Add(newData);
        }

        SaveEventData(); // Save the changes
    }
    public static void UpdateTimeSpentInGame()
    {
        int gameTimeNow = Game.GameTime;
        // Example: baseline 10,000 and GameTime 15,000 add 5,000 to lastGameTime.
        var elapsed = gameTimeNow - lastTimeUpdatedAt;
        lastGameTime += elapsed;
        lastTimeUpdatedAt = gameTimeNow;

        // underflow prevention on next reload
        if (lastGameTime >= RolloverThreshold)
        {
            // Shifting each stamp down by the old clock plus 500 keeps elapsed times across the
            // reset, raising them slightly: clock 1,073,741,900 and stamp 1,073,000,000 become 0
            // and -742,400, so elapsed goes from 741,900 to 742,400.
            var originalGameTime = lastGameTime;
            lastGameTime = 0;
            foreach (EventData e in eventDataHashSet)
            {
                e.GameTimeAtLastExecution -= originalGameTime + 500;
            }
        }
        // Writes the file on every call, so once per manager check.
        SaveEventData();
    }
}
