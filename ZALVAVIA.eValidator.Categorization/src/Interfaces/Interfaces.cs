using System;
using System.Collections.Generic;

namespace ZALVAVIA.eValidator.Categorization.Interfaces
{
    public interface ITokenizer
    {
        IEnumerable<string> Tokenize(string text);
    }

    public interface IProfile
    {
        string Name { get; set; }
    }

    public interface IProfiler<TProfile> where TProfile : IProfile
    {
        TProfile CreateProfile(string name, ITokenizer tokenizer, string text);
    }

    public interface IRanker<TProfile> where TProfile : IProfile
    {
        /// <summary>
        /// The list keeps the ranker's own order. For OutOfPlaceRanker the lowest score comes
        /// first.
        /// </summary>
        List<Tuple<TProfile, double>> Rank(IEnumerable<TProfile> categories, TProfile profile);
        double Similarity(TProfile profileA, TProfile profileB);
    }
}
