/*
 * Holds a named, ordered list of token counts that can be binary serialized through the
 * ISerializable pattern. GetObjectData writes the name and the list under two string keys, and the
 * matching constructor reads them back with the same keys. List order is meaningful: the
 * out-of-place ranker compares positions, and ToString prints the list as a numbered ranking.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;
using ZALVAVIA.eValidator.Categorization.Interfaces;

namespace ZALVAVIA.eValidator.Categorization.Profiles
{
    [System.Serializable]
    public class TokenCountProfile : IProfile, ISerializable
    {
        #region SERIAL_ADDRESSES
        /// <summary>
        /// These keys must match between GetObjectData and the serialization constructor, or stored
        /// profiles can no longer be read.
        /// </summary>
        private const string SERIAL_TOKENS = "TOKENS";
        private const string SERIAL_NAME = "NAME";
        #endregion

        /// <summary>
        /// Public field holding the same list instance passed to the constructor; no copy is made.
        /// </summary>
        public List<TokenCount> Tokens;

        public string Name { get; set; }

        private TokenCountProfile() { }

        #region constructor

        public TokenCountProfile(SerializationInfo info, StreamingContext context)
        {
            Name = info.GetString(SERIAL_NAME);
            Tokens = (List<TokenCount>)info.GetValue(SERIAL_TOKENS, typeof(List<TokenCount>));
        }

        public TokenCountProfile(string name, List<TokenCount> tokens)
        {
            Tokens = tokens;
            Name = name;
        }

        #endregion

        #region ISerializable Members

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue(SERIAL_NAME, Name);
            info.AddValue(SERIAL_TOKENS, Tokens);
        }
        #endregion

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            int i = 1;
            foreach (TokenCount tokenWithCount in Tokens)
            {
                // Numbering starts at 1, so the first line reads "1. token : count".
                builder.Append(i++).Append(". ").Append(tokenWithCount.Token).Append(" : ").AppendLine(tokenWithCount.Count.ToString());
            }
            return builder.ToString();
        }
    }

    [System.Serializable]
    public class TokenCount
    {
        public string Token { get; set; }
        public int Count { get; set; }

        public TokenCount() { }

        public TokenCount(string token, int count)
        {
            Token = token;
            Count = count;
        }
    }
}
