/*
 * Stores driver login state per device as XML. LoginInfo holds a list of DeviceLoginInfo entries
 * keyed by Id, plus reboot flags shared by all devices. FromFile reads the file, and when it
 * yields no device entries it rereads the same file in the older single-device LoginInfoVer1
 * layout and turns that into one entry. Both readers log read errors and return a default object
 * instead of throwing.
 */
using System;

using GenLib.Utils;
using System.IO;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace RMSLib
{
    [Serializable]
    public class LoginInfo
    {
        private static readonly string LogSource = "LoginInfo";

        /// <summary>
        /// A public field, so XmlSerializer writes and reads every entry.
        /// </summary>
        public List<DeviceLoginInfo> DeviceInfo = new List<DeviceLoginInfo>();

        private string m_deviceId = string.Empty;
        public string DeviceId
        {
            get { return m_deviceId; }
            set
            {
                // Rejects null and empty values; the initial value is an empty string, which
                // cannot be set back once changed.
                if (string.IsNullOrEmpty(value))
                    throw new ArgumentNullException("DeviceId");

                if (m_deviceId != value)
                    m_deviceId = value;
            }
        }

        /// <summary>
        /// Until DeviceId is set this looks up the empty ID, which is the Id that a migrated entry
        /// carries.
        /// </summary>
        public DeviceLoginInfo CurrentDeviceInfo
        {
            get { return FindByDeviceId(DeviceId); }
        }

        // Globals:
        public bool AutoRebooted;
        public int AutoRebootCount;

        public bool ShouldResumeAfterReboot;

        public LoginInfo()
        {
        }

        /// <summary>
        /// Returns the first entry whose Id equals deviceId by string equality, or null if none
        /// matches.
        /// </summary>
        public DeviceLoginInfo FindByDeviceId(string deviceId)
        {
            foreach (var item in DeviceInfo)
            {
                if (deviceId == item.Id)
                    return item;
            }

            return null;
        }

        public static LoginInfo FromFile(string filename)
        {
            Log.Add(String.Format("Reading LoginInfo from\"{0}\"", filename), LogSource);

            LoginInfo info = null;

            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(LoginInfo));
                using (StreamReader reader = new StreamReader(filename))
                {
                    info = serializer.Deserialize(reader) as LoginInfo;
                }
            }
            catch (Exception e)
            {
                Log.Add(String.Format("Error when reading \"{0}\": {1}", filename, e.Message),
                    LogSource);
            }

            // Any read or parse failure leaves an empty object instead of null, so callers always
            // get an instance.
            if (info == null)
                info = new LoginInfo();

            // Files in the older layout have no DeviceInfo elements, so they parse with an empty
            // list and take this branch.
            if (info.DeviceInfo == null || info.DeviceInfo.Count == 0)
            {
                Log.Add("Try falling back.", LogSource);
                // LoginInfoVer1.FromFile never returns null, so an entry with default values is
                // added even when the file is missing or unreadable.
                var oldInfo = LoginInfoVer1.FromFile(filename);
                if (oldInfo != null)
                {
                    info.AutoRebooted = oldInfo.AutoRebooted;
                    info.AutoRebootCount = oldInfo.AutoRebootCount;

                    // The converted entry keeps the default empty Id.
                    info.DeviceInfo.Add(new DeviceLoginInfo(oldInfo));
                }
            }

            return info;
        }
    }

    [Serializable]
    public class DeviceLoginInfo
    {
        [XmlAttribute("id")]
        public string Id = string.Empty;

        public string DriverId;
        public string TruckNo;
        public string Odometer;
        public string Hourmeter;
        public string PinNumber;
        public bool RememberPin;
        public string RunDate;
        public bool MaintPerformed;

        public DeviceLoginInfo()
        {
        }

        public DeviceLoginInfo(LoginInfoVer1 infoVer1) : this()
        {
            DriverId = infoVer1.DriverId;
            TruckNo = infoVer1.TruckNo;
            Odometer = infoVer1.Odometer;
            // The older layout has no hour meter, so it starts empty.
            Hourmeter = "";
            PinNumber = infoVer1.PinNumber;
            RememberPin = infoVer1.RememberPin;
            RunDate = infoVer1.RunDate;
            MaintPerformed = infoVer1.MaintPerformed;
        }
    }

    /// <summary>
    /// Uses the same root element name as LoginInfo, so it can parse files written in the older
    /// layout.
    /// </summary>
    [XmlRoot("LoginInfo")]
    [Serializable]
    public class LoginInfoVer1
    {
        private static readonly string LogSource = "LoginInfoVer1";

        public string DriverId;
        public string TruckNo;
        public string Odometer;
        public string PinNumber;
        public bool RememberPin;
        public string RunDate;
        public bool MaintPerformed;

        public bool AutoRebooted;
        public int AutoRebootCount;

        public static LoginInfoVer1 FromFile(string filename)
        {
            Log.Add(String.Format("Reading LoginInfo from\"{0}\"", filename), LogSource);

            LoginInfoVer1 info = null;

            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(LoginInfoVer1));
                using (StreamReader reader = new StreamReader(filename))
                {
                    info = serializer.Deserialize(reader) as LoginInfoVer1;
                }
            }
            catch (Exception e)
            {
                Log.Add(String.Format("Error when reading \"{0}\": {1}", filename, e.Message),
                    LogSource);
            }

            if (info == null)
                info = new LoginInfoVer1();

            return info;
        }

        public LoginInfoVer1()
        {
        }
    }
}
