using System;

namespace ZALVAVIA.Automator
{
    /// <summary>
    /// One named parameter of a rule implementation, as read from a profile's param element.
    /// Value is a string from the profile, or an int or loop item set at run time.
    /// </summary>
    [Serializable]
    public class ActionParam
    {
        public string Name { get; set; }
        public object Value { get; set; }
        public string MethodMetaId { get; set; }
        public bool IsUserEditEnabled { get; set; }
        public string RegEx { get; set; }
        public string Help { get; set; }
        public string ParamType { get; set; }

        public ActionParam()
        {
            RegEx = ".*";
            ParamType = "string";
        }

        /// <summary>
        /// Member-wise copy, so one thread's edits never reach another's.
        /// </summary>
        public ActionParam Clone()
        {
            return (ActionParam)MemberwiseClone();
        }
    }
}
