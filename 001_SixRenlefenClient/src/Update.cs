using System;
using System.Diagnostics;
using System.Text;

namespace Six.Renlefen.Client
{
    /// <summary>
    /// An updated record that are sent to registered IUpdateSubscriber instances
    /// </summary>
    [Serializable]
    [DebuggerDisplay("Update Key: {Key} Type: {UpdateType}")]
    public struct Update
    {
        /// <summary>
        /// Create a new instance
        /// </summary>
        /// <param name="updateType">The type of update</param>
        /// <param name="recordId">The updated records record id</param>
        /// <param name="key">The updated records key value</param>
        /// <param name="fields">The updated records new values for all fields</param>
        public Update(UpdateType updateType, ulong recordId, string key, Field[] fields)
            : this()
        {
            UpdateType = updateType;
            RecordId = recordId;
            Key = key;
            Fields = fields;
        }

        /// <summary>
        /// The update type
        /// </summary>
        public UpdateType UpdateType { get; internal set; }

        /// <summary>
        /// The record id of the updated record
        /// </summary>
        public ulong RecordId { get; internal set; }

        /// <summary>
        /// The key value of the record
        /// </summary>
        public string Key { get; internal set; }

        /// <summary>
        /// The record fields
        /// </summary>
        public Field[] Fields { get; internal set; }

        /// <summary>
        /// Is the update content equal
        /// </summary>
        /// <param name="obj">The update to compare with</param>
        /// <returns>Same on success else false</returns>
        public override bool Equals(object obj)
        {
            // obj must be an Update. Other types or null throw rather than return false.
            var o = (Update)obj;

            if (UpdateType != o.UpdateType) { return false; }
            if (RecordId != o.RecordId) { return false; }
            if (Key != o.Key) { return false; }
            // Both Fields arrays must be non-null. Fields are compared pairwise in order.
            if (Fields.Length != o.Fields.Length) { return false; }

            for (var i = 0; i < Fields.Length; i++)
            {
                var field = Fields[i];
                var oField = o.Fields[i];

                if (!field.Equals(oField))

                { return false; }
            }
            return true;
        }

        /// <summary>
        /// Sums the parts with wrap-around in the default unchecked context, and RecordId
        /// contributes only its low 32 bits. Field order does not affect the hash although Equals
        /// depends on it, which still keeps equal updates hashing alike.
        /// </summary>
        public override int GetHashCode()
        {
            var h = 0;

            h += (int)UpdateType;
            h += (int)RecordId;
            // Key must be non-null here, since GetBytes throws on null.
            foreach (var b in Encoding.UTF8.GetBytes(Key))
            {
                h += b;
            }
            foreach (var field in Fields)
            {
                h += field.GetHashCode();
            }
            return h;
        }
    }
}
