/*
 * Collects GUI objects that can be marked as favorites or locked, tying each one to its class's
 * marker parameter and a bit number. The menu's AccessType picks the class table, FAVORITABLE or
 * LOCKABLE, that maps a class to its marker parameter id. Add builds entries from class, object id
 * and bit text. Callers then fetch an entry by its composite key, or group entries by marker
 * parameter through GetAccessInfoListByParamId.
 */
using System.Collections.Generic;

namespace Landezo.Configuration
{
    public class DeviceAccessMenu
    {
        public enum AccessType { FAV, LOCK }

        #region data
        private AccessType _accessType;
        /// <summary>
        /// Keyed by class and object id joined with an underscore, e.g. class PH and object 7 give
        /// PH_7.
        /// </summary>
        private readonly Dictionary<string, AccessInfo> _Entries = new Dictionary<string, AccessInfo>();

        /// <summary>
        /// Class name to marker parameter id for lockable classes; static and shared by every menu,
        /// and Add throws KeyNotFoundException for a class missing here.
        /// </summary>
        public static Dictionary<string, string> LOCKABLE =
            new Dictionary<string, string>
                {
                    {"FRO", "P_FRO_MARKER"},
                    {"PH", "P_PH_MARKER"},
                    {"OXY", "P_OXY_MARKER"},
                    {"CC", "P_CC_U8_8_MARKER"},
                    {"PW", "P_PW_MARKER"},
                    {"OUT", "P_OUT_U8_8_MARKER"},
                    {"PID", "P_PID_U8_8_MARKER"},
                    {"CB", "P_CB_U8_8_MARKER"},
                    {"PA081", "P_PA081_MARKER"},
                    {"FF085", "P_FF085_MARKER"},
                    {"PN095", "P_PN095_MARKER"},
                    {"ENET", "P_ENET_MARKER"},
                    {"PNET", "P_PNET_MARKER"},
                    {"UNI", "P_UNI_MARKER"},
                };

        /// <summary>
        /// Same mapping for favorites; a class can appear in one table and not the other, e.g. MS
        /// only here and CB only in LOCKABLE, so AccessType decides which classes Add accepts.
        /// </summary>
        public static Dictionary<string, string> FAVORITABLE =
            new Dictionary<string, string>
                {                    
                    {"MS", "P_MS160_HERZ"},
                    {"MSU", "P_MSU180_HERZ"},
                    {"PH035", "P_PH035_HERZ"},
                    {"OXY067", "P_OXY067_HERZ"},                    
                    {"FRO", "P_FRO_HERZ"},
                    {"PW", "P_PW_HERZ"},
                    {"LDO", "P_LDO170_HERZ"},
                    {"PH", "P_PH_HERZ"},
                    {"OXY", "P_OXY_HERZ"},
                    {"CC", "P_CC_U8_8_HERZ"},
                    {"OUT", "P_OUT_U8_8_HERZ"},
                    {"PID", "P_PID_U8_8_HERZ"},
                    {"PA081", "P_PA081_HERZ"},
                    {"FF085", "P_FF085_HERZ"},
                    {"PN095", "P_PN095_HERZ"},
                    {"ENET", "P_ENET_HERZ"},
                    {"PNET", "P_PNET_HERZ"},
                    {"UNI", "P_UNI_HERZ"},
                };
        #endregion data

        public DeviceAccessMenu(AccessType accessType)
        {
            _accessType = accessType;
        }

        /// <summary>
        /// Expects the composite key, not a bare object id; an absent key throws
        /// KeyNotFoundException.
        /// </summary>
        public AccessInfo this[string key]
        {
            get
            {
                return _Entries[key];
            }
        }

        /// <summary>
        /// Yields the composite class_objectId keys, which is the form the indexer expects.
        /// </summary>
        public IEnumerable<string> ObjectIds
        {
            get
            {
                return _Entries.Keys;
            }
        }

        public void Clear()
        {
            _Entries.Clear();
        }

        public void Add(string guiObjectId, string xClass, string xBit, string isVisibleString)
        {
            var key = xClass + "_" + guiObjectId;
           // A repeated class and object pair keeps its first entry and ignores the new values.
           if (_Entries.ContainsKey(key))
               return;

            string parameterMarkerId = "";
            if (_accessType == AccessType.FAV)
            {
                // Indexing the table throws for a class it does not list, before the bit is ever
                // parsed.
                parameterMarkerId = FAVORITABLE[xClass];
            } else if (_accessType == AccessType.LOCK)
            {
                parameterMarkerId = LOCKABLE[xClass];
            }

            uint bit = 0;
            // A bit text that is not an unsigned integer drops the entry silently: "3" stores bit
            // 3, while "-1" or "" stores nothing.
            if (uint.TryParse(xBit, out bit))
            {
                _Entries.Add(key, new AccessInfo() { ObjectId = guiObjectId, Class = xClass, ClassPmvId = parameterMarkerId, Bit = bit, IsVisibleString = isVisibleString});            
            }
        }

        public List<AccessInfo> GetAccessInfoListByParamId(string paramId)
        {
            var accessInfoList = new List<AccessInfo>();
            // Collects every entry whose class maps to the given marker parameter, that is, all
            // objects sharing one marker; the list is empty, not null, when nothing matches.
            foreach (AccessInfo accessInfo in _Entries.Values)
            {
                if (accessInfo.ClassPmvId == paramId)
                {
                    accessInfoList.Add(accessInfo);
                }
            }
            return accessInfoList;
        }
         public Dictionary<string, string>.ValueCollection ParametersIds
         {
             get
             {
                 // Marker parameter ids of this menu's table, returned as a live view of the
                 // shared static dictionary.
                 return _accessType==AccessType.FAV?FAVORITABLE.Values:LOCKABLE.Values;
             }
         }
            
    }
}
