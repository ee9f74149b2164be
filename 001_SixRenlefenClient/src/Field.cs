using System;
using System.Diagnostics;

namespace Six.Renlefen.Client
{
    /// <summary>
    /// A RENLEFEN field
    /// </summary>
    [Serializable]
    [DebuggerDisplay("Field Name: {FieldInfo.Name} Value: {Value}")]
    public struct Field
    {
        internal object m_value;

        /// <summary>
        /// Create a new instance with a given value and a FieldInfo that define the field name and type
        /// </summary>
        /// <param name="value">The field value</param>
        /// <param name="fieldInfo">The field info</param>
        public Field(object value, FieldInfo fieldInfo)
            : this()
        {
            m_value = value;
            FieldInfo = fieldInfo;
        }

        /// <summary>
        /// The field info
        /// </summary>
        public FieldInfo FieldInfo { get; internal set; }

        /// <summary>
        /// The field value
        /// </summary>
        public object Value { get { return m_value; } }

        /// <summary>
        /// Is the field content equal
        /// </summary>
        /// <param name="obj">The field to compare with</param>
        /// <returns>Same on success else false</returns>
        public override bool Equals(object obj)
        {
            // obj must be a Field. Any other type, or null, throws instead of returning false.
            var o = (Field)obj;
            if (!FieldInfo.Equals(o.FieldInfo)) { return false; }
            // Value must be non-null here, otherwise this throws.
            if (!Value.Equals(o.Value)) { return false; }

            return true;
        }

        /// <summary>
        /// Hash code of the field
        /// </summary>
        /// <returns>The field hash code</returns>
        public override int GetHashCode()
        {
            // Combines the same two parts that Equals compares, so equal fields hash alike. The
            // sum wraps on overflow by default.
            return FieldInfo.GetHashCode() + Value.GetHashCode();
        }
    }
}
