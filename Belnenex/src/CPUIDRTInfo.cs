/*
 * Reads hardware sensor readings through the CPUID SDK and turns them into one ordered list of
 * NLSensorData records with display strings. The constructor initialises the SDK into the static
 * pSDK field. Each GetInfo call then refreshes the SDK, walks every device and every sensor
 * category in its local table, and passes each accepted reading to AddSensorData, which fills the
 * per-instance hardwareList. CalculateAverages sorts that list and inserts a summary row before
 * each run of two or more readings that share a group and type. The Translate helpers map device
 * classes to group names and format floats with unit suffixes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;


namespace Belnenex
{
    /// <summary>
    /// One sensor reading from GetInfo, or a summary row built by CalculateAverages; Value and Max
    /// hold display strings, while CurValue and MaxValue hold the raw floats.
    /// </summary>
    class NLSensorData
    {
        // Average: Indicates if the value is an Average of others
        public bool GroupAvg { get; set; }

        // Average: This is the topic for monitoring these variables
        public string Topic { get; set; }

        // Type of sensor  Temp(°C),   etc
        public string Type { get; set; }

        // Name of the sensor
        public string Name { get; set; }

        // Value of the sensor
        public string Value { get; set; }

        // Current value
        public float CurValue { get; set; }

        // Max Value
        public float MaxValue { get; set; }

        // Max value of this type of sensor
        public string Max { get; set; }

        // Hardware group for this sensor
        public string Group { get; set; }

        /// <summary>
        /// Strings start as "" rather than null, so fields that are never assigned reach the
        /// Contains calls and comparisons in CalculateAverages as empty text.
        /// </summary>
        public NLSensorData()
        {
            GroupAvg = false;
            Topic = "";
            Type = "";
            Name = "";
            Value = "";
            CurValue = 0;
            MaxValue = 0;
            Max = "";
            Group = "";
        }
    }

    /// <summary>
    /// The SDK handle is static and shared by all instances, so constructing a second CPUIDRTInfo
    /// replaces it. hardwareList belongs to each instance and is cleared at the start of every
    /// GetInfo.
    /// </summary>
    class CPUIDRTInfo
    {
        public static CPUIDSDK pSDK = null;
        private List<NLSensorData> hardwareList = new();
        /// <summary>
        /// Because this flag is static, the device log line in GetInfo is written once per process,
        /// for the first device with a non-null name, not once per instance.
        /// </summary>
        private static bool bFirstTime = true;

        public CPUIDRTInfo()
        {
            InitComputer();
        }
        /// <summary>
        /// Creates the SDK object and opens it with Init2. When Init2 leaves a non-zero code in
        /// ierr, a readable message is logged; eevld refines code 1 and is appended to code 2. The
        /// constructor discards the bool result, and GetInfo tests only that pSDK is non-null.
        /// </summary>
        private bool InitComputer()
        {
            bool bInitOK = false;
            int ierr=0, eevld=0;

            pSDK = new CPUIDSDK();

            if(pSDK != null)
            {
                pSDK.CreateInstance();
                bInitOK = pSDK.Init2(0x7FFFFFFF, ref ierr, ref eevld);

                if(ierr != 0)
                {
                    String errmsg;

                    // Unlisted codes are logged in hex, e.g. ierr 16 gives "Error code 0x10". A
                    // negative ierr also lands in default, because the cast turns it into a large
                    // unsigned value.
                    switch ((uint)ierr)
                    {
                        case 1:
                            switch(eevld)
                            {
                                case 1:
                                    errmsg = "You are running a trial version of the DLL SDK. In order to make it work, please run CPU-Z at the same time.";
                                    break;
                                case 2:
                                    errmsg = "Evaluation version has expired.";
                                    break;
                                default:
                                    errmsg = "Eval version error " + eevld;
                                    break;
                            }
                            break;

                        case 2:
                            errmsg = "Driver error " + eevld;
                            break;

                        case 4:
                            errmsg = "Virtual machine detected.";
                            break;

                        case 8:
                            errmsg = "SDK mutex locked.";
                            break;

                        default:
                            errmsg = "Error code 0x" + ierr.ToString("X");
                            break;
                    }
                    Logger.Log(" CPUID SDK Error: " + errmsg);
                }
            }
            return bInitOK;
        }

        /// <summary>
        /// Upper-cases the name and tests substrings in a fixed order, so the first match decides
        /// the group. For example, "AMD Radeon Graphics" hits GRAPHICS and becomes "GPU" before the
        /// AMD test is reached, and "Samsung SSD 980" becomes "HDD". A name with no match is logged
        /// and gives "Other". A null name throws inside the try, is logged, and "Generic" is
        /// returned. Here it only feeds the first-device log line in GetInfo.
        /// </summary>
        private string TranslateSensorGroup(string SearchName)
        {
            string lNewTopic = "Generic";
            try
            {
                string lSearchName = SearchName.ToUpper();

                if (lSearchName.Contains("GPU"))
                {
                    lNewTopic = "GPU";
                }
                else if (lSearchName.Contains("NVIDIA"))
                {
                    lNewTopic = "GPU";
                }
                else if (lSearchName.Contains("ATI"))
                {
                    lNewTopic = "GPU";
                }
                else if (lSearchName.Contains("GRAPHICS"))
                {
                    lNewTopic = "GPU";
                }
                else if (lSearchName.Contains("RAM"))
                {
                    lNewTopic = "RAM";
                }
                else if (lSearchName.Contains("HDD"))
                {
                    lNewTopic = "HDD";
                }
                else if (lSearchName.Contains("SSD"))
                {
                    lNewTopic = "HDD";
                }
                else if (lSearchName.Contains("NVME"))
                {
                    lNewTopic = "HDD";
                }
                else if (lSearchName.Contains("STORAGE"))
                {
                    lNewTopic = "HDD";
                }
                else if (lSearchName.Contains("RAID"))
                {
                    lNewTopic = "HDD";
                }
                else if (lSearchName.Contains("DISK"))
                {
                    lNewTopic = "HDD";
                }
                else if (lSearchName.Contains("MEMORY"))
                {
                    lNewTopic = "RAM";
                }
                else if (lSearchName.Contains("CPU"))
                {
                    lNewTopic = "CPU";
                }
                else if (lSearchName.Contains("AMD"))
                {
                    lNewTopic = "CPU";
                }
                else if (lSearchName.Contains("RYZEN"))
                {
                    lNewTopic = "CPU";
                }
                else if (lSearchName.Contains("CORE"))
                {
                    lNewTopic = "CPU";
                }
                else if (lSearchName.Contains("MAINBOARD"))
                {
                    lNewTopic = "Mainboard";
                }
                else if (lSearchName.Contains("ASUSTEK"))
                {
                    lNewTopic = "Mainboard";
                }
                else if (lSearchName.Contains("DELL"))
                {
                    lNewTopic = "Mainboard";
                }
                else if (lSearchName.Contains("FAN"))
                {
                    lNewTopic = "Fan";
                }
                else
                {
                    Logger.Log("Unknown hardware type: " + SearchName);
                    lNewTopic = "Other";
                }
            }
            catch(Exception e)
            {
                Logger.Log(e.Message);
            }

            return(lNewTopic);
        }

        /// <summary>
        /// Gives the Group stored on each reading, which is also the primary sort key in
        /// CalculateAverages: 4 gives "CPU", 16 "HDD", 32 "GPU", 1024 "Mainboard" and 2048 "RAM".
        /// Every other value, listed or not, gives "Network/Other".
        /// </summary>
        private string TranslateSensorGroup(UInt32 devclass)
        {
            string lNewTopic = "Generic";

            try
            {
                switch (devclass)
                {
                    case 1:
                    case 2:
                    case 8:
                        lNewTopic = "Network/Other";
                        break;

                    case 4:
                        lNewTopic = "CPU";
                        break;

                    case 16:
                        lNewTopic = "HDD";
                        break;

                    case 32:
                        lNewTopic = "GPU";
                        break;

                    case 64:
                        lNewTopic = "Network/Other";
                        break;

                    case 128:
                        lNewTopic = "Network/Other";
                        break;

                    case 512:
                        lNewTopic = "Network/Other";
                        break;

                    case 1024:
                        lNewTopic = "Mainboard";
                        break;

                    case 2048:
                        lNewTopic = "RAM";
                        break;

                    case 4096:
                        lNewTopic = "Network/Other";
                        break;

                    default:
                        lNewTopic = "Network/Other";
                        break;
                }
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            return (lNewTopic);
        }

        /// <summary>
        /// This and TranslateSensorTopic return their input unchanged, so AddSensorData sets Topic
        /// and Type to the same category label. That keeps the summaries, which are keyed by Group
        /// and Type, in the order of the Group+Topic runs walked by CalculateAverages' second pass.
        /// </summary>
        private string TranslateSensorType(string SearchName)
        {
            return(SearchName);
        }

        private string TranslateSensorTopic(string SearchName)
        {
            return (SearchName);
        }

        /// <summary>
        /// Name joins the device and sensor names with a space. Value and Max are formatted from
        /// the category label unless svalue supplies Value, and note that Max is formatted from
        /// fMaxValue. A failure is logged and that record is skipped. Returns the list size after
        /// the attempt, which GetInfo ignores.
        /// </summary>
        private int AddSensorData(string topic, string devicename, string sensorname, float fValue, float fMaxValue, UInt32 devclass, string svalue=null)
        {
            try
            {
                NLSensorData sensorData = new NLSensorData();

                sensorData.Topic = TranslateSensorTopic(topic);
                sensorData.Type = TranslateSensorType(topic);
                sensorData.Name = devicename + " " + sensorname;
                if(svalue == null)
                {
                    sensorData.Value = TranslateSensorValue(topic, fValue, sensorname);
                }
                else
                {
                    sensorData.Value = svalue;
                }
                sensorData.Max = TranslateSensorValue(topic, fMaxValue, sensorname);
                sensorData.CurValue = fValue;
                sensorData.MaxValue = fMaxValue;
                sensorData.Group = TranslateSensorGroup(devclass);

                hardwareList.Add(sensorData);
            }
            catch(Exception er)
            {
                Logger.Log("AddSensorData: "+er.Message);
            }
            return(hardwareList.Count); // Items count
        }

        /// <summary>
        /// Returns null when there is no SDK object. Otherwise, for each named device, every
        /// category code in lsType is queried for its sensor count. A sensor is added only when
        /// GetSensorInfos succeeds and its current value is above -CPUIDSDK.MAX_FLOAT, e.g. a
        /// category 0x2000 reading of 45.27 becomes "45.3 °C". The result is the new list from
        /// CalculateAverages, not hardwareList itself.
        /// </summary>
        public List<NLSensorData>? GetInfo()
        {
            if (pSDK != null)
            {
                int lIndex, sCount;
                int dCount;
                String lSensorName="", DeviceName="";
                int dCounter;
                int sCounter;
                float maxValue, minValue, curValue;
                int sensorId;
                int rawValue;
                Int32 cat;
                // The labels here become Topic and Type and are the keys TranslateSensorValue
                // switches on. Labels with no case there, such as "Fan PWM" or "Counter", are
                // formatted without a unit.
                Dictionary<Int32, String> lsType = new()
                {
                    { 0x1000, "Voltage" },
                    { 0x2000, "Temp(°C)" },
                    { 0x3000, "Fan Speed" },
                    { 0xF000, "Clock Speed" },
                    { 0xE000, "Load" },
                    { 0x5000, "Power Usage" },
                    { 0x4000, "Current" },
                    { 0x6000, "Fan PWM" },
                    { 0xA000, "Capacity" },
                    { 0xC000, "Level" },
                    { 0xD000, "Counter" },

                    { 0x10000, "Bandwidth" },
                };

                rawValue = 0;
                minValue = 0.0f;
                maxValue = 0.0f;
                curValue = 0.0f;
                sensorId = 0;
                pSDK.RefreshInformation();

                hardwareList.Clear();
                dCount = pSDK.GetNumberOfDevices();

                for (dCounter = 0; dCounter < dCount; dCounter++)
                {
                    DeviceName = pSDK.GetDeviceName(dCounter);
                    if (DeviceName != null)
                    {
                        if(bFirstTime)
                        {
                            bFirstTime = false;
                            Logger.Log("Device: " + DeviceName + " Index: " + dCounter + " Group = " + TranslateSensorGroup(DeviceName));
                        }

                        foreach (KeyValuePair<Int32, String> lKeyPair in lsType)
                        {
                            cat = lKeyPair.Key;
                            string lSensorType = lKeyPair.Value;

                            sCount = pSDK.GetNumberOfSensors(dCounter, cat);

                            for (sCounter = 0; sCounter < sCount; sCounter++)
                            {
                                lSensorName = "";
                                if (lSensorName != null)
                                {
                                    if(pSDK.GetSensorInfos(dCounter, sCounter, cat, ref sensorId, ref lSensorName, ref rawValue, ref curValue, ref minValue, ref maxValue))
                                    {
                                        if (curValue > -CPUIDSDK.MAX_FLOAT)
                                        {
                                            uint devclass = (uint)pSDK.GetDeviceClass(dCounter);

                                            if (lSensorName != null)
                                            {
                                                AddSensorData(lSensorType, DeviceName, lSensorName, curValue, maxValue, devclass);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                return(CalculateAverages(hardwareList));
            }
            return null;
        }

        /// <summary>
        /// The sort orders by Group, Topic, Type, the first five characters of Name, Name length,
        /// and then Name, so "Ryzen Core 2" comes before "Ryzen Core 10". The first pass builds one
        /// summary per Group-and-Type key. The second pass copies the readings and inserts the
        /// marked summaries. Any exception is logged, and whatever avgList holds at that point is
        /// returned.
        /// </summary>
        private List<NLSensorData> CalculateAverages(List<NLSensorData> sensorDataList)
        {
            string groupNameH = "";
            int averagecounter = 0;
            float averagetotal = 0;
            List<NLSensorData> avgList = new();
            List<NLSensorData> groupAvgSensorDataList = new();

            try
            {
                sensorDataList = sensorDataList.OrderBy(s => s.Group).ThenBy(s => s.Topic).ThenBy(s => s.Type).ThenBy(s => s.Name?.Substring(0, Math.Min(5, s.Name.Length))).ThenBy(s => s.Name.Length).ThenBy(s => s.Name).ToList();

                int size = sensorDataList.Count;
                for (int i = 0; i < size; ++i)
                {
                    NLSensorData sensorData = sensorDataList[i];

                    // Readings named with "Total" or "Bus Speed" get no summary but are still
                    // copied by the second pass. A Group+Topic run made only of such readings
                    // matches no summary and takes the logged branch.
                    if (!sensorData.Name.Contains("Total") && !sensorData.Name.Contains("Bus Speed"))
                    {
                        averagecounter++;
                        averagetotal += sensorData.CurValue;

                        if (sensorData.Type == "SmallData")
                        {
                            sensorData.Type = "Memory";
                        }

                        // A summary is found by its Name, which is Group, a space and Type, e.g.
                        // "CPU Temp(°C)".
                        int ng = groupAvgSensorDataList.FindIndex(x => x.Name == (sensorData.Group + " " + sensorData.Type));

                        // not found
                        if (ng == -1)
                        {
                            // This is the first reading for the key. The summary copies the
                            // reading's Value into both Value and Max, except for Memory, GPU Load
                            // and Data, which start as " ". groupNameH stays "", so every summary
                            // has an empty Type.
                            NLSensorData avgsd = new NLSensorData();

                            avgsd.Topic = sensorData.Topic;
                            avgsd.Type = groupNameH;
                            avgsd.Name = sensorData.Group + " " + sensorData.Type;

                            if ((sensorData.Type == "Memory") ||
                                ((sensorData.Type == "Load") && (sensorData.Group == "GPU")) ||
                                sensorData.Type == "Data")
                            {
                                avgsd.Value = " ";
                                avgsd.Max = " ";
                            }
                            else
                            {
                                avgsd.Value = sensorData.Value;
                                avgsd.Max = sensorData.Value;
                            }

                            avgsd.MaxValue = sensorData.MaxValue;

                            avgsd.Group = sensorData.Group;
                            avgsd.GroupAvg = false;
                            groupAvgSensorDataList.Add(avgsd);

                            averagecounter = 1;
                            averagetotal = sensorData.CurValue;
                        }
                        else
                        {
                            // A repeated key marks the summary for output and blanks its strings.
                            // For example, CPU temperatures "45.3 °C" and "50.0 °C" leave "CPU
                            // Temp(°C)" with GroupAvg true and Value " ".
                            groupAvgSensorDataList[ng].GroupAvg = true;
                            if (groupAvgSensorDataList[ng].Value != " ")
                            {
                                groupAvgSensorDataList[ng].Value = " ";
                                groupAvgSensorDataList[ng].Max = " ";
                            }
                        }
                    }
                }

                // ngi points at the next summary to place, and lFindTopic holds its Group+Topic.
                // If there are no summaries (an empty input, or only Total and Bus Speed
                // readings), indexing entry 0 throws and the catch returns an empty list.
                // groupName starts as "", so the first reading always counts as a run change.
                int ngi = 0;
                string groupName = "";
                string lFindTopic = groupAvgSensorDataList[ngi].Group + groupAvgSensorDataList[ngi].Topic;
                for (int j=0; j<size; ++j)
                {
                    if (groupName == sensorDataList[j].Group + sensorDataList[j].Topic)
                    {
                        avgList.Add(sensorDataList[j]);
                    }
                    else
                    {
                        groupName = sensorDataList[j].Group + sensorDataList[j].Topic;
                        // At a run change that matches the pending summary, the summary is added
                        // before the reading only if GroupAvg is set. ngi advances either way, and
                        // lFindTopic becomes "" after the last summary. Two CPU temperatures
                        // therefore give "CPU Temp(°C)" followed by both readings.
                        if (groupName == lFindTopic)
                        {
                            if (groupAvgSensorDataList[ngi].GroupAvg == true)
                            {
                                avgList.Add(groupAvgSensorDataList[ngi]);
                            }
                            ngi++;
                            lFindTopic = ngi < groupAvgSensorDataList.Count
                                ? groupAvgSensorDataList[ngi].Group + groupAvgSensorDataList[ngi].Topic
                                : "";
                            avgList.Add(sensorDataList[j]);
                        }
                        else
                        {
                            avgList.Add(sensorDataList[j]);
                            Logger.Log("Should not get here: " + groupName + " " + lFindTopic);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log("Calculate averages: " + e.Message);
            }
            return avgList;
        }

        /// <summary>
        /// Names containing "Shared Memory" or "Dedicated Memory" return whole megabytes before the
        /// switch, e.g. 2048.4 gives "2048 MB". Most types use one decimal and a unit, e.g. Voltage
        /// 1.234 gives "1.2 V". Fan Speed uses "00", so 7 gives "07 RPM" and 1234.6 gives "1235
        /// RPM". Unknown labels get one decimal and no unit. Output follows the current culture's
        /// decimal separator. A null sensorname throws before the try.
        /// </summary>
        private string TranslateSensorValue(string sensortype, float value, string sensorname=" ")
        {
            if(sensorname.Contains("Shared Memory") || sensorname.Contains("Dedicated Memory"))
            {
                return(value.ToString("0") + " MB");
            }

            string retval = "";
            try
            {
                switch(sensortype)
                {
                    case "Temp(°C)":
                        retval = value.ToString("0.0") + " °C";
                        break;

                    case "Load":
                        retval = value.ToString("0.0") + " %";
                        break;

                    case "Clock Speed":
                        retval = value.ToString("0.0") + " mhz";
                        break;

                    case "Power Usage":
                        retval = value.ToString("0.0") + " W";
                        break;

                    case "Voltage":
                        retval = value.ToString("0.0") + " V";
                        break;

                    case "Throughput":
                        retval = value.ToString("0.0") + " MB/s";
                        break;

                    case "Bandwidth":
                        retval = value.ToString("0.0") + " MB/s";
                        break;

                    case "Control":
                        retval = value.ToString("0.0") + " °C";
                        break;

                    case "Level":
                        retval = value.ToString("0.0") + " %";
                        break;

                    case "Factor":
                        retval = value.ToString("0.0") + " %";
                        break;

                    case "Fan Speed":
                        retval = value.ToString("00") + " RPM";
                        break;

                    case "Capacity":
                        retval = value.ToString("0") + " mWh";
                        break;

                    case "Current":
                        retval = value.ToString("0.0") + " A";
                        break;

                    default:
                        retval = value.ToString("0.0");
                        break;
                }
            }
            catch(Exception e)
            {
                Logger.Log("Translate sensor value: " + e.Message);
            }
            return retval;
        }
    }
}
