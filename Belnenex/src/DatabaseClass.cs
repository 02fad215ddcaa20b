/*
 * Plain data classes hold match statistics, comparison statistics, hardware and game metrics,
 * restart options, stored JSON text, model ratings and UI events. Most have no behaviour beyond
 * constructors that set defaults. CompGameMetrics.CreateFakeData fills a metrics object with
 * random numbers and fixed lists of ToolTip entries. CompGameMetricsString then turns the numeric
 * part of such an object into display text with units.
 */
using System;
using System.Collections.Generic;

namespace Belnenex
{
    /// <summary>
    /// One match record for a single player. It has identifiers (GUID, MatchID), match settings,
    /// map and shard text, and the player's counters. Counters are long and distances or damage are
    /// double. TimeStamp is nullable, so it can be cleared after construction. GameCreation is not
    /// nullable and stays DateTime.MinValue unless it is assigned.
    /// </summary>
    public class PUBGMatchStats
    {
        public int Id { get; set; }
        public string GUID { get; set; }
        public DateTime? TimeStamp { get; set; }
        public string MatchID { get; set; }

        public DateTime GameCreation { get; set; }
        public int Duration { get; set; }
        public bool IsCustomMatch { get; set; }
        public string MatchType { get; set; }
        public string SeasonState { get; set; }
        public string GameMode { get; set; }

        public string ShardId { get; set; }
        public string MapName { get; set; }
        public string TitleId { get; set; }


        public long DBNOs { get; set; }
        public long Assists { get; set; }
        public double DamageDealt { get; set; }
        public string DeathType { get; set; }
        public long HeadshotKills { get; set; }
        public long Heals { get; set; }
        public long KillPlace { get; set; }
        public long KillStreaks { get; set; }
        public long Kills { get; set; }
        public double LongestKill { get; set; }
        public long Revives { get; set; }
        public double RideDistance { get; set; }
        public long RoadKills { get; set; }
        public double SwimDistance { get; set; }
        public long SwimKills { get; set; }
        public long TimeSurvived { get; set; }
        public long VehicleDestroys { get; set; }
        public double WalkDistance { get; set; }
        public long WeaponsAcquired { get; set; }
        public long WinPlace { get; set; }

        /// <summary>
        /// Sets TimeStamp to the local time (DateTime.Now, not UTC) at the moment the object is
        /// built. Code that copies or rebuilds records must overwrite it to keep any other time.
        /// </summary>
        public PUBGMatchStats()
        {
            TimeStamp = DateTime.Now;
        }


    }
    /// <summary>
    /// Carries the same counters as PUBGMatchStats but no match identifiers, and adds Region,
    /// DateCreated and TimeFrame. Only Region and DeathType are declared nullable. There is no
    /// constructor, so DateCreated stays DateTime.MinValue and the numbers stay zero until
    /// assigned.
    /// </summary>
    public class CompPUBGStats
    {
        public int Id { get; set; }
        public string? Region { get; set; }
        public DateTime DateCreated { get; set; }
        public int TimeFrame { get; set; }
        public int Duration { get; set; }
        public bool IsCustomMatch { get; set; }

        public long DBNOs { get; set; }
        public long Assists { get; set; }
        public double DamageDealt { get; set; }
        public string? DeathType { get; set; }
        public long HeadshotKills { get; set; }
        public long Heals { get; set; }
        public long KillPlace { get; set; }
        public long KillStreaks { get; set; }
        public long Kills { get; set; }
        public double LongestKill { get; set; }
        public long Revives { get; set; }
        public double RideDistance { get; set; }
        public long RoadKills { get; set; }
        public double SwimDistance { get; set; }
        public long SwimKills { get; set; }
        public long TimeSurvived { get; set; }
        public long VehicleDestroys { get; set; }
        public double WalkDistance { get; set; }
        public long WeaponsAcquired { get; set; }
        public long WinPlace { get; set; }
    }
    /// <summary>
    /// Uses public fields rather than properties. Numeric summary values sit beside lists of
    /// ToolTip, and each entry pairs a value with its share as text. Every list is null until
    /// CreateFakeData runs or a caller assigns it, so readers must check for null first.
    /// </summary>
    public class CompGameMetrics
    {
        /// <summary>
        /// Region is a free text label. CreateFakeData sets it to "N. America".
        /// </summary>
        public string Region;
        // this is the name of the game that the metrics are for
        public string GameName;

        public int FPS;
        public int Latency;
        public int Signal;
        public double CPU;
        public double Memory;
        public double GPU;
        /// <summary>
        /// Each entry pairs a value with its share, for example Description "Windows Home" with Pct
        /// "80%".
        /// </summary>
        public List<ToolTip> OSName;
        public List<ToolTip> OSVersion;
        public List<ToolTip> ProcessorName;
        public List<ToolTip> MaxClockSpeed;
        public List<ToolTip> NumberOfCores;
        public List<ToolTip> NumberOfThreads;
        public List<ToolTip> L2CacheSize;
        public List<ToolTip> L3CacheSize;
        public List<ToolTip> TotalPhysicalMemory;
        public List<ToolTip> MemorySpeed;
        public List<ToolTip> LANSpeed;
        public List<ToolTip> WifiGeneration;
        public List<ToolTip> DiskSize;
        public List<ToolTip> DiskSpace;
        public List<ToolTip> DiskWriteSpeed;
        public List<ToolTip> DiskReadSpeed;
        public List<ToolTip> MonitorName;
        public List<ToolTip> MonitorResolution;
        public List<ToolTip> Game;
        /// <summary>
        /// Plain ints with no unit attached. CreateFakeData sets each one to a random value in
        /// 10..99.
        /// </summary>
        public int GameTime;
        public int AllGamesTime;
        public List<ToolTip> GPUName;
        public List<ToolTip> GPUVideoMemory;
        public List<ToolTip> GPUVideoResolution;
        public List<ToolTip> GPURefreshRate;
        public List<ToolTip> AudioName;
        public List<ToolTip> AudioManufacturer;

        /// <summary>
        /// Fills every field except Signal with sample data and returns true if all of it is
        /// assigned. Each call builds new lists, so earlier contents are replaced rather than added
        /// to. If an exception is thrown, it is logged and the method returns false.
        /// </summary>
        public Boolean CreateFakeData()
        {
            // ret becomes true only after the last assignment in the try block. If a step fails
            // partway, some fields already hold new values while the rest keep their old ones.
            Boolean ret = false;

            try
            {
                // Random.Next(min, max) never returns max. FPS therefore falls in 30..199, and
                // Latency, CPU, Memory and GPU each fall in 10..99.
                Random rand = new Random();
                this.Region = "N. America";
                this.GameName = "dota2";
                this.FPS = rand.Next(30, 200);
                this.Latency = rand.Next(10, 100);
                // CPU, Memory and GPU are doubles but get whole numbers from Next. A draw of 42 is
                // stored as 42.0 and never has a fraction.
                this.CPU = rand.Next(10, 100);
                this.Memory = rand.Next(10, 100);
                this.GPU = rand.Next(10, 100);

                // Pct is text that already contains its percent sign. It has to be parsed before
                // any arithmetic, and "80%" will not parse as a plain number.
                OSName = new List<ToolTip>();
                OSName.Add(new ToolTip { Description = "Windows Home", Pct = "80%" });
                OSName.Add(new ToolTip { Description = "Windows Pro", Pct = "20%" });

                OSVersion = new List<ToolTip>();
                OSVersion.Add(new ToolTip { Description = "10.2.5.7", Pct = "80%" });
                OSVersion.Add(new ToolTip { Description = "10.3.6.1", Pct = "20%" });

                ProcessorName = new List<ToolTip>();
                ProcessorName.Add(new ToolTip { Description = "Intel 12th Gen I7", Pct = "17.1%" });
                ProcessorName.Add(new ToolTip { Description = "Intel  11th Gen I5", Pct = "14.3%" });
                ProcessorName.Add(new ToolTip { Description = "Intel 11th Gen I7", Pct = "10.4%" });
                ProcessorName.Add(new ToolTip { Description = "AMD Ryzen 7 5700G", Pct = "6.3%" });
                ProcessorName.Add(new ToolTip { Description = "Intel 10th Gen I5", Pct = "5.2%" });

                MaxClockSpeed = new List<ToolTip>();
                MaxClockSpeed.Add(new ToolTip { Description = "3.5 GHz", Pct = "14.3%" });
                MaxClockSpeed.Add(new ToolTip { Description = "2.5 GHz", Pct = "10.2%" });
                MaxClockSpeed.Add(new ToolTip { Description = "4.9 GHz", Pct = "9.3%" });
                MaxClockSpeed.Add(new ToolTip { Description = "2.0 GHz", Pct = "8.7%" });
                MaxClockSpeed.Add(new ToolTip { Description = "2.8 GHz", Pct = "7.3%" });

                NumberOfCores = new List<ToolTip>();
                NumberOfCores.Add(new ToolTip { Description = "4", Pct = "20.0%" });
                NumberOfCores.Add(new ToolTip { Description = "12", Pct = "17.3%" });
                NumberOfCores.Add(new ToolTip { Description = "8", Pct = "15.0%" });
                NumberOfCores.Add(new ToolTip { Description = "2", Pct = "10.3%" });
                NumberOfCores.Add(new ToolTip { Description = "16", Pct = "8.0%" });

                NumberOfThreads = new List<ToolTip>();
                NumberOfThreads.Add(new ToolTip { Description = "8", Pct = "20.0%" });
                NumberOfThreads.Add(new ToolTip { Description = "24", Pct = "17.3%" });
                NumberOfThreads.Add(new ToolTip { Description = "16", Pct = "15.0%" });
                // Pct values here do not share one format. Most carry a percent sign, some have a
                // space before it ("21.3 %"), and some are bare "100". Any code that parses Pct
                // has to accept all of these forms.
                NumberOfThreads.Add(new ToolTip { Description = "4", Pct = "100" });
                NumberOfThreads.Add(new ToolTip { Description = "31", Pct = "100" });

                L2CacheSize = new List<ToolTip>();
                L2CacheSize.Add(new ToolTip { Description = "2", Pct = "100" });

                L3CacheSize = new List<ToolTip>();
                L3CacheSize.Add(new ToolTip { Description = "4", Pct = "100" });

                TotalPhysicalMemory = new List<ToolTip>();
                TotalPhysicalMemory.Add(new ToolTip { Description = "8 GB", Pct = "21.3 %" });
                TotalPhysicalMemory.Add(new ToolTip { Description = "16 GB", Pct = "18.4%" });
                TotalPhysicalMemory.Add(new ToolTip { Description = "4 GB", Pct = "17.7%" });
                TotalPhysicalMemory.Add(new ToolTip { Description = "1 GB", Pct = "15.4%" });
                TotalPhysicalMemory.Add(new ToolTip { Description = "2 GB", Pct = "14.3%" });

                MemorySpeed = new List<ToolTip>();
                MemorySpeed.Add(new ToolTip { Description = "2400", Pct = "32.4%" });
                MemorySpeed.Add(new ToolTip { Description = "1200", Pct = "21.8%" });
                MemorySpeed.Add(new ToolTip { Description = "4800", Pct = "4.3%" });

                LANSpeed = new List<ToolTip>();
                LANSpeed.Add(new ToolTip { Description = "1 gb/s", Pct = "73.2 %" });
                LANSpeed.Add(new ToolTip { Description = "100 mb/s", Pct = "20.8%" });
                LANSpeed.Add(new ToolTip { Description = "2.5 gb/s", Pct = "6%" });

                WifiGeneration = new List<ToolTip>();
                WifiGeneration.Add(new ToolTip { Description = "WIFI 5", Pct = "20.3%" });
                WifiGeneration.Add(new ToolTip { Description = "WIFI 6", Pct = "10.7%" });
                WifiGeneration.Add(new ToolTip { Description = "WIFI 3", Pct = "8.3%" });
                WifiGeneration.Add(new ToolTip { Description = "WIFI 4", Pct = "7.1%" });
                WifiGeneration.Add(new ToolTip { Description = "WIFI 6E", Pct = "5.8%" });

                DiskSize = new List<ToolTip>();
                DiskSize.Add(new ToolTip { Description = "1TB", Pct = "100" });

                DiskSpace = new List<ToolTip>();
                DiskSpace.Add(new ToolTip { Description = "3 MB", Pct = "100" });

                DiskWriteSpeed = new List<ToolTip>();
                DiskWriteSpeed.Add(new ToolTip { Description = "100", Pct = "100" });

                DiskReadSpeed = new List<ToolTip>();
                DiskReadSpeed.Add(new ToolTip { Description = "100", Pct = "100" });

                MonitorName = new List<ToolTip>();
                MonitorName.Add(new ToolTip { Description = "Dell", Pct = "30.2%" });
                MonitorName.Add(new ToolTip { Description = "Visio", Pct = "21.8%" });
                MonitorName.Add(new ToolTip { Description = "Samsung", Pct = "17.3%" });
                MonitorName.Add(new ToolTip { Description = "Acer", Pct = "9.1%" });
                MonitorName.Add(new ToolTip { Description = "Panasonic", Pct = "8.2%" });

                MonitorResolution = new List<ToolTip>();
                MonitorResolution.Add(new ToolTip { Description = "1920x1080", Pct = "100" });

                // The explicit this. has no effect. Game is the same field as in the other list
                // assignments.
                this.Game = new List<ToolTip>();
                this.Game.Add(new ToolTip { Description = "Dota2", Pct = "18.3%" });
                this.Game.Add(new ToolTip { Description = "League of Legends", Pct = "14.2%" });
                this.Game.Add(new ToolTip { Description = "Rocket League", Pct = "12.2%" });
                this.Game.Add(new ToolTip { Description = "Counter Strike", Pct = "10.3%" });
                this.Game.Add(new ToolTip { Description = "Call of Duty", Pct = "8.4%" });

                // GameTime and AllGamesTime are drawn separately, so their relative sizes are
                // random from one call to the next.
                this.GameTime = rand.Next(10, 100);
                this.AllGamesTime = rand.Next(10, 100);

                GPUName = new List<ToolTip>();
                GPUName.Add(new ToolTip { Description = "Nvidia RTX 4070Ti", Pct = "12.3%" });
                GPUName.Add(new ToolTip { Description = "Nvidia RTX 1080TI", Pct = "10.5%" });
                GPUName.Add(new ToolTip { Description = "Nvidia RTX 4060TI", Pct = "9.3%" });
                GPUName.Add(new ToolTip { Description = "ATI Radeon 9600 XT", Pct = "7.2%" });
                GPUName.Add(new ToolTip { Description = "ATI Radeon HD 6770m", Pct = "6.8%" });

                GPUVideoMemory = new List<ToolTip>();
                GPUVideoMemory.Add(new ToolTip { Description = "1 GB", Pct = "18.3%" });
                GPUVideoMemory.Add(new ToolTip { Description = "2 GB", Pct = "15.2%" });
                GPUVideoMemory.Add(new ToolTip { Description = "512 MB", Pct = "14.3%" });
                GPUVideoMemory.Add(new ToolTip { Description = "4 GB", Pct = "10.2%" });
                GPUVideoMemory.Add(new ToolTip { Description = "8 GB", Pct = "9.3%" });
                // Each list is created just before its entries are added, so no entry can be added
                // to a list left over from an earlier call.
                GPUVideoResolution = new List<ToolTip>();
                GPUVideoResolution.Add(new ToolTip { Description = "1920x1080", Pct = "100" });

                GPURefreshRate = new List<ToolTip>();
                GPURefreshRate.Add(new ToolTip { Description = "60", Pct = "50.3%" });
                GPURefreshRate.Add(new ToolTip { Description = "30", Pct = "24.7%" });
                GPURefreshRate.Add(new ToolTip { Description = "120", Pct = "13.0%" });
                GPURefreshRate.Add(new ToolTip { Description = "90", Pct = "12.0%" });

                AudioName = new List<ToolTip>();
                AudioName.Add(new ToolTip { Description = "Arctis Nova 7", Pct = "12.3%" });
                AudioName.Add(new ToolTip { Description = "Dell Wireless Headset", Pct = "7.2%" });
                AudioName.Add(new ToolTip { Description = "Dell Pro Wired Headset", Pct = "6.8%" });
                AudioName.Add(new ToolTip { Description = "Realtek RT723 Speakers", Pct = "5.3%" });

                AudioManufacturer = new List<ToolTip>();
                AudioManufacturer.Add(new ToolTip { Description = "Dell", Pct = "17.3%" });
                AudioManufacturer.Add(new ToolTip { Description = "Logitech", Pct = "14.3%" });
                AudioManufacturer.Add(new ToolTip { Description = "Realtek", Pct = "10.2%" });
                AudioManufacturer.Add(new ToolTip { Description = "SteelSeries", Pct = "9.8%" });

                ret = true;
            } 
            catch (Exception ex)
            {
                // Only the exception message is logged, with null as the second argument. The
                // exception is swallowed, so callers learn of the failure only through the false
                // return value.
                Logger.Log($"CreateFakeData: {ex.Message}", null);
            }
            return ret;
        }
    }

    /// <summary>
    /// Display form of a CompGameMetrics. It holds the region, the game name and six averages as
    /// ready-made strings. Field names such as AvergaeCPU and AveragerGPU are spelled this way in
    /// the code, and any reference to them must match.
    /// </summary>
    public class CompGameMetricsString
    {
        public string Region;
        public string GameName;
        public string AverageFPS;
        public string AverageLatency;
        public string AverageSignalStrength;
        public string AvergaeCPU;
        public string AverageMemoryUsage;
        public string AveragerGPU;

        /// <summary>
        /// Copies Region and GameName unchanged and formats six numbers with "0.0". Units are added
        /// to all but FPS: FPS 45 becomes "45.0", Latency 45 becomes "45.0 ms", and CPU 42 becomes
        /// "42.0%". ToString uses the current culture, so the decimal separator may be a comma, as
        /// in "45,0". CreateFakeData never sets Signal, so on such an object it stays 0 and shows
        /// "0.0%". The ToolTip lists are not copied over. A null argument throws on the first line.
        /// </summary>
        public CompGameMetricsString(CompGameMetrics metrics)
        {
            this.Region = metrics.Region;
            this.GameName = metrics.GameName;
            this.AverageFPS = metrics.FPS.ToString("0.0");
            this.AverageLatency = metrics.Latency.ToString("0.0") + " ms";
            this.AverageSignalStrength = metrics.Signal.ToString("0.0") + "%";
            this.AvergaeCPU = metrics.CPU.ToString("0.0") + "%";
            this.AverageMemoryUsage = metrics.Memory.ToString("0.0") + "%";
            this.AveragerGPU = metrics.GPU.ToString("0.0") + "%";
        }
    }
    /// <summary>
    /// Pairs a description with its share as text. Both fields are null unless they are set in the
    /// object initializer.
    /// </summary>
    public class ToolTip
    {
        public string Description;
        public string Pct;
    }
    /// <summary>
    /// Two flags, both false unless they are set.
    /// </summary>
    public class RestartFlags
    {
        public Boolean RunAsAdmin;
        public Boolean ShowApp;
    }

    /// <summary>
    /// Holds a region label and a block of JSON text with an Id. The constructor makes all three
    /// non-null from the start.
    /// </summary>
    public class CompMetrics
    {
        public int Id { get; set; }
        public string Region { get; set; }
        public string JSONString { get; set; }

        /// <summary>
        /// "None" marks an unset Region or JSONString, so a check for empty text will not detect a
        /// fresh instance. Id starts at 0.
        /// </summary>
        public CompMetrics()
        {
            this.Id = 0;
            this.Region = "None";
            this.JSONString = "None"; 
        }
    }
    /// <summary>
    /// Records a rating of a model's answer to a query about a game. Rating is text, not a number.
    /// Id is nullable and starts as null.
    /// </summary>
    public class AIModelRating
    {
        public int? Id { get; set; }
        public string GUID { get; set; }
        public DateTime TimeStamp { get; set; }
        public string Model { get; set; }
        public string Query { get; set; }
        public string Game { get; set; }
        public string Rating { get; set; }
        /// <summary>
        /// Only GUID is set, to an empty string. TimeStamp stays DateTime.MinValue and Model,
        /// Query, Game and Rating stay null until assigned, unlike UIEventData, whose constructor
        /// stamps the current time.
        /// </summary>
        public AIModelRating() 
        {
            GUID = "";
        }
    }

    /// <summary>
    /// One UI event with its name, a record type and free text data. Id is nullable and stays null
    /// until assigned.
    /// </summary>
    public class UIEventData
    {
        public int? Id { get; set; }
        public string GUID { get; set; }
        public DateTime TimeStamp { get; set; }
        public string EventName { get; set; }
        public string RecordType { get; set; }
        public string Data { get; set; }

        /// <summary>
        /// Sets every string to empty, so none of them starts as null. TimeStamp is the local
        /// construction time from DateTime.Now.
        /// </summary>
        public UIEventData()
        {
            this.GUID = "";
            this.EventName = "";
            this.RecordType = "";
            this.Data = "";
            this.TimeStamp = DateTime.Now;
        }
    }


}
