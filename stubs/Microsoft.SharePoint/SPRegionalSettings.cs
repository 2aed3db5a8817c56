// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// A web's regional settings: locale, time zone, 24-hour clock. The farm's installed languages are
    /// English (1033) and the server's current culture; its time zones are the ones .NET knows.
    /// </summary>
    public partial class SPRegionalSettings
    {
        private readonly SPWeb m_web;
        private SPTimeZone m_timeZone;
        private bool m_time24;
        private uint m_localeId;

        internal SPRegionalSettings(SPWeb web)
        {
            m_web = web;
            m_localeId = (uint)web.Locale.LCID;
            m_timeZone = SPTimeZoneCollection.Global.FindById(TimeZoneInfo.Local.Id) ?? SPTimeZoneCollection.Global[0];
        }

        /// <summary>
        /// bGlobal is ignored. SharePoint gives the farm's global settings when it is true, while
        /// this stub always builds the web's settings.
        /// </summary>
        public SPRegionalSettings(SPWeb web, bool bGlobal)
            : this(web)
        {
        }

        /// <summary>
        /// Always English (1033) in this stub, whereas SharePoint reports the language the server
        /// was installed in.
        /// </summary>
        public static SPLanguage GlobalServerLanguage
        {
            get { return new SPLanguage(1033); }
        }

        public static SPLanguageCollection GlobalInstalledLanguages
        {
            get { return SPLanguageSettings.GetGlobalInstalledLanguages(15); }
        }

        public static SPTimeZoneCollection GlobalTimeZones
        {
            get { return SPTimeZoneCollection.Global; }
        }

        public SPTimeZoneCollection TimeZones
        {
            get { return SPTimeZoneCollection.Global; }
        }

        /// <summary>
        /// The web's time zone; setting its ID (on the returned object) picks another zone.
        /// </summary>
        public SPTimeZone TimeZone
        {
            get { return m_timeZone; }
        }

        public bool Time24
        {
            get { return m_time24; }
            set { m_time24 = value; }
        }

        public uint LocaleId
        {
            get { return m_localeId; }
            set
            {
                m_localeId = value;
                m_web.Locale = CultureInfo.GetCultureInfo((int)value);
            }
        }

        public short FirstDayOfWeek { get; set; }

        public short CalendarType { get; set; }

        /// <summary>
        /// An empty body: nothing is saved, and changes live only in this object and its web, where
        /// SharePoint writes them to the content database.
        /// </summary>
        public void Update()
        {
        }
    }

    /// <summary>
    /// A time zone. Setting ID changes it to the zone with that id (as a web's TimeZone.ID = n does).
    /// </summary>
    public partial class SPTimeZone
    {
        private ushort m_id;
        private string m_description;
        private TimeZoneInfo m_info;

        internal SPTimeZone(ushort id, TimeZoneInfo info)
        {
            m_id = id;
            m_info = info;
            m_description = info.DisplayName;
        }

        public ushort ID
        {
            get { return m_id; }
            set
            {
                SPTimeZone zone = SPTimeZoneCollection.Global.FindById(value);
                if (zone == null)
                {
                    throw new ArgumentException("Value does not fall within the expected range.");
                }
                m_id = zone.m_id;
                m_info = zone.m_info;
                m_description = zone.m_description;
            }
        }

        public string Description
        {
            get { return m_description; }
        }

        public DateTime UTCToLocalTime(DateTime date)
        {
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(date, DateTimeKind.Utc), m_info);
        }

        public DateTime LocalTimeToUTC(DateTime date)
        {
            return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(date, DateTimeKind.Unspecified), m_info);
        }
    }

    /// <summary>
    /// The time zones: .NET's system time zones, numbered from 1 in their order.
    /// </summary>
    public partial class SPTimeZoneCollection : IEnumerable
    {
        private static SPTimeZoneCollection s_global;
        private readonly List<SPTimeZone> m_zones = new List<SPTimeZone>();
        private readonly List<string> m_systemIds = new List<string>();

        internal static SPTimeZoneCollection Global
        {
            get
            {
                if (s_global == null)
                {
                    SPTimeZoneCollection zones = new SPTimeZoneCollection();
                    // SharePoint numbers its time zones with fixed ids of its own. These ids
                    // follow the order in which .NET lists the zones, so an id taken from
                    // SharePoint may name another zone here.
                    ushort id = 1;
                    foreach (TimeZoneInfo info in TimeZoneInfo.GetSystemTimeZones())
                    {
                        zones.m_zones.Add(new SPTimeZone(id++, info));
                        zones.m_systemIds.Add(info.Id);
                    }
                    if (zones.m_zones.Count == 0)
                    {
                        zones.m_zones.Add(new SPTimeZone(1, TimeZoneInfo.Utc));
                        zones.m_systemIds.Add(TimeZoneInfo.Utc.Id);
                    }
                    s_global = zones;
                }
                return s_global;
            }
        }

        public int Count
        {
            get { return m_zones.Count; }
        }

        public SPTimeZone this[int index]
        {
            get { return m_zones[index]; }
        }

        internal SPTimeZone FindById(ushort id)
        {
            return m_zones.Find(delegate(SPTimeZone z) { return z.ID == id; });
        }

        internal SPTimeZone FindById(string systemId)
        {
            int index = m_systemIds.IndexOf(systemId);
            return index < 0 ? null : new SPTimeZone(m_zones[index].ID, TimeZoneInfo.FindSystemTimeZoneById(systemId));
        }

        public IEnumerator GetEnumerator()
        {
            return m_zones.GetEnumerator();
        }
    }

    /// <summary>
    /// An installed language.
    /// </summary>
    public partial class SPLanguage
    {
        private readonly int m_lcid;

        internal SPLanguage(int lcid)
        {
            m_lcid = lcid;
        }

        public int LCID
        {
            get { return m_lcid; }
        }

        public string DisplayName
        {
            get { return CultureInfo.GetCultureInfo(m_lcid).DisplayName; }
        }

        public string Name
        {
            get { return CultureInfo.GetCultureInfo(m_lcid).Name; }
        }
    }

    /// <summary>
    /// A list of languages.
    /// </summary>
    public partial class SPLanguageCollection : IEnumerable<SPLanguage>
    {
        private readonly List<SPLanguage> m_languages = new List<SPLanguage>();

        internal void Add(SPLanguage language)
        {
            m_languages.Add(language);
        }

        public int Count
        {
            get { return m_languages.Count; }
        }

        public SPLanguage this[int index]
        {
            get { return m_languages[index]; }
        }

        public IEnumerator<SPLanguage> GetEnumerator()
        {
            return m_languages.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// The farm's language packs: English (1033) and the server's current culture when it differs.
    /// </summary>
    public static partial class SPLanguageSettings
    {
        /// <summary>
        /// compatibilityLevel is ignored, while SharePoint returns only the language packs
        /// installed for that level.
        /// </summary>
        public static SPLanguageCollection GetGlobalInstalledLanguages(int compatibilityLevel)
        {
            SPLanguageCollection languages = new SPLanguageCollection();
            languages.Add(new SPLanguage(1033));
            int server = CultureInfo.InstalledUICulture.LCID;
            if (server != 1033 && server != CultureInfo.InvariantCulture.LCID)
            {
                languages.Add(new SPLanguage(server));
            }
            return languages;
        }
    }
}
