/*
 * Holds a named list of token probabilities, the counterpart of the count profile that the
 * probability ranker works on. It uses the same two-key ISerializable round trip for name and list
 * and a numbered ToString listing. TotalPercentage iterates the list on every access to sum all
 * probabilities.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using ZALVAVIA.eValidator.Categorization.Interfaces;

namespace ZALVAVIA.eValidator.Categorization.Profiles
{
    [System.Serializable]
    public class TokenProbabilityProfile : IProfile, ISerializable
    {
        #region SERIAL_ADDRESSES
        /// <summary>
        /// Same keys as in the count profile; the serialization constructor must read exactly
        /// these.
        /// </summary>
        private const string SERIAL_TOKENS = "TOKENS";
        private const string SERIAL_NAME = "NAME";
        #endregion

        public List<TokenProbability> Tokens;
        /// <summary>
        /// Recomputed on every read, e.g. probabilities 0.5, 0.3 and 0.2 give 1.0; an empty list
        /// gives 0.0, and a null list makes Aggregate throw.
        /// </summary>
        public double TotalPercentage { get { return Tokens.Aggregate(0.0, (d, tuple) => d + tuple.Probability); } }

        public string Name { get; set; }

        private TokenProbabilityProfile() { }

        #region constructor

        public TokenProbabilityProfile(SerializationInfo info, StreamingContext context)
        {
            Name = info.GetString(SERIAL_NAME);
            // TokenProbability carries the Serializable attribute, so the list can be binary
            // serialized along with this class.
            Tokens = (List<TokenProbability>)info.GetValue(SERIAL_TOKENS, typeof(List<TokenProbability>));
        }

        public TokenProbabilityProfile(string name, List<TokenProbability> tokens)
        {
            // The list is kept by reference, so later changes by the caller show through Tokens
            // and TotalPercentage.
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
            foreach (TokenProbability tokenProbability in Tokens)
            {
                // Probability is formatted with the current culture, so the decimal separator can
                // vary.
                builder.Append(i++).Append(". ").Append(tokenProbability.Token).Append(" : ").AppendLine(tokenProbability.Probability.ToString());
            }
            return builder.ToString();
        }
    }

    [System.Serializable]
    public class TokenProbability
    {
        public string Token { get; set; }
        public double Probability { get; set; }

        public TokenProbability() { }

        public TokenProbability(string token, double probability)
        {
            Token = token;
            Probability = probability;
        }
    }
}
