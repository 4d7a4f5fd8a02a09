using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using Landezo.Models;

namespace Landezo.Configuration
{
    /// <summary>
    /// One device member (module, sensor, channel) with its parameters keyed by ObjectId. Building
    /// a Member registers nothing; DeviceParameters.AddMember enters it into the device.
    /// </summary>
    public class Member
    {
        private readonly Dictionary<string, Parameter> _Parameters = new Dictionary<string, Parameter>();
        private readonly List<int> _Children = new List<int>();

        public int InstanceId { get; set; }
        public uint NodeAddress { get; set; }
        public DeviceMemberInfo MemberInfo { get; set; }
        public string SerialNumber { get; set; }
        public string Version { get; set; }
        public string HardwareVersion { get; set; }

        /// <summary>
        /// Enumerations of the member's PMV class; null for a member without PmvClassId.
        /// </summary>
        public MemberEnumerations MemberEnumerations { get; set; }

        /// <summary>
        /// PMV definitions of the member's class by ParameterId, filled by DeviceParameters.AddPmvClass.
        /// </summary>
        public Dictionary<string, PmvParameter> PmvParam { get; } = new Dictionary<string, PmvParameter>();

        /// <summary>
        /// Id of the favourite marker parameter set by AddDeviceAccessParameters.
        /// </summary>
        public string FavoriteParameterId { get; set; }

        /// <summary>
        /// Favourite menu entries whose class maps to this member's marker parameter.
        /// </summary>
        public List<AccessInfo> AccessInfoList
        {
            get { return DeviceModel.Instance.DeviceParameters.DeviceAccessFav.GetAccessInfoListByParamId(FavoriteParameterId); }
        }

        /// <summary>
        /// Condition results ("Condition_..." keys) that the bindings and the compiled conditions share.
        /// </summary>
        public ExpandoObject Conditions { get; } = new ExpandoObject();

        /// <summary>
        /// Instance of the compiled ConditionClass (see ConditionHelper.Instantiate).
        /// </summary>
        public object ConditionsInstance { get; set; }

        public void Add(string objectId, Parameter parameter)
        {
            _Parameters.Add(objectId, parameter);
        }

        /// <summary>
        /// The parameter with this ObjectId, or null.
        /// </summary>
        public Parameter Get(string objectId)
        {
            Parameter parameter;
            return _Parameters.TryGetValue(objectId, out parameter) ? parameter : null;
        }

        public bool Exists(string objectId)
        {
            return _Parameters.ContainsKey(objectId);
        }

        /// <summary>
        /// The first parameter with this ParameterId, or null.
        /// </summary>
        public Parameter GetByParameterId(string parameterId)
        {
            return _Parameters.Values.FirstOrDefault(p => p.ParameterId == parameterId);
        }

        /// <summary>
        /// Value of the parameter in the current set, or null when the member has no such parameter.
        /// </summary>
        public object GetParameterSetValue(string objectId)
        {
            return Get(objectId)?.ParameterSetValue;
        }

        public IEnumerable<Parameter> GetParameters()
        {
            return _Parameters.Values;
        }

        public void RegisterChild(int instanceId)
        {
            if (!_Children.Contains(instanceId))
                _Children.Add(instanceId);
        }
    }
}
